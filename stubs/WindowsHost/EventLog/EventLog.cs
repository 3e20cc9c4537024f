// Stand-in for System.Diagnostics.EventLog on the Windows host: the logs of eventlog.json in the machine folder, as
// { "System": [ { "InstanceId": 6009, "Source": "EventLog", "TimeGenerated": "2024-05-01T08:00:00", "EntryType": "Information",
// "Message": "..." } ] }. Entries written are added to that file, as Windows adds them to its log.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using WindowsHost;

namespace System.Diagnostics
{
    public enum EventLogEntryType { Error = 1, Warning = 2, Information = 4, SuccessAudit = 8, FailureAudit = 16 }

    public class EventLog : IDisposable
    {
        const string FileName = "eventlog.json";
        readonly string _logName;

        public EventLog(string logName)
        {
            _logName = logName;
        }

        public string Source { get; set; }

        public EventLogEntryCollection Entries =>
            new EventLogEntryCollection(((Host.Json(FileName) as JsonObject)?[_logName] as JsonArray ?? new JsonArray())
                .Select(item => new EventLogEntry((JsonObject)item)).ToList());

        /// <summary>
        /// Any non-empty Source is written as it is; .NET's WriteEntry registers a source that does
        /// not exist yet before writing.
        /// </summary>
        public void WriteEntry(string message, EventLogEntryType type)
        {
            if (string.IsNullOrEmpty(Source))
            {
                throw new ArgumentException("Source property was not set before writing to the event log.");
            }
            var logs = Host.Json(FileName)?.DeepClone().AsObject() ?? new JsonObject();
            if (!(logs[_logName] is JsonArray entries))
            {
                logs[_logName] = entries = new JsonArray();
            }
            entries.Add(new JsonObject
            {
                ["InstanceId"] = 0,
                ["Source"] = Source,
                ["TimeGenerated"] = DateTime.Now.ToString("s", CultureInfo.InvariantCulture),
                ["EntryType"] = type.ToString(),
                ["Message"] = message
            });
            File.WriteAllText(Host.PathOf(FileName), logs.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            Host.Forget(FileName);
        }

        public void Dispose()
        {
        }
    }

    public class EventLogEntryCollection : IEnumerable
    {
        readonly List<EventLogEntry> _entries;

        internal EventLogEntryCollection(List<EventLogEntry> entries)
        {
            _entries = entries;
        }

        public IEnumerator GetEnumerator() => _entries.GetEnumerator();
    }

    public sealed class EventLogEntry
    {
        /// <summary>
        /// Only InstanceId, Source and TimeGenerated are read; .NET's EventLogEntry also gives
        /// Message, EntryType and more.
        /// </summary>
        internal EventLogEntry(JsonObject entry)
        {
            InstanceId = entry["InstanceId"]?.GetValue<long>() ?? 0;
            Source = entry["Source"]?.GetValue<string>();
            TimeGenerated = DateTime.Parse(entry["TimeGenerated"]?.GetValue<string>() ?? "0001-01-01", CultureInfo.InvariantCulture);
        }

        public long InstanceId { get; }

        public string Source { get; }

        public DateTime TimeGenerated { get; }
    }
}
