// Stand-in for the Windows computer itself: the folder that describes one machine, named by the environment
// variable WINDOWS_HOST. Every other stand-in in this library answers from the files in that folder.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;

namespace WindowsHost
{
    internal static class Host
    {
        static readonly ConcurrentDictionary<string, object> Documents = new ConcurrentDictionary<string, object>();

        public static string Folder
        {
            get
            {
                var folder = Environment.GetEnvironmentVariable("WINDOWS_HOST");
                if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
                {
                    throw new InvalidOperationException("WINDOWS_HOST names no machine folder: '" + folder + "'");
                }
                return folder;
            }
        }

        public static string PathOf(string name) => Path.Combine(Folder, name);

        /// <summary>A file of the machine folder, read once by <paramref name="read"/> from its full path.</summary>
        public static T Load<T>(string name, Func<string, T> read) => (T)Documents.GetOrAdd(Path.GetFullPath(PathOf(name)), item => read(item));

        /// <summary>A JSON file of the machine folder, read once; null when the machine has no such file.</summary>
        public static JsonNode Json(string name) => Load(name, path => File.Exists(path) ? JsonNode.Parse(Expand(File.ReadAllText(path))) : null);

        /// <summary>The objects of a JSON array file of the machine folder; none when the machine has no such file.</summary>
        public static JsonObject[] Objects(string name) => (Json(name) as JsonArray)?.Cast<JsonObject>().ToArray() ?? new JsonObject[0];

        public static string Text(JsonObject item, string name) => item[name]?.GetValue<string>() ?? string.Empty;

        /// <summary>
        /// The machine's own name stands where a description writes %COMPUTERNAME%, and the logon session of this
        /// process where it writes %SESSIONID%.
        /// </summary>
        public static string Expand(string text) => text
            .Replace("%COMPUTERNAME%", Environment.MachineName, StringComparison.OrdinalIgnoreCase)
            .Replace("%SESSIONID%", Process.GetCurrentProcess().SessionId.ToString(), StringComparison.OrdinalIgnoreCase);

        public static void Forget(string name) => Documents.TryRemove(Path.GetFullPath(PathOf(name)), out _);
    }
}
