/*
 * Runs a configured PowerShell script for one scanner and stores what it outputs in SQLite as
 * numbered rows of named property values. Scan makes sure the tables exist and reads the scanner's
 * file name, parameters and row limit. It then wraps the script call in a Select-Object pipeline
 * and hands it to ExecuteAndSaveResults, which runs it and saves each output object through
 * SaveResults, SaveProperties and SaveProperty. While the script runs, stream handlers format
 * records into the shared queue. That queue is written to PowerShellOutput in a finally block, and
 * its first ERROR entry turns the scan into a thrown exception.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;
using QuabeNix._PowerShell;
using QuabeNix.Data;
using QuabeNix.Data.SQLite;
using QuabeNix.Management;


namespace QuabeNix.GalmeVia
{
    [TargetScanner("PowerShell", "PowerShell")]
    class PowerShellTargetScanner : TargetScanner
    {
        readonly Dictionary<string, long> _propertyIds = new Dictionary<string, long>();

        /// <summary>
        /// Holds the formatted stream records for this scanner instance. Nothing in the class
        /// dequeues, so SaveStreams writes everything gathered so far. A ConcurrentQueue lets
        /// stream handlers enqueue while other code enumerates it.
        /// </summary>
        private ConcurrentQueue<LogEntry> _logsQueue = new ConcurrentQueue<LogEntry>();

        /// <summary>
        /// One captured stream record, stamped with local time when it is created; ToString gives
        /// the "[time] TYPE: message" lines that SaveStreams joins.
        /// </summary>
        internal class LogEntry
        {
            internal LogEntry(string type, string message)
            {
                Time = DateTime.Now;
                Type = type;
                Message = message;
            }

            internal DateTime Time { get; }
            internal string Type { get; }
            internal string Message { get; }

            public override string ToString()
            {
                return $"[{Time}] {Type}: {Message}";
            }
        }

        public override void Scan()
        {
            using (var db = DatabaseManager.Current.Connect())
            {
                Schema(db);

                // When no row matches ScannerId, QueryOne yields null and Scan returns without
                // running a script or writing any output row.
                var scanner = db.QueryOne("select * from PowerShellScanners where ScannerId = @0", ScannerId);
                if (scanner == null) return; // missing defaults

                var parameters = scanner["Parameters"].AsString();
                Name = scanner["Name"].AsString();

                var fileName = PowerShell.GenerateFileName(
                    scanner["FileName"].AsString(),
                    Name);

                // A limit of zero or less means no limit: 0 becomes int.MaxValue (2147483647),
                // which is passed to Select-Object as First.
                var rowLimit = scanner["RowLimit"].Reflect().AsInt();
                if (rowLimit < 1)
                {
                    rowLimit = int.MaxValue;
                }

                // Doubled braces are literal braces for string.Format. Property '*' makes
                // Select-Object copy script properties into plain note properties with evaluated
                // values, so IsSupportedProperty does not drop them later.
                var script = string.Format(@"$ScriptOutput = & '.\\{0}' {1}
                    if (![string]::IsNullOrEmpty($ScriptOutput)) {{
                        $ValueType = $ScriptOutput.PSObject.BaseObject.GetType().BaseType.FullName -eq 'System.ValueType'
                        $ScriptProperty = ($ScriptOutput | Get-Member -ErrorAction SilentlyContinue).MemberType -contains 'ScriptProperty'
                        $Params = @{{
                            First = {2}
                        }}
                        # Do a 'Select *' if the base object is NOT a ValueType and DOES contain a ScriptProperty
                        if ( (-Not $ValueType) -and ($ScriptProperty) ) {{
                            $Params.Property = '*'
                        }}
                        $ScriptOutput | Select-Object @Params
                    }}
                ", fileName, parameters, rowLimit);
                WriteLog($"PowerShell scanner {Name} script: {script}");
                ExecuteAndSaveResults(script, db);
            }
        }

        private void ExecuteAndSaveResults(string script, SqliteConnection db)
        {
            // The version is read in a separate runspace first because the Information stream is
            // only subscribed for major version 5 or later.
            var majorVersion = GetPowerShellMajorVersion();
            WriteLog($"Major PowerShell version {majorVersion}");
            using (var powerShell = System.Management.Automation.PowerShell.Create())
            {
                try
                {
                    // Allow 32bit versions of PowerShell to run without crashing after downloading files with PowerShell
                    powerShell.AddScript(@"Try{ Set-ExecutionPolicy -Scope Process -ExecutionPolicy Bypass -Force } Catch {}");
                    powerShell.AddScript(script);
                    // Handlers must be attached before Invoke so records raised during the run
                    // reach the queue.
                    SubscribeToStreams(powerShell, majorVersion);
                    var results = powerShell.Invoke();
                    SaveResults(db, results);
                }
                catch (RuntimeException ex)
                {
                    // A terminating error is queued before the rethrow so the finally block still
                    // persists it with the other stream output.
                    AppendOutputRecord(ex.ErrorRecord);
                    throw;
                }
                finally
                {
                    // Stream output is saved whether the script succeeded or threw.
                    SaveStreams(db);
                }

                // Reached only when Invoke returned. Any ERROR entry, such as a non-terminating
                // error, still fails the scan with the first error's message, after results have
                // already been saved.
                var firstErrorLog = _logsQueue.FirstOrDefault(e => e.Type == "ERROR");

                if(firstErrorLog != null)
                {
                    throw new Exception(firstErrorLog.Message);
                }
            }
        }

        void SubscribeToStreams(System.Management.Automation.PowerShell powerShell, int majorVersion)
        {
            powerShell.Streams.Error.DataAdded += Stream_DataAdded<ErrorRecord>;
            powerShell.Streams.Warning.DataAdded += Stream_DataAdded<WarningRecord>;
            powerShell.Streams.Debug.DataAdded += Stream_DataAdded<DebugRecord>;
            powerShell.Streams.Verbose.DataAdded += Stream_DataAdded<VerboseRecord>;
            if (majorVersion >= 5)
            {
                SubscribeToInfoStream(powerShell);
            }
        }

        void SubscribeToInfoStream(System.Management.Automation.PowerShell powerShell)
        {
            powerShell.Streams.Information.DataAdded += Stream_DataAdded<InformationRecord>;
        }

        /// <summary>
        /// Windows PowerShell reports a System.Version and version 6 and later a SemanticVersion.
        /// Any other outcome, including no output, yields 1, which skips the Information stream.
        /// </summary>
        static int GetPowerShellMajorVersion()
        {
            using (var powerShell = System.Management.Automation.PowerShell.Create())
            {
                powerShell.AddScript(@"$PSVersionTable.PSVersion");
                var version = powerShell.Invoke().FirstOrDefault()?.BaseObject;
                if (version is SemanticVersion semanticVersion) // PowerShell 6 and later
                {
                    return semanticVersion.Major;
                }
                if (version is System.Version versionCasted)
                {
                    return versionCasted.Major;
                }
                return 1;
            }
        }

        void SaveStreams(SqliteConnection db)
        {
            // Writes one row per run with all entries joined by newlines; an empty queue stores an
            // empty string.
            db.Insert("PowerShellOutput", "ScannerId, Output", ScannerId, string.Join(Environment.NewLine, _logsQueue));
        }

        /// <summary>
        /// T selects the collection type. A sender that is not a PSDataCollection&lt;T&gt; is
        /// ignored, and e.Index locates the record just added.
        /// </summary>
        void Stream_DataAdded<T>(object sender, DataAddedEventArgs e)
        {
            var records = sender as PSDataCollection<T>;
            if (records == null)
            {
                return;
            }
            T record = records[e.Index];
            AppendOutputRecord(record);
        }

        void AppendOutputRecord<T>(T record)
        {
            // The label comes from the record type, e.g. WarningRecord gives "WARNING" and
            // InformationRecord gives "INFORMATION". The first-error check in
            // ExecuteAndSaveResults relies on ErrorRecord giving "ERROR".
            var type = typeof(T).Name.Replace("Record", "").ToUpper();
            string message;
            // Unless the error came from Write-Error, then we lose context due to the re-throw.
            // Fortunately, the exception gets recorded in the error stream still and can be read later.
            if (record is ErrorRecord errorRecord && errorRecord.CategoryInfo.Activity != "Write-Error")
            {
                // Show a nice printout of parse errors
                if (errorRecord.Exception is ParseException parseException)
                {
                    // Each parse error becomes its message, then a line with line and column, then
                    // a line quoting the source text.
                    var errors = parseException.Errors.Select(err => string.Format("{0}{1}   At line:{2} char:{3}{4}   + {5}",
                        err.Message,
                        Environment.NewLine,
                        err.Extent.StartLineNumber,
                        err.Extent.StartColumnNumber,
                        Environment.NewLine,
                        err.Extent.StartScriptPosition.Line
                        ));
                    message = String.Join(Environment.NewLine, errors);
                }
                else
                {
                    // A null InvocationInfo leaves the line and char numbers blank rather than
                    // failing.
                    message = string.Format("{0}{1}   At line:{2} char:{3}",
                        errorRecord.Exception.Message,
                        Environment.NewLine,
                        errorRecord.InvocationInfo?.ScriptLineNumber,
                        errorRecord.InvocationInfo?.OffsetInLine);
                }
            }
            else
            {
                // Non-error records and Write-Error records use the record's own ToString.
                message = record.ToString();
            }

            _logsQueue.Enqueue(new LogEntry(type, message));
        }

        void SaveResults(SqliteConnection db, System.Collections.ObjectModel.Collection<PSObject> results)
        {
            // Rows are numbered from 1 by position. A null result is skipped but still uses its
            // number, so output [a, null, b] fills rows 1 and 3.
            foreach (var (result, i) in results.Select((value, i) => (value, i)))
            {
                if (result is null)
                {
                    continue;
                }
                var index = i + 1;
                var type = result.BaseObject.GetType();
                // A value type or string is stored as one property named after its type, e.g. 5
                // becomes property "Int32" with type "System.Int32".
                if (type.IsValueType || type == typeof(string))
                {
                    SaveProperty(db, index, type.Name, result.BaseObject, type.ToString());
                    continue;
                }
                SaveProperties(db, result, index);
            }
        }

        void SaveProperties(SqliteConnection db, PSObject result, int index)
        {
            foreach (var property in result.Properties.Where(IsSupportedProperty))
            {
                object value;
                string type;
                try
                {
                    // Reading a property can run getter code that throws. The failure is logged
                    // and the text "Not Available" is stored instead.
                    value = property.Value;
                }
                catch (GetValueInvocationException ex)
                {
                    WriteLog($"Could not get value for property {property.Name}. {ex.Message}");
                    value = "Not Available";
                }
                // For PSObject values the property's declared type name is used, otherwise the
                // runtime type; a null value gives a null type.
                type = (value is PSObject) ? property.TypeNameOfValue : value?.GetType().ToString();
                SaveProperty(db, index, property.Name, value, type);
            }
        }

        void SaveProperty(SqliteConnection db, int index, string name, object value, string type)
        {
            // The property row must exist before the insert, because the subselect below looks up
            // its id by Name and ScannerId.
            SavePropertyId(db, name, type);
            var scannerId = ScannerId;
            db.Execute(@"
                INSERT INTO PowerShellValues (PowerShellRowId, PowerShellPropertyId, Value, ScannerId)
                VALUES (@0, (SELECT PowerShellPropertyId FROM PowerShellProperties WHERE Name=@1 AND ScannerId=@2), @3, @4)",
                index, name, scannerId,
                value, scannerId);
        }

        /// <summary>
        /// The ON CONFLICT target is the unique (ScannerId, Name) index created in Schema. A
        /// repeated name overwrites Type, so the latest value's type wins, and Description is reset
        /// to empty each time.
        /// </summary>
        void SavePropertyId(SqliteConnection db, string name, string type)
        {
            // Using 'on conflict' instead of replace because replace causes failed loops during updates.
            const string sql = @"
                INSERT INTO PowerShellProperties (ScannerId, Name, Type, Description) 
                VALUES (@0, @1, @2, @3) 
                ON CONFLICT (ScannerId, Name) 
                    DO UPDATE SET Type=excluded.Type, Description=excluded.Description";
            db.Query(sql, ScannerId, name, type, string.Empty);
        }

        bool IsSupportedProperty(PSPropertyInfo property)
        {
            if (property.TypeNameOfValue.Contains("Handle")) // Crashes PowerShell.exe if the type is a Handle
            {
                return false;
            }
            if (property.MemberType == PSMemberTypes.ScriptProperty) // Can't parse ScriptProperty
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Called at the start of every Scan, before any query touches these tables.
        /// </summary>
        static void Schema(SqliteConnection db)
        {
            // PowerShell Properties
            db.Schema.CreateTable("PowerShellProperties", "PowerShellPropertyId",
                "ScannerId", "Name", "Type", "Description");
            db.Schema.CreateIndex("PowerShellProperties", "ScannerId");
            db.Schema.CreateUniqueIndex("PowerShellProperties", "ScannerId", "Name");

            // PowerShell Values
            db.Schema.CreateTable("PowerShellValues", "PowerShellValueId",
                "PowerShellRowId", "PowerShellPropertyId", "Value", "ScannerId");
            db.Schema.CreateIndex("PowerShellValues", "PowerShellRowId");
            db.Schema.CreateIndex("PowerShellValues", "ScannerId");

            // PowerShell Output Streams
            db.Schema.CreateTable("PowerShellOutput", "ScannerId", "Output");
            db.Schema.CreateIndex("PowerShellOutput", "ScannerId");
        }
    }
}
