// Stand-in for the Windows registry of the host: the keys and values of registry.reg in the machine folder, in
// regedit's own export format (string, hex(2) expand string, dword, hex(b) qword, hex binary, hex(7) multi-string,
// @ for a key's default value). A comment line "; LastWriteTime=2024-05-01T10:00:00Z" inside a key sets its last-write
// time; otherwise it is the file's. A forward slash in a path stands for a backslash (Path.Combine on this host).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Win32;

namespace WindowsHost
{
    internal sealed class RegistryNode
    {
        public string Name;
        public DateTime LastWriteTime;
        public readonly List<RegistryNode> Children = new List<RegistryNode>();
        public readonly List<(string Name, RegistryValueKind Kind, byte[] Data)> Values = new List<(string, RegistryValueKind, byte[])>();

        public RegistryNode Child(string name) => Children.FirstOrDefault(item => item.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

        public (string Name, RegistryValueKind Kind, byte[] Data)? Value(string name) =>
            Values.Cast<(string Name, RegistryValueKind Kind, byte[] Data)?>().FirstOrDefault(item => item.Value.Name.Equals(name ?? string.Empty, StringComparison.OrdinalIgnoreCase));

        /// <summary>The key at a path below this one, or null; each part of the path is one key.</summary>
        public RegistryNode Find(string path)
        {
            var node = this;
            foreach (var part in RegistryStore.Split(path))
            {
                node = node?.Child(part);
            }
            return node;
        }
    }

    internal static class RegistryStore
    {
        public static readonly string[] HiveNames = { "HKEY_CLASSES_ROOT", "HKEY_CURRENT_USER", "HKEY_LOCAL_MACHINE", "HKEY_USERS", "HKEY_CURRENT_CONFIG" };

        public static IEnumerable<string> Split(string path) =>
            (path ?? string.Empty).Replace('/', '\\').Split('\\', StringSplitOptions.RemoveEmptyEntries);

        public static RegistryNode Hive(string name) => Host.Load<Dictionary<string, RegistryNode>>("registry.reg", Load)[name];

        static Dictionary<string, RegistryNode> Load(string fileName)
        {
            var hives = HiveNames.ToDictionary(item => item, item => new RegistryNode { Name = item }, StringComparer.OrdinalIgnoreCase);
            if (!File.Exists(fileName))
            {
                return hives;
            }
            var fileTime = File.GetLastWriteTimeUtc(fileName);
            RegistryNode key = null;
            foreach (var line in Lines(Host.Expand(File.ReadAllText(fileName))))
            {
                if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
                {
                    var parts = Split(line.Substring(1, line.Length - 2)).ToArray();
                    key = hives[parts[0]];
                    foreach (var part in parts.Skip(1))
                    {
                        var child = key.Child(part);
                        if (child == null)
                        {
                            child = new RegistryNode { Name = part, LastWriteTime = fileTime };
                            // Windows keeps sub keys sorted by name, whatever order they were written in
                            var index = key.Children.FindIndex(item => string.Compare(item.Name, part, StringComparison.OrdinalIgnoreCase) > 0);
                            key.Children.Insert(index < 0 ? key.Children.Count : index, child);
                        }
                        key = child;
                    }
                }
                else if (line.StartsWith(";", StringComparison.Ordinal) && line.Contains("LastWriteTime=") && key != null)
                {
                    key.LastWriteTime = DateTime.Parse(line.Substring(line.IndexOf('=') + 1).Trim(), CultureInfo.InvariantCulture,
                        DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
                }
                else if (key != null && (line.StartsWith("\"", StringComparison.Ordinal) || line.StartsWith("@", StringComparison.Ordinal)))
                {
                    var position = 0;
                    var name = line[0] == '@' ? string.Empty : ReadString(line, ref position);
                    if (line[0] == '@')
                    {
                        position = 1;
                    }
                    var (kind, data) = ParseData(line.Substring(line.IndexOf('=', position) + 1));
                    key.Values.RemoveAll(item => item.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
                    key.Values.Add((name, kind, data));
                }
            }
            return hives;
        }

        /// <summary>The lines of the file, with continued (\ at the end) hex lines joined.</summary>
        static IEnumerable<string> Lines(string text)
        {
            var current = new StringBuilder();
            foreach (var raw in text.Replace("\r\n", "\n").Split('\n'))
            {
                var line = raw.Trim();
                if (current.Length > 0)
                {
                    current.Append(line);
                }
                else
                {
                    current.Append(raw.TrimEnd());
                }
                if (current.Length > 0 && current[current.Length - 1] == '\\' && !current.ToString().TrimStart().StartsWith("[", StringComparison.Ordinal))
                {
                    current.Length--;
                    continue;
                }
                yield return current.ToString().TrimStart();
                current.Clear();
            }
            if (current.Length > 0)
            {
                yield return current.ToString().TrimStart();
            }
        }

        static string ReadString(string line, ref int position)
        {
            var value = new StringBuilder();
            position++;
            while (position < line.Length && line[position] != '"')
            {
                if (line[position] == '\\' && position + 1 < line.Length)
                {
                    position++;
                }
                value.Append(line[position++]);
            }
            position++;
            return value.ToString();
        }

        static (RegistryValueKind, byte[]) ParseData(string text)
        {
            text = text.Trim();
            if (text.StartsWith("\"", StringComparison.Ordinal))
            {
                var position = 0;
                return (RegistryValueKind.String, Encoding.Unicode.GetBytes(ReadString(text, ref position) + "\0"));
            }
            if (text.StartsWith("dword:", StringComparison.OrdinalIgnoreCase))
            {
                return (RegistryValueKind.DWord, BitConverter.GetBytes(uint.Parse(text.Substring(6), NumberStyles.HexNumber, CultureInfo.InvariantCulture)));
            }
            var colon = text.IndexOf(':');
            var kind = text.Substring(0, colon).ToLowerInvariant();
            var bytes = text.Substring(colon + 1).Split(',', StringSplitOptions.RemoveEmptyEntries)
                .Select(item => byte.Parse(item.Trim(), NumberStyles.HexNumber, CultureInfo.InvariantCulture)).ToArray();
            switch (kind)
            {
                case "hex": return (RegistryValueKind.Binary, bytes);
                case "hex(0)": return (RegistryValueKind.None, bytes);
                case "hex(2)": return (RegistryValueKind.ExpandString, bytes);
                case "hex(4)": return (RegistryValueKind.DWord, bytes);
                case "hex(7)": return (RegistryValueKind.MultiString, bytes);
                case "hex(b)": return (RegistryValueKind.QWord, bytes);
                default: return (RegistryValueKind.Unknown, bytes);
            }
        }

        /// <summary>Stored bytes as .NET gives them: string, string[], int, long or byte[].</summary>
        public static object Decode(RegistryValueKind kind, byte[] data)
        {
            switch (kind)
            {
                // Expand strings come back with their %NAME% references left as they are, unlike
                // .NET's RegistryKey.GetValue, which expands them unless
                // RegistryValueOptions.DoNotExpandEnvironmentNames is given.
                case RegistryValueKind.String:
                case RegistryValueKind.ExpandString:
                    return Encoding.Unicode.GetString(data).TrimEnd('\0');
                case RegistryValueKind.MultiString:
                    return Encoding.Unicode.GetString(data).TrimEnd('\0').Split('\0').Where(item => item.Length > 0).ToArray();
                case RegistryValueKind.DWord:
                    return BitConverter.ToInt32(data, 0);
                case RegistryValueKind.QWord:
                    return BitConverter.ToInt64(data, 0);
                default:
                    return data;
            }
        }
    }
}
