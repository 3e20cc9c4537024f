// Stand-in for an object of the Windows host's directory (see DirectoryDomain): its attributes, valued as
// System.DirectoryServices gives them.
using System;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace WindowsHost
{
    internal sealed class DirectoryObject
    {
        readonly JsonObject _attributes;

        public DirectoryObject(string distinguishedName, JsonObject attributes, DirectoryDomain domain)
        {
            DistinguishedName = distinguishedName;
            _attributes = attributes;
            Domain = domain;
        }

        public string DistinguishedName { get; }

        public DirectoryDomain Domain { get; }

        /// <summary>
        /// The values of an attribute (none when it has none): a JSON array holds several; numbers are int (long when
        /// larger), objectGUID the 16 bytes of its GUID, whenCreated/whenChanged a UTC DateTime of their generalized time.
        /// </summary>
        public object[] Values(string name)
        {
            if (name.Equals("distinguishedName", StringComparison.OrdinalIgnoreCase))
            {
                return new object[] { DistinguishedName };
            }
            var node = _attributes.FirstOrDefault(item => item.Key.Equals(name, StringComparison.OrdinalIgnoreCase)).Value;
            var nodes = node is JsonArray array ? array.ToArray() : node == null ? new JsonNode[0] : new[] { node };
            return nodes.Select(item => Convert(name, item)).ToArray();
        }

        static object Convert(string name, JsonNode node)
        {
            switch (node.GetValueKind())
            {
                case JsonValueKind.Number:
                    var number = node.GetValue<long>();
                    return number >= int.MinValue && number <= int.MaxValue ? (int)number : (object)number;
                case JsonValueKind.True:
                case JsonValueKind.False:
                    return node.GetValue<bool>();
            }
            var text = node.GetValue<string>();
            if (name.Equals("objectGUID", StringComparison.OrdinalIgnoreCase))
            {
                return Guid.Parse(text).ToByteArray();
            }
            if (name.Equals("whenCreated", StringComparison.OrdinalIgnoreCase) || name.Equals("whenChanged", StringComparison.OrdinalIgnoreCase))
            {
                return DateTime.ParseExact(text, "yyyyMMddHHmmss.0Z", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
            }
            return text;
        }
    }
}
