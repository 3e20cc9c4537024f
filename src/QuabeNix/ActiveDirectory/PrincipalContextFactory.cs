/*
 * Creates an account-management context of the given type, bound to the domain, machine or store
 * that the name gives.
 */
using System.DirectoryServices.AccountManagement;

namespace QuabeNix.ActiveDirectory
{
    public static class PrincipalContextFactory
    {
        public static PrincipalContext Create(ContextType type, string name) => new PrincipalContext(type, name);
    }
}
