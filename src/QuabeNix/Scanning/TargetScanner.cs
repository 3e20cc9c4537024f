/*
 * Defines the base of all scanners and builds the list to run. OpenAll finds each concrete
 * TargetScanner subclass that carries a TargetScannerAttribute, then reads the Scanners table. For
 * each row whose Type names one of them, it creates an instance and gives it the row's id and
 * name. Scanners report through WriteLog, which prefixes their name and writes to the shared
 * Log.Current that SetLogFile replaces.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using QuabeNix.Diagnostics;

namespace QuabeNix.GalmeVia
{
    /// <summary>A scanner that reads one part of this computer into the scan database.</summary>
    public abstract class TargetScanner
    {
        protected TargetScanner()
        {
            // The default name is the attribute's title, or else the class name. OpenAll may
            // replace it with the row's Name.
            Name = GetType().GetCustomAttribute<TargetScannerAttribute>()?.Title ?? GetType().Name;
        }

        /// <summary>The row of the Scanners table this scanner runs for.</summary>
        public long ScannerId { get; private set; }

        public string Name { get; protected set; }

        public abstract void Scan();

        public void WriteLog(string message, params object[] args)
        {
            // Args are formatted into the message only when some are given. A message containing
            // braces but no args, such as a stack trace, is therefore logged unchanged.
            Log.Current.Info("[{0}] {1}".FormatWith(Name, args.Length == 0 ? message : message.FormatWith(args)));
        }

        public void WriteLog(Exception exception) => WriteLog(exception.GetFullStackTrace());

        public static void SetLogFile(string fileName)
        {
            Log.Current = new Log(fileName);
        }

        /// <summary>A scanner for each row of the Scanners table, in the table's order.</summary>
        public static IEnumerable<TargetScanner> OpenAll()
        {
            // Attribute types become keys that ignore case. Two classes declaring the same type
            // make ToDictionary throw.
            var types = typeof(TargetScanner).Assembly.GetTypes()
                .Where(item => !item.IsAbstract && typeof(TargetScanner).IsAssignableFrom(item))
                .Select(item => new { Type = item, Attribute = item.GetCustomAttribute<TargetScannerAttribute>() })
                .Where(item => item.Attribute != null)
                .ToDictionary(item => item.Attribute.Type, item => item.Type, StringComparer.OrdinalIgnoreCase);

            var scanners = new List<TargetScanner>();
            using (var db = DatabaseManager.Current.Connect())
            {
                foreach (var row in db.Query("select ScannerId, Type, Name from Scanners order by ScannerId"))
                {
                    // A row whose Type no class claims is logged as a warning and skipped, so the
                    // other scanners still run.
                    if (!types.TryGetValue(row["Type"].AsString(), out var type))
                    {
                        Log.Current.Warning("No scanner of type '{0}' for scanner {1}".FormatWith(row["Type"], row["ScannerId"]));
                        continue;
                    }
                    // Passing true also allows a non-public parameterless constructor.
                    var scanner = (TargetScanner)Activator.CreateInstance(type, true);
                    scanner.ScannerId = row["ScannerId"].Reflect().AsLong();
                    scanner.Name = row["Name"].AsString().IfEmpty(scanner.Name);
                    scanners.Add(scanner);
                }
            }
            return scanners;
        }
    }
}
