/*
 * Records optional Windows features and server-manager features into two SQLite tables. Scan
 * creates both tables and fills WindowsFeatures from Win32_OptionalFeature. It then fills
 * ServerFeatures through the ServerManager CIM method GetServerFeature. Both scans log exceptions
 * at debug level and swallow them. Scan fails only when the optional-feature step stores nothing,
 * and in that case server features are not scanned at all.
 */
namespace QuabeNix.GalmeVia
{
    using System;
    using System.Collections.Generic;
    using System.Management.Automation;
    using Data.SQLite;
    using Diagnostics;
    using Microsoft.Management.Infrastructure;

    [TargetScanner("WindowsFeatures", "Windows Features")]
    internal sealed class WindowsFeatureTargetScanner : TargetScanner
    {
        /// <summary>
        /// Maps install-state codes to stored text. Codes not listed, including -1 for a missing
        /// state, become "Unknown".
        /// </summary>
        private static readonly Dictionary<int, string> ServerFeatureStates = new Dictionary<int, string>
        {
            { 0, "Available" },
            { 1, "Installed" },
            { 2, "Uninstall Pending" },
            { 3, "Install Pending" },
            { 4, "Not Present" },
            { 5, "Removed" },
            { 6, "Unknown" }
        };

        /// <summary>
        /// Items whose Type differs from this value are skipped, and so are items with no Type.
        /// </summary>
        private const int ServerFeatureType = 2;

        public override void Scan()
        {
            using (var db = DatabaseManager.Current.Connect())
            {
                db.Schema.CreateTable("WindowsFeatures", columnNames: "Name", "Caption", "IsInstalled");
                db.Schema.CreateTable("ServerFeatures", columnNames: "Name", "Caption", "InstallState");
                var optionalCount = ScanOptionalFeatures(db);
                // Zero results both from an empty result and from a query that threw, because that
                // exception was already swallowed.
                if (optionalCount == 0)
                {
                    throw new InvalidOperationException("Failed to retrieve Windows Features from Win32_OptionalFeature. Verify that WMI is functioning correctly.");
                }
                ScanServerFeatures(db);
            }
        }

        private int ScanOptionalFeatures(SqliteConnection db)
        {
            var scanned = 0;
            try
            {
                foreach (var row in Wmi.Query("select Name, Caption, InstallState from Win32_OptionalFeature"))
                {
                    // Rows with a blank name are skipped and not counted.
                    var name = row["Name"].AsString().Trim();
                    if (name.IsEmpty())
                    {
                        continue;
                    }

                    db.Insert("WindowsFeatures", "Name, Caption, IsInstalled",
                              name,
                              row["Caption"].AsString().Trim().IfEmpty(name),
                              row["InstallState"].Reflect().AsInt() == 1);
                    scanned++;
                }
            }
            catch (Exception exception)
            {
                // Rows inserted before an exception stay, and the returned count includes only
                // those rows.
                Log.Current.Debug(exception);
            }

            return scanned;
        }

        private void ScanServerFeatures(SqliteConnection db)
        {
            try
            {
                // A null computer name opens a session on the local machine.
                using (var session = CimSession.Create(null))
                using (var result = session.InvokeMethod(@"root\microsoft\windows\servermanager", "MSFT_ServerManagerTasks", "GetServerFeature", null))
                {
                    // A missing result, missing output parameter or unexpected type ends the scan
                    // with no rows.
                    var items = result?.OutParameters["cmdletOutput"]?.Value as CimInstance[];
                    if (items == null)
                    {
                        return;
                    }

                    foreach (var item in items)
                    {
                        try
                        {
                            var uniqueName = item.CimInstanceProperties["UniqueName"]?.Value.AsString().Trim();
                            if (uniqueName.IsEmpty())
                            {
                                continue;
                            }

                            // Convert.ToInt32(null) gives 0, so an item with no Type never equals
                            // 2 and is skipped.
                            var featureType = Convert.ToInt32(item.CimInstanceProperties["Type"]?.Value);
                            if (featureType != ServerFeatureType)
                            {
                                continue;
                            }

                            var displayName = item.CimInstanceProperties["DisplayName"]?.Value.AsString().Trim().IfEmpty(uniqueName);
                            var state = item.CimInstanceProperties["State"]?.Value;

                            db.Insert("ServerFeatures", "Name, Caption, InstallState",
                                      uniqueName,
                                      displayName,
                                      ServerFeatureStateText(state == null ? -1 : Convert.ToInt32(state)));
                        }
                        finally
                        {
                            // The finally block also runs on continue, so skipped items are
                            // disposed as well.
                            item.Dispose();
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                // An exception stops the remaining items, but rows already inserted stay.
                Log.Current.Debug(exception);
            }
        }

        private static string ServerFeatureStateText(int state)
        {
            string name;
            return ServerFeatureStates.TryGetValue(state, out name) ? name : "Unknown";
        }
    }
}
