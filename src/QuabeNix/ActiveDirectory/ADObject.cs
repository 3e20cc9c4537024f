using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using QuabeNix.ActiveDirectory.ObjectClass;

namespace QuabeNix.ActiveDirectory
{
    /// <summary>
    /// A directory object as the scanner reports it: its standard attributes (see <see cref="ADObjectWrapper"/>), the
    /// additional ones asked for apart, and the domain it was read in (null when read without one).
    /// </summary>
    public sealed class ADObject
    {
        const string WmiPrefix = "DS_";

        readonly Dictionary<string, object> _properties;

        ADObject(Domain domain, IDictionary<string, object> properties, IDictionary<string, object> additionalProperties)
        {
            Domain = domain;
            _properties = new Dictionary<string, object>(properties, StringComparer.OrdinalIgnoreCase);
            AdditionalProperties = additionalProperties;
        }

        public ADObject(Domain domain, ADObjectWrapper wrapper) : this(domain, wrapper.Properties, wrapper.AdditionalProperties)
        {
        }

        public ADObject(ADObjectWrapper wrapper) : this(null, wrapper)
        {
        }

        /// <summary>An object known only by its name, when it could not be read.</summary>
        public static ADObject FromDistinguishedName(string distinguishedName) =>
            new ADObject(null, new Dictionary<string, object> { ["distinguishedName"] = distinguishedName }, new Dictionary<string, object>());

        /// <summary>An object of the WMI directory provider: its DS_ properties that have a value.</summary>
        public static ADObject FromWmi(DataRow row) =>
            new ADObject(null, row.Table.Columns.Cast<DataColumn>()
                .Where(column => column.ColumnName.StartsWithIgnoreCase(WmiPrefix) && !(row[column] is DBNull))
                .ToDictionary(column => column.ColumnName.Substring(WmiPrefix.Length), column => ToValue(row[column])), new Dictionary<string, object>());

        public Dictionary<string, object> GetPropertyValues() => new Dictionary<string, object>(_properties);

        public string DistinguishedName => _properties.GetValue("distinguishedName").AsString();

        public Domain Domain { get; }

        public IDictionary<string, object> AdditionalProperties { get; }

        public Guid Guid => Guid.TryParse(_properties.GetValue("objectGUID").AsString(), out var guid) ? guid : Guid.Empty;

        public string Name => _properties.GetValue("name").AsString();

        /// <summary>A value as stored: a GUID's 16 bytes as its text, several values as lines.</summary>
        internal static object ToValue(object value) =>
            value is byte[] { Length: 16 } bytes ? new Guid(bytes).ToString()
            : value is IEnumerable items && !(value is string) && !(value is byte[]) ? items.Cast<object>().JoinLines()
            : value;
    }
}
