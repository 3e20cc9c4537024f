using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;

namespace QuabeNix.ActiveDirectory.ObjectClass
{
    /// <summary>
    /// The attributes of a directory entry, read at once (so this fails when its server or object is not there): the
    /// standard ones, those the WMI directory provider gives too, and the additional ones asked for.
    /// </summary>
    public sealed class ADObjectWrapper
    {
        static readonly string[] StandardProperties =
        {
            "distinguishedName", "dNSHostName", "description", "objectGUID", "lastLogonTimestamp", "whenCreated", "location", "name",
            "operatingSystem", "userAccountControl", "objectClass"
        };

        public ADObjectWrapper(DirectoryEntry entry, IEnumerable<string> additionalProperties)
        {
            Properties = Read(entry, StandardProperties);
            AdditionalProperties = Read(entry, additionalProperties);
        }

        internal Dictionary<string, object> Properties { get; }

        internal Dictionary<string, object> AdditionalProperties { get; }

        static Dictionary<string, object> Read(DirectoryEntry entry, IEnumerable<string> names) =>
            names.Select(name => (name, value: entry.Properties[name].Value))
                .Where(item => item.value != null)
                .ToDictionary(item => item.name, item => ADObject.ToValue(item.value));
    }
}
