/*
 * Appends lines of the form "[time] LEVEL text" to a log file. Current starts with no file, so
 * messages are dropped until it is replaced with a Log that has one.
 */
using System;
using System.IO;

namespace QuabeNix.Diagnostics
{
    /// <summary>The program's log: lines appended to a file, or nothing when it has none.</summary>
    public sealed class Log
    {
        /// <summary>
        /// Serializes the appends that different threads make through this instance.
        /// </summary>
        readonly object _lock = new object();

        public Log([CanBeNull] string fileName)
        {
            FileName = fileName;
        }

        public static Log Current { get; set; } = new Log(null);

        [CanBeNull]
        public string FileName { get; }

        public void Info(object value) => Write("INFO", value);

        public void Debug(object value) => Write("DEBUG", value);

        public void Warning(object value) => Write("WARNING", value);

        public void Error(object value) => Write("ERROR", value);

        void Write(string level, object value)
        {
            if (FileName == null)
            {
                return;
            }
            // Exceptions are written with their full text and stack traces; other values go
            // through AsString, so null gives an empty message.
            var text = value is Exception exception ? exception.GetFullStackTrace() : value.AsString();
            lock (_lock)
            {
                // Each line opens and closes the file, so nothing stays buffered if the program
                // stops.
                File.AppendAllText(FileName, "[{0:yyyy-MM-dd HH:mm:ss}] {1} {2}{3}".FormatWith(DateTime.Now, level, text, Environment.NewLine));
            }
        }
    }
}
