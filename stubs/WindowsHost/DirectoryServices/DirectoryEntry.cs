// Stand-in for System.DirectoryServices.DirectoryEntry on the Windows host: an entry at an LDAP path
// (LDAP://server[:port]/distinguishedName or LDAP://server[:port]/RootDSE) of the domains of directory.json (see
// DirectoryDomain). As in .NET it binds on first use and then fails with ADSI's COMException when the server does not
// answer on that port (SSL for AuthenticationTypes.SecureSocketsLayer) or holds no such object.
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using WindowsHost;

namespace System.DirectoryServices
{
    [Flags]
    public enum AuthenticationTypes { None = 0, Secure = 1, SecureSocketsLayer = 2 }

    public class DirectoryEntry : IDisposable
    {
        DirectoryObject _bound;

        public DirectoryEntry(string path, string username, string password, AuthenticationTypes authenticationType)
        {
            Path = path;
            AuthenticationType = authenticationType;
        }

        public string Path { get; }

        public AuthenticationTypes AuthenticationType { get; }

        public PropertyCollection Properties => new PropertyCollection(Bind());

        internal DirectoryObject Bind()
        {
            if (_bound != null)
            {
                return _bound;
            }
            var match = Regex.Match(Path, @"^LDAP://([^/:]+)(?::(\d+))?/(.+)$", RegexOptions.IgnoreCase);
            var domain = match.Success ? DirectoryDomain.Find(match.Groups[1].Value) : null;
            if (domain == null || match.Groups[2].Success && int.Parse(match.Groups[2].Value) != domain.Port(AuthenticationType.HasFlag(AuthenticationTypes.SecureSocketsLayer)))
            {
                throw new COMException("The server is not operational.", unchecked((int)0x8007203A));
            }
            var name = match.Groups[3].Value;
            return _bound = (name.Equals("RootDSE", StringComparison.OrdinalIgnoreCase) ? domain.RootDse : domain.Find(name))
                ?? throw new COMException("There is no such object on the server.", unchecked((int)0x80072030));
        }

        public void Dispose()
        {
        }
    }

    public class PropertyCollection
    {
        readonly DirectoryObject _entry;

        internal PropertyCollection(DirectoryObject entry)
        {
            _entry = entry;
        }

        public PropertyValueCollection this[string propertyName] => new PropertyValueCollection(_entry.Values(propertyName));
    }

    public class PropertyValueCollection
    {
        readonly object[] _values;

        internal PropertyValueCollection(object[] values)
        {
            _values = values;
        }

        /// <summary>Null for no value, the value itself for one, an object[] for several.</summary>
        public object Value => _values.Length == 0 ? null : _values.Length == 1 ? _values[0] : _values;
    }
}
