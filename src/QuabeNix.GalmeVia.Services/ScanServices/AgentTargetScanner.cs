/*
 * Records the inventory agent's state in an "Agent" table of the current database. Scan creates
 * the table and inserts one row with version, running flag and last-seen time when the agent
 * service is installed, starting a stopped service first. In debug builds without the service, a
 * row comes from a running agent process instead. If the agent's own settings database exists, its
 * settings then fill the connection columns. GetAgentVersion supplies the version for the service
 * case.
 */
using System;
using System.Diagnostics;
using System.Linq;
using QuabeNix.Data;
using QuabeNix.Data.SQLite;
using QuabeNix.QA;

namespace QuabeNix.GalmeVia
{
    class AgentTargetScanner : ApplicationTargetScannerBase
    {
        public override void Scan()
        {
            using (var db = DatabaseManager.Current.Connect())
            {
                // Set before any write, so the LastSeen values written here use the format mask
                // with an offset.
                db.DateTimeFormat = SqliteConnection.DateTimeFormatMaskWithOffset;
                db.Schema.CreateTable(
                    "Agent",
                    null,
                    new[]
                    {
                        "Version",
                        "IsRunning",
                        "LastSeen",
                        "IsExternal",
                        "ServerPublicKey",
                        "AgentPublicKey",
                        "ServerHostName",
                        "AgentId",
                        "ServerPort",
                        "IsExternalError"
                    });
                // The agent's own settings database under the common app data folder; it is read
                // only if the file exists.
                var settingsFile = System.IO.Path.Combine(AppInfo.Entry.CompanyCommonAppDataFolder, "ZALVOTO Inventory Agent", "Agent.db");

                if (ServiceManager.IsInstalled("GalmeViaAgent"))
                {
                    var running = ServiceManager.IsRunning("GalmeViaAgent");
                    if (!running)
                        running = ServiceManager.TryStart("GalmeViaAgent");
                    var version = GetAgentVersion(db).AsVersion();
                    db.Insert(
                        "Agent",
                        "Version, LastSeen, IsRunning",
                        version, DateTime.UtcNow, running);
                }
                else
                {
                    // Without an installed service, only debug builds look for a process;
                    // otherwise no row is inserted and the later update changes nothing.
                    if (AppInfo.IsDebug)
                    {
                        // check if agent running
                        var processes = Process.GetProcessesByName("GalmeViaAgent");
                        if (processes.IsNotEmpty())
                        {
                            // The version is read from the main module file of the first matching
                            // process only.
                            var version = FileSystem.GetVersionInfo(new System.IO.FileInfo(processes[0].MainModule.FileName))?.ProductVersion.AsVersion();
                            db.Insert(
                                "Agent",
                                "Version, IsRunning, LastSeen",
                                version, true, DateTime.UtcNow);
                        }
                        // Every Process object is disposed, whether or not a row was inserted.
                        processes.ForEach(item => item.Dispose());
                    }
                }
                if (System.IO.File.Exists(settingsFile))
                {
                    using (ISqliteConnection agentDb = SqliteConnection.OpenFile(settingsFile, true, true))
                    {
                        // Name lookups ignore case; a repeated Name in the settings table makes
                        // ToDictionary throw.
                        var settings = agentDb.Query("select * from settings").ToDictionary(item => item["Name"].AsString(),
                            item => item["Value"].AsString(), StringComparer.OrdinalIgnoreCase);
                        
                        // There is no WHERE clause, so every Agent row gets these values.
                        // AgentPublicKey is filled from the CurrentPublicKey setting, and
                        // IsExternal falls back to whether the status override equals "External".
                        db.Execute("update Agent set " +
                            "IsExternal = @0, " +
                            "ServerPublicKey = @1, " +
                            "AgentPublicKey = @2, " +
                            "ServerHostName = @3, " +
                            "ServerPort = @4, " +
                            "AgentId = @5, " +
                            "isExternalError = @6",
                            settings.GetValue("IsExternal").AsBool(QAMode.Inventory.Agent.StatusOverride == "External"),
                            settings.GetValue("ServerPublicKey"),
                            settings.GetValue("CurrentPublicKey"),
                            settings.GetValue("ServerHostName"),
                            settings.GetValue("ServerPort"),
                            settings.GetValue("AgentId"),
                            settings.GetValue("IsExternalError"));
                    }
                }
            }
        }
        
        /// <summary>
        /// Tries three sources in order: the service binary in debug builds, then the Applications
        /// table, then a fresh application scan. It returns null if none matches.
        /// </summary>
        [CanBeNull]
        private string GetAgentVersion(SqliteConnection db)
        {
            if (AppInfo.IsDebug)
            {
                var path = ServiceManager.GetBinaryPathName("GalmeViaAgent");
                // Strips quotes and the " service" argument, so "\"C:\a\agent.exe\" service"
                // becomes C:\a\agent.exe and can be checked as a file.
                path = path.Replace("\"", "").Replace(" service", "");
                if (path.IsNotEmpty() && System.IO.File.Exists(path))
                    return FileSystem.GetVersionInfo(new System.IO.FileInfo(path))?.ProductVersion;
            }
            // Reuses an Applications table from an earlier scan rather than scanning again.
            if (db.Schema.TableExists("Applications"))
                return db.QueryString("select Version from Applications where Name = 'ZALVOTO Inventory Agent'");
            // The display name must match exactly, and the first match wins.
            return ScanApplications().FirstOrDefault(
                    item => item.DisplayName == "ZALVOTO Inventory Agent")?.Version;
        }
    }
}
