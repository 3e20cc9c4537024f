using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using QuabeNix.Data;
using QuabeNix.Data.SQLite;
using QuabeNix.Diagnostics;

namespace QuabeNix.GalmeVia
{
    [
        TargetScanner("WindowsTaskSchedules", "Windows Task Schedule")
    ]
    internal sealed class WindowsTaskScheduleTargetScanner : TargetScanner
    {
        private const int TASK_ENUM_HIDDEN = 1;

        private List<WindowsTaskSchedule> GetAllTasks(dynamic rootFolder)
        {
            var result = new List<WindowsTaskSchedule>();
            try
            {
                try
                {
                    dynamic folders = rootFolder.GetTasks(TASK_ENUM_HIDDEN);
                    foreach (dynamic task in folders)
                    {
                        try
                        {
                            string folder = (string)task.Path;
                            if (folder.EndsWith(task.Name))
                            {
                                folder = folder.Substring(0, folder.LastIndexOf(task.Name));
                            }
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
                    dynamic folder = rootFolder.GetFolders(0);
                    WriteLog("Starting search through subfolders of " + rootFolder.Path);
                    foreach (dynamic folderItem in folder)
                    {
                        WriteLog("Looking in subfolder: " + folderItem.Name);
                        result.AddRange(GetAllTasks(folderItem));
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

        private List<WindowsTaskSchedule> ParseFileLegacy(string cmdOutput)
        {
            List<WindowsTaskSchedule> list = new List<WindowsTaskSchedule>();
            string[] array = cmdOutput.SplitLines(true).ToArray();
            string text = "";
            int num = 0;
            int num2 = 41;
            int num3 = 64;
            foreach (string text2 in array)
            {
                WriteLog("**Parsing line '{0}'".FormatWith(text2));
                if (!text2.IsEmpty())
                {
                    if (Regex.Match(text2, "^[=\\p{Zs}]*$").Success)
                    {
                        string[] array2 = text2.Split(' ');
                        if (array2.Count() == 3)
                        {
                            num2 = array2[0].Length + 1;
                            num3 = num2 + array2[1].Length + 1;
                            WriteLog("Column definitions: 0,{0},{1}".FormatWith(num2, num3));
                        }
                    }
                    if (num > 0)
                    {
                        WriteLog(" - Skipping ...");
                        num--;
                        continue;
                    }
                    WindowsTaskSchedule windowsTaskSchedule = null;
                    try
                    {
                        string[] array3 = text2.Split(' ');
                        bool success = Regex.Match(text2, "^INFO\\p{L}*\\p{Zs}*:", RegexOptions.IgnoreCase).Success;
                        if (array3.IsEmpty() || array3[0] == "TaskName" || array3[0].Contains("====") || success || array3.ContainsAll("INFO:", "There", "are", "no", "access"))
                        {
                            WriteLog(" - Skipping ...");
                            continue;
                        }
                        if (Regex.Match(text2, "^\\p{L}*\\p{Zs}*:\\p{Zs}\\\\").Success)
                        {
                            text = text2.Split(':').Last().Trim();
                            WriteLog(" - Skipping folder '{0}'".FormatWith(text));
                            num = 2;
                            continue;
                        }
                        string taskName = text2.Substring(0, num2).Trim();
                        string dateTime = text2.Substring(num2, num3 - num2).Trim();
                        var original = dateTime.Clone();
                        dateTime = Translate(dateTime);
                        if (!original.Equals(dateTime))
                        {
                            WriteLog("Translated date from {0} to {1}".FormatWith(original, dateTime));
                        }
                        string text4 = text2.Substring(num3).Trim();
                        var original2 = text4.Clone();
                        text4 = Translate(text4);
                        if (!original2.Equals(text4))
                        {
                            WriteLog("Translated status from {0} to {1}".FormatWith(original2, text4));
                        }
                        windowsTaskSchedule = new WindowsTaskSchedule
                        {
                            Folder = text,
                            TaskName = taskName,
                            Status = (dateTime.Trim().EqualsIgnoreCase("Disabled") ? "Disabled" : text4),
                            NextRunTime = dateTime.AsDateTime0()
                        };
                        WriteLog(" - Adding entry : Folder='{0}' TaskName='{1}' Status='{2}' NextRun='{3}'".FormatWith(windowsTaskSchedule.Folder, windowsTaskSchedule.TaskName, windowsTaskSchedule.Status, windowsTaskSchedule.NextRunTime));
                    }
                    catch (Exception ex)
                    {
                        WriteLog("Error parsing '{0}': {1}".FormatWith(text2, ex.Message));
                        Log.Current.Debug(ex);
                    }
                    if (windowsTaskSchedule != null)
                    {
                        list.Add(windowsTaskSchedule);
                    }
                }
            }
            return list;
        }

        [CanBeNull]
        private List<WindowsTaskSchedule> RunCommand()
        {
            try
            {
                Type typeFromProgID = Type.GetTypeFromProgID("Schedule.Service");
                if (typeFromProgID != null)
                {
                    dynamic val = Activator.CreateInstance(typeFromProgID);
                    val.Connect();
                    dynamic rootFolder = val.GetFolder("\\");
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
            Schema();
            ScanWindowsTaskSchedules();
        }

        private void ScanWindowsTaskSchedules()
        {
            try
            {
                List<WindowsTaskSchedule> list = null;
                Version version = Environment.OSVersion.Version;
                if (!version.IsOlderThan(new Version(6, 0)))
                {
                    WriteLog("Using new and improved Task Schedule interface (Vista and higher)");

                    list = RunCommand();
                }
                if (list == null)
                {
                    WriteLog("Using Legacy schtasks parser");
                    string text = RunCommandLegacy();
                    WriteLog("---Parsing output from WindowsTaskScheduleTargetScanner");
                    list = ParseFileLegacy(text);
                    WriteLog("Done Parsing output from WindowsTaskScheduleTargetScanner---");
                }
                using (var sqliteConnection = (DatabaseManager.Current as SqliteDatabaseManager).Connect())
                {
                    foreach (WindowsTaskSchedule item in list)
                    {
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
            using (var sqliteConnection = (DatabaseManager.Current as SqliteDatabaseManager).Connect())
            {
                sqliteConnection.Schema.CreateTable("WindowsTaskSchedules", null, "Folder", "TaskName", "NextRunTime", "Status");
            }
        }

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

        internal sealed class WindowsTaskSchedule
        {
            public string Folder { get; set; }
            public DateTime? NextRunTime { get; set; }
            public string Status { get; set; }
            public string TaskName { get; set; }
        }
    }
}
