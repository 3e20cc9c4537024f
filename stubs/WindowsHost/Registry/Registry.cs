// Stand-in for Microsoft.Win32.Registry on the Windows host: the registry of the machine folder (see RegistryStore).
using System;
using System.IO;
using System.Linq;
using WindowsHost;

namespace Microsoft.Win32
{
    public enum RegistryHive
    {
        ClassesRoot = unchecked((int)0x80000000),
        CurrentUser = unchecked((int)0x80000001),
        LocalMachine = unchecked((int)0x80000002),
        Users = unchecked((int)0x80000003),
        CurrentConfig = unchecked((int)0x80000005)
    }

    public enum RegistryView
    {
        Default = 0,
        Registry64 = 0x100,
        Registry32 = 0x200
    }

    public enum RegistryValueKind
    {
        None = -1,
        Unknown = 0,
        String = 1,
        ExpandString = 2,
        Binary = 3,
        DWord = 4,
        MultiString = 7,
        QWord = 11
    }

    public static class Registry
    {
        public static RegistryKey LocalMachine => RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default);

        /// <summary>A value by the full name of its key; null when the key is missing, the default when the value is.</summary>
        public static object GetValue(string keyName, string valueName, object defaultValue)
        {
            var parts = RegistryStore.Split(keyName).ToArray();
            var hive = RegistryStore.HiveNames.FirstOrDefault(item => item.Equals(parts.FirstOrDefault(), StringComparison.OrdinalIgnoreCase))
                       ?? throw new ArgumentException("Invalid registry root: " + keyName);
            using (var key = new RegistryKey(hive, RegistryStore.Hive(hive)).OpenSubKey(string.Join("\\", parts.Skip(1))))
            {
                return key?.GetValue(valueName, defaultValue);
            }
        }
    }

    public sealed class RegistryKey : IDisposable
    {
        readonly RegistryNode _node;

        internal RegistryKey(string name, RegistryNode node)
        {
            Name = name;
            _node = node;
        }

        public string Name { get; }

        /// <summary>
        /// The view is ignored in this stub, unlike .NET, where Registry32 and Registry64 open the
        /// 32-bit or 64-bit view of the hive.
        /// </summary>
        public static RegistryKey OpenBaseKey(RegistryHive hKey, RegistryView view)
        {
            var name = "HKEY_" + string.Concat(hKey.ToString().Select(item => char.IsUpper(item) ? "_" + item : item.ToString())).Substring(1).ToUpperInvariant();
            return new RegistryKey(name, RegistryStore.Hive(name));
        }

        public RegistryKey OpenSubKey(string name)
        {
            var node = _node.Find(name);
            return node == null ? null : new RegistryKey(Name + "\\" + string.Join("\\", RegistryStore.Split(name)), node);
        }

        public string[] GetSubKeyNames() => _node.Children.Select(item => item.Name).ToArray();

        public string[] GetValueNames() => _node.Values.Select(item => item.Name).ToArray();

        public object GetValue(string name) => GetValue(name, null);

        public object GetValue(string name, object defaultValue)
        {
            var value = _node.Value(name);
            if (value == null)
            {
                return defaultValue;
            }
            var decoded = RegistryStore.Decode(value.Value.Kind, value.Value.Data);
            return value.Value.Kind == RegistryValueKind.ExpandString ? Environment.ExpandEnvironmentVariables((string)decoded) : decoded;
        }

        public RegistryValueKind GetValueKind(string name) =>
            _node.Value(name)?.Kind ?? throw new IOException("The specified registry key does not exist.");

        public override string ToString() => Name;

        /// <summary>
        /// Dispose does nothing here, while .NET's RegistryKey.Dispose closes the key's handle.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
