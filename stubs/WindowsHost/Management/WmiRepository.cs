// Stand-in for the WMI repository of the Windows host: the classes, instances and method results of wmi.json in the
// machine folder, as { "namespace": { "Class": { "keys": [...], "types": { "Prop": "uint16[]" }, "instances": [...],
// "methods": {...}, "delaySeconds": 0 } } }. Values keep the types System.Management gives; a datetime is a DMTF string.
// "delaySeconds" is how long the class's provider takes to answer a query.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using WindowsHost;

namespace System.Management
{
    internal sealed class WmiClass
    {
        public string Namespace;
        public string Name;
        public string[] Keys;
        public Dictionary<string, string> Types;
        public List<JsonObject> Instances;
        public JsonObject Methods;
        public double DelaySeconds;

        string[] _propertyNames;

        /// <summary>Every property the class has: those its types name, then those its instances hold.</summary>
        public IEnumerable<string> PropertyNames => _propertyNames ??=
            Types.Keys.Concat(Instances.SelectMany(item => item.Select(pair => pair.Key)))
                .Where(item => !item.StartsWith("__", StringComparison.Ordinal))
                .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();

        public ManagementObject Create(JsonObject instance, IEnumerable<string> selected) => new ManagementObject(this, instance, Properties(instance, selected));

        /// <summary>The selected properties of an instance (all when none are selected), named as the class names them.</summary>
        public List<PropertyData> Properties(JsonObject instance, IEnumerable<string> selected) =>
            (selected ?? PropertyNames).Select(name => PropertyNames.FirstOrDefault(item => item.Equals(name, StringComparison.OrdinalIgnoreCase)) ?? name)
                .Select(name => new PropertyData(name, Value(instance, name))).ToList();

        /// <summary>A property's value in an instance, as System.Management gives it.</summary>
        public object Value(JsonObject instance, string property) =>
            WmiRepository.Convert(instance.FirstOrDefault(item => item.Key.Equals(property, StringComparison.OrdinalIgnoreCase)).Value, Types.GetValueOrDefault(property));

        public string RelativePath(JsonObject instance)
        {
            if (Keys.Length == 0)
            {
                return Name + "=@";
            }
            return Name + "." + string.Join(",", Keys.Select(key =>
            {
                var value = Value(instance, key);
                return key + "=" + (value is string text ? "\"" + text.Replace(@"\", @"\\").Replace("\"", "\\\"") + "\"" : Convert.ToString(value, CultureInfo.InvariantCulture));
            }));
        }

        /// <summary>The path of an instance, or of the class itself for none.</summary>
        public string Path(JsonObject instance) => @"\\" + Environment.MachineName + @"\" + Namespace + ":" + (instance == null ? Name : RelativePath(instance));
    }

    internal static class WmiRepository
    {
        public static string NormalizeNamespace(string name) => (name ?? @"root\cimv2").Replace('/', '\\').Trim('\\');

        public static WmiClass Find(string namespaceName, string className)
        {
            var repository = Host.Json("wmi.json") as JsonObject ?? new JsonObject();
            var wanted = NormalizeNamespace(namespaceName);
            var space = repository.FirstOrDefault(item => NormalizeNamespace(item.Key).Equals(wanted, StringComparison.OrdinalIgnoreCase));
            if (space.Value == null)
            {
                throw new ManagementException(ManagementStatus.InvalidNamespace, "Invalid namespace " + namespaceName);
            }
            var found = ((JsonObject)space.Value).FirstOrDefault(item => item.Key.Equals(className, StringComparison.OrdinalIgnoreCase));
            if (found.Value == null)
            {
                throw new ManagementException(ManagementStatus.InvalidClass, "Invalid class " + className);
            }
            var description = (JsonObject)found.Value;
            return new WmiClass
            {
                Namespace = space.Key,
                Name = found.Key,
                Keys = (description["keys"] as JsonArray)?.Select(item => item.GetValue<string>()).ToArray() ?? new string[0],
                Types = (description["types"] as JsonObject)?.ToDictionary(item => item.Key, item => item.Value.GetValue<string>(), StringComparer.OrdinalIgnoreCase)
                        ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase),
                Instances = (description["instances"] as JsonArray)?.Cast<JsonObject>().ToList() ?? new List<JsonObject>(),
                Methods = description["methods"] as JsonObject,
                DelaySeconds = description["delaySeconds"]?.GetValue<double>() ?? 0
            };
        }

        /// <summary>A JSON value as System.Management gives it for the CIM type, or as its JSON kind suggests.</summary>
        public static object Convert(JsonNode node, string cimType)
        {
            if (node == null)
            {
                return null;
            }
            if (node is JsonArray array)
            {
                var element = cimType?.EndsWith("[]", StringComparison.Ordinal) == true ? cimType.Substring(0, cimType.Length - 2) : null;
                var values = array.Select(item => Convert(item, element)).ToArray();
                // The element type comes from the first non-null value, so an empty or all-null
                // array becomes string[] even for a declared uint16[]; System.Management types an
                // array by its CIM type, giving ushort[] there.
                var type = values.FirstOrDefault(item => item != null)?.GetType() ?? typeof(string);
                var typed = Array.CreateInstance(type, values.Length);
                for (var i = 0; i < values.Length; i++)
                {
                    typed.SetValue(values[i], i);
                }
                return typed;
            }
            if (node is JsonObject embedded)
            {
                return new ManagementBaseObject(embedded.Where(item => item.Key != "types")
                    .Select(item => new PropertyData(item.Key, Convert(item.Value, (embedded["types"] as JsonObject)?[item.Key]?.GetValue<string>()))).ToList());
            }
            var value = node.AsValue();
            var text = value.GetValueKind() == JsonValueKind.String ? value.GetValue<string>() : value.ToJsonString();
            switch (cimType?.ToLowerInvariant())
            {
                case "uint8": return byte.Parse(text, CultureInfo.InvariantCulture);
                case "sint8": return sbyte.Parse(text, CultureInfo.InvariantCulture);
                case "uint16": return ushort.Parse(text, CultureInfo.InvariantCulture);
                case "sint16": return short.Parse(text, CultureInfo.InvariantCulture);
                case "uint32": return uint.Parse(text, CultureInfo.InvariantCulture);
                case "sint32": return int.Parse(text, CultureInfo.InvariantCulture);
                case "uint64": return ulong.Parse(text, CultureInfo.InvariantCulture);
                case "sint64": return long.Parse(text, CultureInfo.InvariantCulture);
                case "real32": return float.Parse(text, CultureInfo.InvariantCulture);
                case "real64": return double.Parse(text, CultureInfo.InvariantCulture);
                case "boolean": return bool.Parse(text);
                case "char16": return text[0];
                case "string":
                case "datetime":
                case "reference":
                    return text;
            }
            // A value whose CIM type is missing or unknown gets a type from its JSON kind: 5
            // becomes uint, -5 int, 5000000000 ulong. System.Management instead types each
            // property by its declared CIM type.
            switch (value.GetValueKind())
            {
                case JsonValueKind.String: return text;
                case JsonValueKind.True: return true;
                case JsonValueKind.False: return false;
                case JsonValueKind.Number:
                    if (uint.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var unsigned)) return unsigned;
                    if (int.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var signed)) return signed;
                    if (ulong.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var large)) return large;
                    if (long.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var largeSigned)) return largeSigned;
                    return double.Parse(text, CultureInfo.InvariantCulture);
                default:
                    return null;
            }
        }

        public static bool Matches(object value, object literal)
        {
            if (value == null || literal == null)
            {
                return value == null && literal == null;
            }
            return string.Equals(Text(value), Text(literal), StringComparison.OrdinalIgnoreCase);
        }

        static string Text(object value) => value is IFormattable formattable ? formattable.ToString(null, CultureInfo.InvariantCulture) : value.ToString();
    }
}
