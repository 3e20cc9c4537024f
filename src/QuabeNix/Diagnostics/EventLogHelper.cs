using System;
using System.Diagnostics;
using System.Linq;

namespace QuabeNix.Diagnostics
{
    public static class EventLogHelper
    {
        const long BootEventId = 6009;

        /// <summary>
        /// The time of the last boot: the newest event 6009 that the EventLog service writes at start-up. Its InstanceId
        /// carries the severity bits above the event id (2147489657), as Windows gives it.
        /// </summary>
        public static bool TryGetLocalBootUpTimeFromEventLog(out DateTime bootUpTime)
        {
            using (var log = new EventLog("System"))
            {
                var entry = log.Entries.Cast<EventLogEntry>()
                    .Where(item => (item.InstanceId & 0xFFFF) == BootEventId && item.Source == "EventLog")
                    .OrderByDescending(item => item.TimeGenerated)
                    .FirstOrDefault();
                bootUpTime = entry?.TimeGenerated ?? default;
                return entry != null;
            }
        }
    }
}
