/*
 * Collects the machine's scheduled tasks and stores each as a row in the WindowsTaskSchedules
 * table. Scan creates the table first, then the COM path may be tried: it asks the Task Scheduler
 * service for tasks through late-bound dynamic calls and walks the folders recursively. When that
 * path returns null, SCHTASKS is run and its column-aligned text output is parsed, with French and
 * Dutch words mapped to English ones. Both paths produce WindowsTaskSchedule objects, whose fields
 * are trimmed and inserted one row per task over a single connection.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using QuabeNix.Data;
using QuabeNix.Diagnostics;

namespace QuabeNix.GalmeVia
{
    [
        TargetScanner("WindowsTaskSchedules", "Windows Task Schedule")
    ]
    internal sealed class WindowsTaskScheduleTargetScanner : TargetScanner
    {
        /// <summary>
        /// Task Scheduler enumeration flag that makes GetTasks include hidden tasks as well as
        /// visible ones.
        /// </summary>
        private const int TASK_ENUM_HIDDEN = 1;

        /// <summary>
        /// Depth-first walk from rootFolder that returns tasks from the folder and all its
        /// descendants. The nested try blocks limit the damage of each failure: a bad task skips
        /// only that task, a failing GetTasks skips this folder's tasks but still descends, and a
        /// failing GetFolders keeps the tasks already gathered.
        /// </summary>
        private List<WindowsTaskSchedule> GetAllTasks(dynamic rootFolder)
        {
            var result = new List<WindowsTaskSchedule>();
            try
            {
                try
                {
                    dynamic tasks = rootFolder.GetTasks(TASK_ENUM_HIDDEN);
                    foreach (dynamic task in tasks)
                    {
                        try
                        {
                            string folder = (string)task.Path;
                            // Path holds the full task path, so removing the trailing name leaves
                            // the folder. For example, "\Backup\Nightly" with name "Nightly" gives
                            // "\Backup\", and a task at the root gives "\".
                            if (folder.EndsWith(task.Name))
                            {
                                folder = folder.Substring(0, folder.LastIndexOf(task.Name));
                            }
                            // A next run time already in the past is stored as null, so only
                            // upcoming runs are kept. The numeric State is turned into text by
                            // GetTaskStatus.
                            WindowsTaskSchedule windowsTaskSchedule = new WindowsTaskSchedule
                            {
                                Folder = folder,
                                NextRunTime = task.NextRunTime < DateTime.Now
                                  ? (DateTime?)null
                                  : task.NextRunTime,
                                TaskName = task.Name,
                                Status = GetTaskStatus((int)task.State),
                            };

                            WriteLog("Adding new task: {0}".FormatWith(windowsTaskSchedule.TaskName));
                            result.Add(windowsTaskSchedule);
                        }
                        catch (Exception taskException)
                        {
                            WriteLog("Error reading from task");
                            WriteLog(taskException.Message);
                        }
                    }
                }
                catch (Exception e)
                {
                    WriteLog("Error reading all tasks in " + rootFolder.Name);
                    WriteLog(e.Message);
                }
                try
                {
                    dynamic subfolders = rootFolder.GetFolders(0);
                    WriteLog("Starting search through subfolders of " + rootFolder.Path);
                    foreach (dynamic subfolder in subfolders)
                    {
                        WriteLog("Looking in subfolder: " + subfolder.Name);
                        // The recursion appends each subfolder's whole subtree, so the depth of
                        // calls matches the nesting of folders.
                        result.AddRange(GetAllTasks(subfolder));
                    }
                }
                catch (Exception e)
                {
                    WriteLog("Error Get all folders in " + rootFolder.Name);
                    WriteLog(e.Message);
                }
            }
            catch (Exception ex)
            {
                WriteLog("Error reading in " + rootFolder.Name);
                WriteLog(ex.Message);
            }
            return result;
        }

        /// <summary>
        /// Maps the Task Scheduler state numbers 1 to 4 to names. Every other value, including 0,
        /// becomes "Unknown".
        /// </summary>
        private static string GetTaskStatus(int state)
        {
            switch (state)
            {
                case 1:
                    return "Disabled";
                case 2:
                    return "Queued";
                case 3:
                    return "Ready";
                case 4:
                    return "Running";
                default:
                    return "Unknown";
            }
        }

        /// <summary>
        /// Parses SCHTASKS output as a fixed-width table. The columns start at 0, nextRunTimeColumn
        /// and statusColumn, and the defaults of 41 and 64 are replaced whenever an underline row
        /// of '=' groups is seen. The folder comes from the most recent folder header line and is
        /// applied to every task row that follows it.
        /// </summary>
        private List<WindowsTaskSchedule> ParseFileLegacy(string cmdOutput)
        {
            List<WindowsTaskSchedule> result = new List<WindowsTaskSchedule>();
            string[] lines = cmdOutput.SplitLines(true).ToArray();
            string folder = "";
            int linesToSkip = 0;
            int nextRunTimeColumn = 41;
            int statusColumn = 64;
            foreach (string line in lines)
            {
                WriteLog("**Parsing line '{0}'".FormatWith(line));
                if (!line.IsEmpty())
                {
                    if (Regex.Match(line, "^[=\\p{Zs}]*$").Success)
                    {
                        string[] underlines = line.Split(' ');
                        // Only an underline split into exactly three pieces by single spaces
                        // redefines the columns. For example, groups of 40 and 22 '=' give
                        // nextRunTimeColumn = 40 + 1 = 41 and statusColumn = 41 + 22 + 1 = 64.
                        if (underlines.Count() == 3)
                        {
                            nextRunTimeColumn = underlines[0].Length + 1;
                            statusColumn = nextRunTimeColumn + underlines[1].Length + 1;
                            WriteLog("Column definitions: 0,{0},{1}".FormatWith(nextRunTimeColumn, statusColumn));
                        }
                    }
                    // Column detection runs before this skip check, so the underline that follows
                    // a folder header still sets the columns even though linesToSkip then discards
                    // it.
                    if (linesToSkip > 0)
                    {
                        WriteLog(" - Skipping ...");
                        linesToSkip--;
                        continue;
                    }
                    WindowsTaskSchedule windowsTaskSchedule = null;
                    try
                    {
                        string[] words = line.Split(' ');
                        bool isInfoLine = Regex.Match(line, "^INFO\\p{L}*\\p{Zs}*:", RegexOptions.IgnoreCase).Success;
                        // Drops the header row, underline rows, INFO-style message lines and the
                        // no-access notice, none of which describe a task.
                        if (words.IsEmpty() || words[0] == "TaskName" || words[0].Contains("====") || isInfoLine || words.ContainsAll("INFO:", "There", "are", "no", "access"))
                        {
                            WriteLog(" - Skipping ...");
                            continue;
                        }
                        // Matches a folder header such as "Folder: \Sub" (letters, a colon, a
                        // space and a backslash), keeps the text after the last colon, and skips
                        // the next two lines, which are the column header and its underline.
                        if (Regex.Match(line, "^\\p{L}*\\p{Zs}*:\\p{Zs}\\\\").Success)
                        {
                            folder = line.Split(':').Last().Trim();
                            WriteLog(" - Skipping folder '{0}'".FormatWith(folder));
                            linesToSkip = 2;
                            continue;
                        }
                        // A line shorter than statusColumn makes one of these Substring calls
                        // throw. The catch below logs the error, and the line is dropped because
                        // windowsTaskSchedule stays null.
                        string taskName = line.Substring(0, nextRunTimeColumn).Trim();
                        string dateTime = line.Substring(nextRunTimeColumn, statusColumn - nextRunTimeColumn).Trim();
                        // The untranslated text is kept only so that a log entry is written when
                        // Translate actually changes the value.
                        var originalDateTime = dateTime.Clone();
                        dateTime = Translate(dateTime);
                        if (!originalDateTime.Equals(dateTime))
                        {
                            WriteLog("Translated date from {0} to {1}".FormatWith(originalDateTime, dateTime));
                        }
                        string status = line.Substring(statusColumn).Trim();
                        var originalStatus = status.Clone();
                        status = Translate(status);
                        if (!originalStatus.Equals(status))
                        {
                            WriteLog("Translated status from {0} to {1}".FormatWith(originalStatus, status));
                        }
                        // If the next-run column reads "Disabled" after translation, that word
                        // wins over whatever the status column says.
                        windowsTaskSchedule = new WindowsTaskSchedule
                        {
                            Folder = folder,
                            TaskName = taskName,
                            Status = (dateTime.Trim().EqualsIgnoreCase("Disabled") ? "Disabled" : status),
                            NextRunTime = dateTime.AsDateTime0()
                        };
                        WriteLog(" - Adding entry : Folder='{0}' TaskName='{1}' Status='{2}' NextRun='{3}'".FormatWith(windowsTaskSchedule.Folder, windowsTaskSchedule.TaskName, windowsTaskSchedule.Status, windowsTaskSchedule.NextRunTime));
                    }
                    catch (Exception ex)
                    {
                        WriteLog("Error parsing '{0}': {1}".FormatWith(line, ex.Message));
                        Log.Current.Debug(ex);
                    }
                    if (windowsTaskSchedule != null)
                    {
                        result.Add(windowsTaskSchedule);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Returns null when the "Schedule.Service" ProgID is not registered or when any step
        /// throws. The caller treats null as the signal to use the SCHTASKS parser.
        /// </summary>
        [CanBeNull]
        private List<WindowsTaskSchedule> RunCommand()
        {
            try
            {
                Type taskServiceType = Type.GetTypeFromProgID("Schedule.Service");
                if (taskServiceType != null)
                {
                    dynamic taskService = Activator.CreateInstance(taskServiceType);
                    // Connect with no arguments connects to the local machine's scheduler.
                    // GetFolder("\\") then returns the root folder that the recursion starts from.
                    taskService.Connect();
                    dynamic rootFolder = taskService.GetFolder("\\");
                    WriteLog("Initial call to GetAllTasks");

                    return GetAllTasks(rootFolder);
                }
            }
            catch (Exception ex)
            {
                //fallback on Old manual Parser.
                WriteLog("Unable to use Task Schedule 2.0. Falling back to SCHTASKS." + Environment.NewLine + ex.GetType().FullName + Environment.NewLine + ex.Message);
            }
            return null;
        }

        /// <summary>
        /// Runs SCHTASKS with no arguments and reads all of standard output before returning. A
        /// failed start raises an exception that ScanWindowsTaskSchedules catches when it is a
        /// Win32Exception.
        /// </summary>
        private string RunCommandLegacy()
        {
            ProcessStartInfo startInfo = new ProcessStartInfo
            {
                FileName = "SCHTASKS",
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            using Process process = new Process
            {
                StartInfo = startInfo
            };
            process.Start();
            return process.StandardOutput.ReadToEnd();
        }

        public override void Scan()
        {
            // The table has to exist before ScanWindowsTaskSchedules inserts into it.
            Schema();
            ScanWindowsTaskSchedules();
        }

        private void ScanWindowsTaskSchedules()
        {
            // Only Win32Exception is caught here, and any other exception propagates out of Scan.
            // Rows inserted before a failure stay in the table.
            try
            {
                List<WindowsTaskSchedule> tasks = null;
                Version version = Environment.OSVersion.Version;
                // The COM path is attempted only when this version check passes. Otherwise tasks
                // stays null and the legacy parser runs.
                if (!version.IsOlderThan(new Version(6, 0)))
                {
                    WriteLog("Using new and improved Task Schedule interface (Vista and higher)");

                    tasks = RunCommand();
                }
                if (tasks == null)
                {
                    WriteLog("Using Legacy schtasks parser");
                    string output = RunCommandLegacy();
                    WriteLog("---Parsing output from WindowsTaskScheduleTargetScanner");
                    tasks = ParseFileLegacy(output);
                    WriteLog("Done Parsing output from WindowsTaskScheduleTargetScanner---");
                }
                using (var sqliteConnection = DatabaseManager.Current.Connect())
                {
                    foreach (WindowsTaskSchedule item in tasks)
                    {
                        // Each field is trimmed before insertion, and NextRunTime is stored as
                        // text through AsString.
                        sqliteConnection.Insert("WindowsTaskSchedules", "Folder,TaskName,NextRunTime,Status", item.Folder.Trim(), item.TaskName.Trim(), item.NextRunTime.AsString().Trim(), item.Status.Trim());
                    }
                }
            }
            catch (Win32Exception ex)
            {
                WriteLog("Unable to retrieve Windows Task Schedules: {0}".FormatWith(ex.Message));
                Log.Current.Debug(ex);
            }
        }

        private static void Schema()
        {
            using (var sqliteConnection = DatabaseManager.Current.Connect())
            {
                sqliteConnection.Schema.CreateTable("WindowsTaskSchedules", null, "Folder", "TaskName", "NextRunTime", "Status");
            }
        }

        /// <summary>
        /// Maps known French and Dutch status words, and their Dutch prefix, to the English terms
        /// used elsewhere. Any other input is returned unchanged. It is applied to both the date
        /// column and the status column.
        /// </summary>
        private string Translate(string status)
        {
            if (status.Trim().Equals("Prêt", StringComparison.InvariantCultureIgnoreCase) || //French
                status.Trim().Equals("Gereed", StringComparison.InvariantCultureIgnoreCase)) //Dutch
            {
                return "Ready";
            }
            if (status.Equals("Inconnue", StringComparison.InvariantCultureIgnoreCase) || //French
                status.Trim().Equals("Onbekend", StringComparison.InvariantCultureIgnoreCase)) //Dutch
            {
                return "Unknown";
            }
            if (status.Equals("Désactivée", StringComparison.InvariantCultureIgnoreCase)  || //French
                status.Trim().Equals("Uitgeschakeld", StringComparison.InvariantCultureIgnoreCase)) //Dutch
            {
                return "Disabled";
            }
            if (status.Equals("En cours", StringComparison.InvariantCultureIgnoreCase) || //French
                status.Trim().Equals("Geactiveerd", StringComparison.InvariantCultureIgnoreCase)) //Dutch
            {
                return "Running";
            }
            if (status.Equals("Non démarrée", StringComparison.InvariantCultureIgnoreCase) || //French
                status.Trim().StartsWith("Starten onmogel", StringComparison.InvariantCultureIgnoreCase)) //Dutch
            {
                return "CouldNotStart";
            }
            if (status.Equals("file d'attente", StringComparison.InvariantCultureIgnoreCase) || //French
                status.Trim().Equals("wachtrij", StringComparison.InvariantCultureIgnoreCase)) //Dutch
            {
                return "Queued";
            }
            return status;
        }

        /// <summary>
        /// Plain holder for one task. Folder keeps a trailing backslash on the COM path ("\Sub\")
        /// but not on the SCHTASKS path ("\Sub").
        /// </summary>
        internal sealed class WindowsTaskSchedule
        {
            public string Folder { get; set; }
            public DateTime? NextRunTime { get; set; }
            public string Status { get; set; }
            public string TaskName { get; set; }
        }
    }
}
