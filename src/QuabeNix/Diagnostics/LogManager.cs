using System.Diagnostics;

namespace QuabeNix.Diagnostics
{
    public static class LogManager
    {
        /// <summary>The Windows Application event log, writing as <paramref name="source"/>.</summary>
        public static EventLog OpenApplicationEventLog(string source) => new EventLog("Application") { Source = source };
    }
}
