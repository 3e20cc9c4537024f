// Stand-in for the service control manager's database of the Windows host: the services of services.json in the
// machine folder, as [ { "Name": "Spooler", "DisplayName": "Print Spooler", "Status": "Running", "StartType": "Automatic",
// "DelayedAutoStart": false, "Triggers": 0, "BinaryPath": "C:\\Windows\\System32\\spoolsv.exe", "Account": "LocalSystem",
// "CanPauseAndContinue": false, "OpenError": 0, "ConfigError": 0 } ]. StartType is Boot, System, Automatic, Manual or
// Disabled; OpenError and ConfigError are the Windows error codes with which opening the service or reading its
// configuration fails (such as 5, access denied).
using System;
using System.Linq;
using System.Text.Json.Nodes;

namespace WindowsHost
{
    internal static class ServiceDatabase
    {
        public static JsonObject[] All => Host.Objects("services.json");

        public static JsonObject Find(string name) => All.FirstOrDefault(item => Host.Text(item, "Name").Equals(name, StringComparison.OrdinalIgnoreCase));

        public static T Value<T>(JsonObject service, string name) => service[name] == null ? default : service[name].GetValue<T>();
    }
}
