using System;

namespace QuabeNix.ActiveDirectory
{
    public interface IReadOnlyLDAPConfigurationSettings
    {
        LDAPMode Mode { get; }
        bool UseCustomPort { get; }
        int CustomPort { get; }
        int DefaultPortLDAP { get; }
        int DefaultPortLDAPS { get; }
    }

    public enum LDAPMode
    {
        LDAP,
        LDAPS
    }

    public static class LDAPModeExtensions
    {
        public static bool AllowsUncontrolledConnections(this LDAPMode mode) => throw new NotImplementedException();
    }

    public sealed class LDAPService
    {
        public LDAPService(IReadOnlyLDAPConfigurationSettings config, Diagnostics.Log log, string domain, string userName, string password) => throw new NotImplementedException();

        public LDAPService(string domain) => throw new NotImplementedException();

        public System.DirectoryServices.DirectoryEntry GetDirectoryEntry(string distinguishedName) => throw new NotImplementedException();
    }

    public sealed class Domain
    {
        public static string GetDefaultNamingContext(LDAPService service, string domain) => throw new NotImplementedException();

        public ADObject GetGroup(string distinguishedName, System.Collections.Generic.IEnumerable<string> additionalProperties) => throw new NotImplementedException();
    }

    public sealed class ADObject
    {
        public ADObject(Domain domain, ObjectClass.ADObjectWrapper wrapper) => throw new NotImplementedException();
        public ADObject(ObjectClass.ADObjectWrapper wrapper) => throw new NotImplementedException();
        public static ADObject FromDistinguishedName(string distinguishedName) => throw new NotImplementedException();
        public static ADObject FromWmi(System.Data.DataRow row) => throw new NotImplementedException();
        public System.Collections.Generic.Dictionary<string, object> GetPropertyValues() => throw new NotImplementedException();
        public string DistinguishedName => throw new NotImplementedException();
        public Domain Domain => throw new NotImplementedException();
        public System.Collections.Generic.IDictionary<string, object> AdditionalProperties => throw new NotImplementedException();
        public Guid Guid => throw new NotImplementedException();
        public string Name => throw new NotImplementedException();
    }

    public static class ADPath
    {
        public static string GetDomainName(string distinguishedName) => throw new NotImplementedException();
    }

    public static class PrincipalContextFactory
    {
        public static System.DirectoryServices.AccountManagement.PrincipalContext Create(System.DirectoryServices.AccountManagement.ContextType type, string name) => throw new NotImplementedException();
    }
}

namespace QuabeNix.ActiveDirectory.ObjectClass
{
    public sealed class ADObjectWrapper
    {
        public ADObjectWrapper(System.DirectoryServices.DirectoryEntry entry, System.Collections.Generic.IEnumerable<string> additionalProperties) => throw new NotImplementedException();
    }
}
