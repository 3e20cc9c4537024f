/*
 * Records network shares and their share-level permissions. Scan creates both tables, then
 * ScanShares inserts a row for each WMI share and keeps its name in _shareNames.
 * ScanSharePermissions uses those names to find each share's security settings and access entries.
 * The order matters because permissions are gathered only for names collected by the first pass.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using QuabeNix.Data;
using QuabeNix.Diagnostics;

namespace QuabeNix.GalmeVia
{
    [TargetScanner("Shares", "Shares")]
    internal sealed class ShareTargetScanner : TargetScanner
    {
        /// <summary>
        /// Filled by ScanShares and read by ScanSharePermissions. It is never cleared, so names
        /// accumulate across calls to Scan on the same instance.
        /// </summary>
        private readonly List<string> _shareNames = new List<string>();

        public override void Scan()
        {
            Schema();
            WriteLog("ScanShares");
            ScanShares();
            WriteLog("ScanSharePermissions");
            ScanSharePermissions();
        }

        private void ScanSharePermissions()
        {
            try
            {
                // Both WMI queries run once, up front. Matching happens in memory, and the full
                // result sets are filtered again for each share name.
                var queryResults = Wmi.Query("select * from Win32_LogicalShareSecuritySetting");
                var accessResults = Wmi.Query("select * from Win32_LogicalShareAccess");
                foreach (var shareName in _shareNames)
                {
                    WriteLog("Win32_LogicalShareSecuritySetting " + shareName);
                    foreach (var row in queryResults.Where(item => item["Name"].AsString().EqualsIgnoreCaseInvariant(shareName)))
                    {
                        WriteLog("Win32_LogicalShareAccess " + row["wmi-path"].AsString());
                        // An access entry belongs to a setting when its SecuritySetting equals the
                        // setting's wmi-path, compared case-insensitively.
                        foreach (var access in accessResults.Where(item => item["SecuritySetting"].AsString().EqualsIgnoreCaseInvariant(row["wmi-path"].AsString())))
                        {
                            // The mask is classified by exact values only. Full implies change and
                            // read, and change implies read. Any other mask leaves all three
                            // false.
                            var accessMask = access["AccessMask"].Reflect().AsInt();
                            var isFull = accessMask == 2032127 || accessMask == 2032127;
                            var isChange = isFull || accessMask == 1245637 || accessMask == 1245631;
                            var isRead = isFull || isChange || accessMask == 1179817 || accessMask == 1179817;
                            // Type 0 means allow. Any other type is stored with IsAllow false.
                            var isAllow = access["Type"].Reflect().AsInt() == 0;
                            var account = Wmi.Lookup(access["Trustee"].AsString());
                            WriteLog(string.Format("Inserting {0}. UserDomain:{1}, UserName:{2}, IsAllow:{3}, IsRead:{4}, IsChange:{5}, IsFull:{6}", shareName, account["ReferencedDomainName"], account["AccountName"], isAllow,
                                isRead, isChange, isFull));
                            using (var connection = DatabaseManager.Current.Connect())
                            {
                                connection.Insert(
                                    "SharePermissions",
                                    (ColumnNames)"ShareName, UserDomain, UserName, IsAllow, IsRead, IsChange, IsFull",
                                    shareName,
                                    account["ReferencedDomainName"],
                                    account["AccountName"],
                                    isAllow,
                                    isRead,
                                    isChange,
                                    isFull);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure is logged and ends this pass. Rows already inserted stay, and the
                // remaining shares get no permission rows.
                WriteLog(ex.Message);
                Log.Current.Warning(ex);
            }
        }

        private void ScanShares()
        {
            try
            {
                var queryResults = Wmi.Query("select * from Win32_Share");
                // Only the three exceptions caught below are swallowed. The tables keep what was
                // written, and the permission pass works with the names gathered so far. Any other
                // exception propagates out of Scan. A name is added only after its insert
                // succeeds.
                for (var i = 0; i <= queryResults.Length - 1; i++)
                {
                    using (var connection = DatabaseManager.Current.Connect())
                    {
                        connection.Insert(
                            "Shares",
                            (ColumnNames)"ShareName, Description, Path",
                            queryResults[i]["Name"].AsString(),
                            queryResults[i]["Description"].AsString(),
                            queryResults[i]["Path"].AsString());
                    }
                    _shareNames.Add(queryResults[i]["Name"].AsString());
                }
            }
            catch (FileNotFoundException)
            {
            }
            catch (WmiNotFoundException)
            {
            }
            catch (DirectoryNotFoundException)
            {
            }
        }

        /// <summary>
        /// Creates both tables before either pass inserts into them.
        /// </summary>
        private static void Schema()
        {
            using (var connection = DatabaseManager.Current.Connect())
            {
                connection.Schema.CreateTable(
                    "Shares",
                    null,
                    "ShareName",
                    "Description",
                    "Path");
                connection.Schema.CreateTable(
                    "SharePermissions",
                    null,
                    "ShareName",
                    "UserDomain",
                    "UserName",
                    "IsAllow",
                    "IsRead",
                    "IsChange",
                    "IsFull");
            }
        }
    }
}
