// Stand-in for System.DirectoryServices.AccountManagement on the Windows host: a domain context of directory.json
// (see DirectoryDomain) and its users, found by sAMAccountName. As in .NET, a context fails when its domain can't be
// reached, and a user not found is null.
using System.DirectoryServices;
using WindowsHost;

namespace System.DirectoryServices.AccountManagement
{
    public enum ContextType { Machine, Domain, ApplicationDirectory }

    public enum IdentityType { SamAccountName, Name, UserPrincipalName, DistinguishedName, Sid, Guid }

    public class PrincipalServerDownException : Exception
    {
        public PrincipalServerDownException(string message) : base(message)
        {
        }
    }

    public class PrincipalContext : IDisposable
    {
        public PrincipalContext(ContextType contextType, string name)
        {
            Domain = DirectoryDomain.Find(name) ?? throw new PrincipalServerDownException("The server could not be contacted.");
        }

        internal DirectoryDomain Domain { get; }

        public void Dispose()
        {
        }
    }

    public class UserPrincipal : IDisposable
    {
        readonly DirectoryObject _user;

        UserPrincipal(DirectoryObject user)
        {
            _user = user;
        }

        /// <summary>The user with a sAMAccountName (also written DOMAIN\name) in the context's domain; null when there is none.</summary>
        public static UserPrincipal FindByIdentity(PrincipalContext context, IdentityType identityType, string identityValue)
        {
            var name = identityValue.Substring(identityValue.LastIndexOf('\\') + 1);
            var user = context.Domain.Find(context.Domain.NamingContext, SearchScope.Subtree, "(&(objectClass=user)(sAMAccountName=" + LdapFilter.Escape(name) + "))");
            return user == null ? null : new UserPrincipal(user);
        }

        public string GivenName => Value("givenName");

        public string Surname => Value("sn");

        public string DisplayName => Value("displayName");

        string Value(string name) => _user.Values(name).Length == 0 ? null : (string)_user.Values(name)[0];

        public void Dispose()
        {
        }
    }
}
