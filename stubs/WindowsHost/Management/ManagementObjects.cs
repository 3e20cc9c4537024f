// Stand-in for System.Management on the Windows host: searchers, objects, classes and their methods, over the
// WMI repository of the machine folder (see WmiRepository).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace System.Management
{
    public enum ManagementStatus
    {
        Failed = unchecked((int)0x80041001),
        NotFound = unchecked((int)0x80041002),
        InvalidParameter = unchecked((int)0x80041008),
        InvalidNamespace = unchecked((int)0x8004100E),
        InvalidClass = unchecked((int)0x80041010),
        InvalidQuery = unchecked((int)0x80041017),
        InvalidMethod = unchecked((int)0x80041033),
        Timedout = unchecked((int)0x80043001)
    }

    public class ManagementException : SystemException
    {
        internal ManagementException(ManagementStatus errorCode, string message) : base(message)
        {
            ErrorCode = errorCode;
        }

        public ManagementStatus ErrorCode { get; }
    }

    public sealed class PropertyData
    {
        internal PropertyData(string name, object value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }

        public object Value { get; set; }
    }

    public sealed class PropertyDataCollection : IEnumerable<PropertyData>
    {
        readonly List<PropertyData> _items;

        internal PropertyDataCollection(List<PropertyData> items)
        {
            _items = items;
        }

        public PropertyData this[string name] => Find(name) ?? throw new ManagementException(ManagementStatus.NotFound, "Not found " + name);

        internal PropertyData Find(string name) => _items.FirstOrDefault(item => item.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

        internal void Add(PropertyData item) => _items.Add(item);

        public IEnumerator<PropertyData> GetEnumerator() => _items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class ManagementBaseObject : IDisposable
    {
        internal ManagementBaseObject(List<PropertyData> properties)
        {
            Properties = new PropertyDataCollection(properties);
            SystemProperties = new PropertyDataCollection(new List<PropertyData>());
        }

        public PropertyDataCollection Properties { get; }

        public PropertyDataCollection SystemProperties { get; }

        public object this[string propertyName]
        {
            get => (Properties.Find(propertyName) ?? SystemProperties[propertyName]).Value;
            set
            {
                var property = Properties.Find(propertyName);
                if (property == null)
                {
                    // Setting a property the object lacks adds it here, unlike System.Management,
                    // which throws a ManagementException with NotFound.
                    Properties.Add(new PropertyData(propertyName, value));
                }
                else
                {
                    property.Value = value;
                }
            }
        }

        /// <summary>
        /// Dispose does nothing in this stub, while System.Management's
        /// ManagementBaseObject.Dispose releases the WMI object it wraps.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public sealed class InvokeMethodOptions
    {
    }

    public sealed class ObjectGetOptions
    {
    }

    public class ManagementObject : ManagementBaseObject
    {
        WmiClass _class;
        JsonObject _instance;

        public ManagementObject(string path) : this(new ManagementPath(path))
        {
        }

        public ManagementObject(ManagementPath path) : base(new List<PropertyData>())
        {
            Path = path;
        }

        internal ManagementObject(WmiClass wmiClass, JsonObject instance, List<PropertyData> properties) : base(properties)
        {
            Bind(wmiClass, instance);
        }

        public ManagementPath Path { get; private set; }

        void Bind(WmiClass wmiClass, JsonObject instance)
        {
            _class = wmiClass;
            _instance = instance;
            Path = new ManagementPath(wmiClass.Path(instance));
            SystemProperties.Add(new PropertyData("__PATH", instance == null ? null : Path.Path));
        }

        /// <summary>Reads the object at <see cref="Path"/>.</summary>
        public void Get()
        {
            // Once bound, a later Get here returns at once and reads nothing again, while
            // System.Management's Get fetches the object anew on each call.
            if (_class != null)
            {
                return;
            }
            var wmiClass = WmiRepository.Find(Path.NamespacePath, Path.ClassName);
            var keys = Path.Keys;
            var instance = keys == null
                ? null
                : wmiClass.Instances.FirstOrDefault(item => keys.All(key => WmiRepository.Matches(wmiClass.Value(item, key.Key), key.Value)))
                  ?? throw new ManagementException(ManagementStatus.NotFound, "Not found " + Path.Path);
            if (instance != null)
            {
                wmiClass.Properties(instance, null).ForEach(Properties.Add);
            }
            Bind(wmiClass, instance);
        }

        /// <summary>
        /// Any method name gives an empty object in this stub, unlike System.Management, which
        /// returns the in-parameters the class defines for that method.
        /// </summary>
        public ManagementBaseObject GetMethodParameters(string methodName) => new ManagementBaseObject(new List<PropertyData>());

        /// <summary>Calls a method: its result is the first of its "methods" entries whose "in" values match, or its only one.</summary>
        public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParameters, InvokeMethodOptions options)
        {
            Get();
            var methods = _instance == null ? _class.Methods : _instance["__methods"] as JsonObject ?? _class.Methods;
            var method = methods?.FirstOrDefault(item => item.Key.Equals(methodName, StringComparison.OrdinalIgnoreCase)).Value
                         ?? throw new ManagementException(ManagementStatus.InvalidMethod, "Invalid method " + methodName);
            var result = method is JsonArray cases
                ? cases.Cast<JsonObject>().FirstOrDefault(item => (item["in"] as JsonObject ?? new JsonObject()).All(pair =>
                      WmiRepository.Matches(inParameters?.Properties.Find(pair.Key)?.Value, WmiRepository.Convert(pair.Value, null))))?["out"] as JsonObject
                  ?? throw new ManagementException(ManagementStatus.InvalidParameter, "Invalid parameter for " + methodName)
                : (JsonObject)method;
            var output = (ManagementBaseObject)WmiRepository.Convert(result, null);
            if (output.Properties.Find("ReturnValue") == null)
            {
                output.Properties.Add(new PropertyData("ReturnValue", 0u));
            }
            return output;
        }
    }

    public sealed class ManagementClass : ManagementObject
    {
        public ManagementClass(string scope, string path, ObjectGetOptions options)
            : base(new ManagementPath(WmiRepository.NormalizeNamespace(scope) + ":" + path))
        {
        }

        public ManagementClass(ManagementScope scope, ManagementPath path, ObjectGetOptions options)
            : base(new ManagementPath(scope.Path.NamespacePath + ":" + path.ClassName))
        {
        }

        public ManagementObjectCollection GetInstances()
        {
            var wmiClass = WmiRepository.Find(Path.NamespacePath, Path.ClassName);
            return new ManagementObjectCollection(wmiClass.Instances.Select(item => wmiClass.Create(item, null)).ToList());
        }
    }

    public sealed class ManagementObjectCollection : IEnumerable<ManagementBaseObject>, IDisposable
    {
        readonly List<ManagementObject> _items;

        internal ManagementObjectCollection(List<ManagementObject> items)
        {
            _items = items;
        }

        public IEnumerator<ManagementBaseObject> GetEnumerator() => _items.Cast<ManagementBaseObject>().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public void Dispose()
        {
        }
    }

    /// <summary>A WMI path such as \\SERVER\root\cimv2:Win32_Group.Domain="X",Name="Y".</summary>
    public sealed class ManagementPath
    {
        static readonly Regex Parts = new Regex(@"^(?:\\\\(?<server>[^\\]+))?\\?(?:(?<namespace>[^:.""=]+):)?(?<relative>.*)$");

        public ManagementPath(string path)
        {
            var match = Parts.Match(path ?? string.Empty);
            Server = match.Groups["server"].Success ? match.Groups["server"].Value : null;
            var relative = match.Groups["relative"].Value;
            if (match.Groups["namespace"].Success)
            {
                NamespacePath = match.Groups["namespace"].Value;
                RelativePath = relative;
            }
            else if (relative.Contains("\\") || relative.StartsWith("root", StringComparison.OrdinalIgnoreCase) && !relative.Contains("."))
            {
                NamespacePath = relative;
                RelativePath = string.Empty;
            }
            else
            {
                NamespacePath = @"root\cimv2";
                RelativePath = relative;
            }
            Path = path;
        }

        public string Path { get; }

        public string Server { get; set; }

        public string NamespacePath { get; private set; }

        public string RelativePath { get; private set; }

        public string ClassName
        {
            get => Regex.Match(RelativePath ?? string.Empty, @"^\w+").Value;
            set => RelativePath = value;
        }

        /// <summary>The key values of an instance path; null for a class or singleton path.</summary>
        internal List<KeyValuePair<string, object>> Keys
        {
            get
            {
                var text = RelativePath.Substring(ClassName.Length);
                if (!text.StartsWith(".", StringComparison.Ordinal))
                {
                    return text.StartsWith("=", StringComparison.Ordinal) ? new List<KeyValuePair<string, object>>() : null;
                }
                return Regex.Matches(text.Substring(1), @"(?<key>\w+)=(?:""(?<text>(?:\\.|[^""\\])*)""|(?<number>[^,]+))")
                    .Select(item => new KeyValuePair<string, object>(item.Groups["key"].Value,
                        item.Groups["text"].Success ? Regex.Replace(item.Groups["text"].Value, @"\\(.)", "$1") : (object)item.Groups["number"].Value))
                    .ToList();
            }
        }
    }

    public sealed class ManagementScope
    {
        public ManagementScope(string path) : this(new ManagementPath(path))
        {
        }

        public ManagementScope(ManagementPath path)
        {
            Path = path;
        }

        public ManagementPath Path { get; }
    }

    public sealed class ObjectQuery
    {
        public ObjectQuery(string query)
        {
            QueryString = query;
        }

        public string QueryString { get; }
    }

    public sealed class EnumerationOptions
    {
        public TimeSpan Timeout { get; set; }

        public bool ReturnImmediately { get; set; }

        public bool Rewindable { get; set; }
    }

    public sealed class ManagementObjectSearcher : IDisposable
    {
        readonly ManagementScope _scope;
        readonly ObjectQuery _query;
        readonly EnumerationOptions _options;

        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query, EnumerationOptions options)
        {
            _scope = scope;
            _query = query;
            _options = options ?? new EnumerationOptions { Timeout = TimeSpan.MaxValue };
        }

        public ManagementObjectSearcher(string scope, string query) : this(new ManagementScope(scope), new ObjectQuery(query), null)
        {
        }

        public ManagementObjectCollection Get()
        {
            var query = Wql.Parse(_query.QueryString);
            var wmiClass = WmiRepository.Find(_scope.Path.NamespacePath, query.ClassName);
            // A class's "delaySeconds" is how long its provider takes to answer.
            if (wmiClass.DelaySeconds > _options.Timeout.TotalSeconds)
            {
                Threading.Thread.Sleep(_options.Timeout);
                throw new ManagementException(ManagementStatus.Timedout, "Timed out " + _query.QueryString);
            }
            Threading.Thread.Sleep(TimeSpan.FromSeconds(wmiClass.DelaySeconds));
            return new ManagementObjectCollection(wmiClass.Instances.Where(item => query.Matches(wmiClass, item))
                .Select(item => wmiClass.Create(item, query.Properties)).ToList());
        }

        /// <summary>
        /// Dispose is empty here, while System.Management's searcher releases its enumeration.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public static class ManagementDateTimeConverter
    {
        /// <summary>
        /// A DMTF date (yyyymmddHHMMSS.mmmmmmsUUU, UUU minutes from UTC) as local time. Asterisks mark a field left out, as in
        /// "20230516000000.******+***": no microseconds, and no UTC offset (the date is local time).
        /// </summary>
        public static DateTime ToDateTime(string dmtfDate)
        {
            var local = DateTime.ParseExact(dmtfDate.Substring(0, 21).Replace('*', '0'), "yyyyMMddHHmmss.ffffff", CultureInfo.InvariantCulture);
            if (dmtfDate.EndsWith("***", StringComparison.Ordinal))
            {
                return DateTime.SpecifyKind(local, DateTimeKind.Local);
            }
            var offset = int.Parse(dmtfDate.Substring(22), CultureInfo.InvariantCulture) * (dmtfDate[21] == '-' ? -1 : 1);
            return DateTime.SpecifyKind(local.AddMinutes(-offset), DateTimeKind.Utc).ToLocalTime();
        }
    }
}
