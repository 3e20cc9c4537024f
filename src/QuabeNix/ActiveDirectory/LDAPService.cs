using System.DirectoryServices;
using QuabeNix.Diagnostics;

namespace QuabeNix.ActiveDirectory
{
    /// <summary>Directory entries on a domain's server, reached as the LDAP settings say: the mode's port or the custom one, SSL for LDAPS.</summary>
    public sealed class LDAPService
    {
        readonly Log _log;
        readonly string _server;
        readonly string _userName;
        readonly string _password;
        readonly int _port;
        readonly AuthenticationTypes _authentication;

        public LDAPService(IReadOnlyLDAPConfigurationSettings config, Log log, string domain, string userName, string password)
        {
            _log = log;
            _server = domain;
            _userName = userName;
            _password = password;
            var secure = config.Mode == LDAPMode.LDAPS;
            _port = config.UseCustomPort ? config.CustomPort : secure ? config.DefaultPortLDAPS : config.DefaultPortLDAP;
            _authentication = secure ? AuthenticationTypes.Secure | AuthenticationTypes.SecureSocketsLayer : AuthenticationTypes.Secure;
        }

        /// <summary>The domain's server with the program's LDAP settings and the current user's credentials.</summary>
        public LDAPService(string domain) : this(ProgramInfo.Root.Resolve<IReadOnlyLDAPConfigurationSettings>(), Log.Current, domain, null, null)
        {
        }

        /// <summary>The entry at a distinguished name (or RootDSE), as LDAP://server:port/name.</summary>
        public DirectoryEntry GetDirectoryEntry(string distinguishedName)
        {
            var path = "LDAP://{0}:{1}/{2}".FormatWith(_server, _port, distinguishedName);
            _log.Debug("Directory entry " + path);
            return new DirectoryEntry(path, _userName, _password, _authentication);
        }
    }
}
