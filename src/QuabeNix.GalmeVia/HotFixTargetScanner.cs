/*
 * Fills a HotFixes table from two sources. First, each Win32_QuickFixEngineering WMI row is
 * upserted by hotfix id, with non-empty fields overwriting stored ones. Then applications from
 * ScanApplications and applied Windows Installer patches are merged into one dictionary keyed by
 * KB number. Patches are found by walking Installer UserData for the machine and for each user
 * profile, through BeginScan, ScanProducts, ScanAllProducts, ScanEachProduct, ScanPatches and
 * GetAllPatches. Each of these opens one subkey, returns an empty result when it is missing, and
 * closes it in finally. Finally, each merged entry is inserted as a new row.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using QuabeNix.Data;
using QuabeNix.Data.SQLite;
using System.Text.RegularExpressions;
using System.Web;

namespace QuabeNix.GalmeVia
{
    [TargetScanner("HotFixes", "Hot Fixes")]
    internal sealed class HotFixTargetScanner : ApplicationTargetScannerBase
    {
        private const int MSIPATCHSTATE_APPLIED = 1;

        public override void Scan()
        {
            using (SqliteConnection connection = DatabaseManager.Current.Connect()) {
                connection.Schema.CreateTable("HotFixes", null, new[]
                    {
                        "Name", "HelpLink", "Description", "InstalledBy", "InstalledOn", "Program", "Version", "Publisher"
                    });

                foreach (DataRow row in Wmi.Query("select * from win32_quickfixengineering")) {
                    var hotfixId = row["HotFixId"].AsString();

                    // When the id is "File 1", ServicePackInEffect is used as the name instead.
                    if (hotfixId.EqualsIgnoreCaseOrdinal("File 1")) {
                        hotfixId = row["ServicePackInEffect"].AsString();
                    }

                    hotfixId = hotfixId.Trim();

                    WriteLog("name: {0} installedOn: {1}", hotfixId, row["InstalledOn"]);
                    var helpLink = GetFixedUrl(row["Caption"].AsString());
                    var description = row["Description"].AsString();
                    var installedBy = row["InstalledBy"].AsString();
                    var installedOn = GetInstalledOn(row["InstalledOn"].AsString());

                    // A single row per Name is kept for the WMI pass: it is inserted once, then
                    // each non-empty field is updated. A repeated id therefore merges, with later
                    // non-empty values winning.
                    if (!connection.QueryBoolean("select 1 from HotFixes where Name = @0", hotfixId)) {
                        connection.Insert("HotFixes", "Name", hotfixId);
                    }

                    if (helpLink.IsNotEmpty()) {
                        connection.Execute("update HotFixes set HelpLink = @1 where Name = @0", hotfixId, helpLink);
                    }

                    if (description.IsNotEmpty()) {
                        connection.Execute("update HotFixes set Description = @1 where Name = @0", hotfixId, description);
                    }

                    if (installedBy.IsNotEmpty()) {
                        connection.Execute("update HotFixes set InstalledBy = @1 where Name = @0", hotfixId, installedBy);
                    }

                    if (installedOn.HasValue) {
                        connection.Execute("update HotFixes set InstalledOn = @1 where Name = @0", hotfixId, installedOn);
                    }
                }
            }

            var uninstalls = ScanApplications(true);

            var apps = new Dictionary<string, Application>();
            WriteLog("Add applications from ApplicationScanner");

            foreach (Application app in uninstalls) {
                // Prefer to use to the Subkey as it contains KB numbers for Windows Updates
                Match m = _kbPattern1.Match(app.SubKeyName);

                // Order of attempts: subkey name with each pattern, then display name with each
                // pattern; the first success gives the key.
                if (!m.Success) {
                    m = _kbPattern2.Match(app.SubKeyName);
                }

                if (!m.Success) {
                    m = _kbPattern1.Match(app.DisplayName);
                }

                if (!m.Success) {
                    m = _kbPattern2.Match(app.DisplayName);
                }

                string kbKey;

                if (!m.Success) {
                    WriteLog("Application: Unable to find KB#: {0}, using DisplayName {1}", app.SubKeyName, app.DisplayName);
                    kbKey = app.DisplayName;
                } else {
                    // Group 1 of the matching pattern is taken as the KB key; without a match the
                    // whole DisplayName is the key.
                    kbKey = m.Groups[1].AsString().Trim();
                }

                // The first application seen for a key wins; later ones are only logged.
                if (!apps.ContainsKey(kbKey)) {
                    WriteLog("Adding key {0}", kbKey);
                    apps.Add(kbKey, app);
                } else {
                    WriteLog("Skipping duplicate {0} - {1}", kbKey, app.DisplayName);
                }
            }

            var patches = ScanPatches();
            WriteLog("Add applications from Patches");

            foreach (Application app in patches) {
                Match m = null;

                if (app.DisplayName.IsNotEmpty()) {
                    m = _kbPattern1.Match(app.DisplayName);

                    if (!m.Success) {
                        m = _kbPattern2.Match(app.DisplayName);
                    }
                }

                if (m == null || !m.Success) {
                    WriteLog("Patches: Unable to find KB# for {0}, using DisplayName: {0}", app.DisplayName);
                }

                // Without a KB match the key combines name, parent program and version, e.g.
                // "Update" + "Office" + "16.0" gives "Update_Office_16.0".
                var uniqueKey = m != null && m.Success ? m.Groups[1].AsString() : app.DisplayName + "_" + app.ParentKeyName + "_" + app.Version;

                if (!apps.ContainsKey(uniqueKey)) {
                    apps.Add(uniqueKey, app);
                } else {
                    // For a key already present, the stored entry keeps its values and only takes
                    // missing install dates and help link from the patch.
                    if (!apps[uniqueKey].InstallDate.HasValue)
                        apps[uniqueKey].InstallDate = app.InstallDate;

                    if (!apps[uniqueKey].InstallDateTime.HasValue)
                        apps[uniqueKey].InstallDateTime = app.InstallDateTime;

                    if (apps[uniqueKey].HelpLink.IsEmpty())
                        apps[uniqueKey].HelpLink = app.HelpLink;

                    // The stored display name is replaced by the patch's name when the stored name
                    // matches the first KB pattern.
                    if (_kbPattern1.Match(apps[uniqueKey].DisplayName).Success)
                        apps[uniqueKey].DisplayName = app.DisplayName.Trim();
                } // skip duplicates using KB#
            }

            // WriteValue inserts without checking Name, so an entry already written by the WMI
            // pass can appear in a second row.
            foreach (Application app in apps.Values) {
                WriteValue(app);
            }
        }

        private IEnumerable<Application> BeginScan(UIntPtr root, string path, Boolean is64bit)
        {
            WriteLog("BeginScan {0} {1}", root, path);
            var applications = new List<Application>();

            UIntPtr key;

            // A missing key gives an empty list; any other registry error propagates to the
            // caller.
            try {
                key = RegistrySettings.OpenSubKey(root, path);
            } catch (Win32Exception e) {
                if (e.NativeErrorCode == NativeMethods.ERROR_FILE_NOT_FOUND) {
                    return applications;
                }

                throw;
            }

            try {
                foreach (var subKeyName in GetSubKeyNames(key)) {
                    applications.AddRange(ScanProducts(key, subKeyName));
                }
            } finally {
                // The hive name is only passed to CloseKey together with the path.
                var hive = root == Win32.HKEY_LOCAL_MACHINE ?
                    "HKEY_LOCAL_MACHINE" :
                    root == Win32.HKEY_USERS ?
                        "HKEY_USERS" :
                        "Other";

                RegistrySettings.CloseKey(key, hive, path);
            }

            return applications;
        }

        private DateTime? GetInstalledOn(String installedOn)
        {
            // The pattern is unanchored and reads month, day and year in that order. An impossible
            // combination such as month 13 makes the DateTime constructor throw and yields null.
            var m = Regex.Match(installedOn, @"(\d+)/(\d+)/(\d+)");

            if (m.Success) {
                var month = m.Groups[1].Value.AsInt();
                var day = m.Groups[2].Value.AsInt();
                var year = m.Groups[3].Value.AsInt();
                DateTime? dt;

                try {
                    dt = new DateTime(year, month, day);
                } catch (Exception) {
                    // This happens when the InstalledOn is clearly wrong
                    dt = null;
                }

                return dt;
            }

            // The value may also come over as a hex number
            long fileTime;

            // The fallback treats the text as a hexadecimal FILETIME (100-ns ticks since 1601
            // UTC); DateTime.FromFileTime returns it as local time.
            if (Int64.TryParse(installedOn, System.Globalization.NumberStyles.HexNumber, null, out fileTime)) {
                return DateTime.FromFileTime(fileTime);
            }

            return null;
        }

        private List<Application> GetAllPatches(UIntPtr patchKey, List<string> subPatches, String program, String version, String publisher)
        {
            var list = new List<Application>();

            foreach (var subPatch in subPatches) {
                // Only patches whose State is MSIPATCHSTATE_APPLIED (1) are kept; a missing value
                // defaults to 0 and is skipped.
                var state = RegistrySettings.GetValue(patchKey, subPatch, "State", 0).Reflect().AsInt();

                if (state != MSIPATCHSTATE_APPLIED) continue;

                var installDate = ToDate(AsString(RegistrySettings.GetValue(patchKey, subPatch, "Installed", string.Empty)));
                var moreInfoUrl = AsString(RegistrySettings.GetValue(patchKey, subPatch, "MoreInfoUrl", string.Empty));
                // Line breaks in the name become spaces, and a patch without a name takes its
                // product's name.
                var displayName = AsString(RegistrySettings.GetValue(patchKey, subPatch, "DisplayName", string.Empty))
                                                           .Replace(Environment.NewLine, " ")
                                                           .Replace("\n", " ")
                                                           .Replace("\r", " ").IfEmpty(program).AsString();

                WriteLog("GetAllPatches : {0} - {1} - {2}", displayName, moreInfoUrl, installDate);

                list.Add(new Application() {
                    DisplayName = displayName.Trim(),
                    HelpLink = moreInfoUrl,
                    InstallDate = installDate,
                    ParentKeyName = program.Trim(),
                    Version = version,
                    Publisher = publisher
                });
            }

            return list;
        }

        /// <summary>
        /// Scans every product subkey under the Products key; each product adds its applied
        /// patches.
        /// </summary>
        private IEnumerable<Application> ScanAllProducts(UIntPtr subKey, string products)
        {
            var allPatches = new List<Application>();
            WriteLog("ScanAllProducts {0}", products);

            UIntPtr key;

            try {
                key = RegistrySettings.OpenSubKey(subKey, products);
            } catch (Win32Exception e) {
                if (e.NativeErrorCode == NativeMethods.ERROR_FILE_NOT_FOUND) {
                    return allPatches;
                }

                throw;
            }

            try {
                foreach (var product in GetSubKeyNames(key)) {
                    allPatches.AddRange(ScanEachProduct(key, product));
                }
            } finally {
                RegistrySettings.CloseKey(key, string.Empty, products);
            }

            return allPatches;
        }

        private IEnumerable<Application> ScanPatches()
        {
            var everything = new List<Application>();
            everything.AddRange(BeginScan(Win32.HKEY_LOCAL_MACHINE, "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Installer\\UserData", true));
            everything.AddRange(BeginScan(Win32.HKEY_LOCAL_MACHINE, "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Installer\\UserData", false));
            everything.AddRange(BeginScan(Win32.HKEY_LOCAL_MACHINE, "SOFTWARE\\Wow6432Node\\Microsoft\\Windows\\CurrentVersion\\Installer\\UserData", true));
            everything.AddRange(BeginScan(Win32.HKEY_LOCAL_MACHINE, "SOFTWARE\\Wow6432Node\\Microsoft\\Windows\\CurrentVersion\\Installer\\UserData", false));

            WriteLog("SEARCHING THROUGH PROFILES");

            foreach (string profile in GetUserProfileNames()) {
                everything.AddRange(BeginScan(Win32.HKEY_USERS, profile + "\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Installer\\UserData", true));
                everything.AddRange(BeginScan(Win32.HKEY_USERS, profile + "\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Installer\\UserData", false));
                everything.AddRange(BeginScan(Win32.HKEY_USERS, profile + "\\SOFTWARE\\Wow6432Node\\Microsoft\\Windows\\CurrentVersion\\Installer\\UserData", true));
                everything.AddRange(BeginScan(Win32.HKEY_USERS, profile + "\\SOFTWARE\\Wow6432Node\\Microsoft\\Windows\\CurrentVersion\\Installer\\UserData", false));
            }

            WriteLog("DONE SEARCHING THROUGH PROFILES");

            return everything.Where(item => item != null);
        }

        private IEnumerable<Application> ScanEachProduct(UIntPtr productSubKey, String product)
        {
            WriteLog("Scan each product {0}", product);

            UIntPtr key;

            try {
                key = RegistrySettings.OpenSubKey(productSubKey, product);
            } catch (Win32Exception e) {
                if (e.NativeErrorCode == NativeMethods.ERROR_FILE_NOT_FOUND) {
                    return new List<Application>();
                }

                throw;
            }

            try {
                // Both subkey names are matched case-sensitively here, unlike the case-insensitive
                // "Products" lookup in ScanProducts.
                var subKeys = GetSubKeyNames(key).ToList();
                var patches = subKeys.FirstOrDefault(item => item.Equals("Patches"));
                var installProperties = subKeys.FirstOrDefault(item => item.Equals("InstallProperties"));

                if (patches != null && installProperties != null) {
                    // GetAllPatches returns a filled List, so all reads finish before the finally
                    // block closes this key.
                    return ScanPatches(key, patches, installProperties);
                }

                return new List<Application>();
            } finally {
                RegistrySettings.CloseKey(key, string.Empty, product);
            }
        }

        private IEnumerable<Application> ScanPatches(UIntPtr productSubKey, String patches, String installProperties)
        {
            WriteLog("ScanPatches {0}", patches);

            UIntPtr patchKey;

            try {
                patchKey = RegistrySettings.OpenSubKey(productSubKey, patches);
            } catch (Win32Exception exception) {
                WriteLog("Eror reading key {0}", patches);

                if (exception.NativeErrorCode == NativeMethods.ERROR_FILE_NOT_FOUND) {
                    return new List<Application>();
                }

                throw;
            }

            try {
                var subPatches = GetSubKeyNames(patchKey).ToList();

                if (!subPatches.Any()) {
                    return new List<Application>();
                }

                // Products marked SystemComponent = 1 contribute no patches.
                if (RegistrySettings.GetValue(productSubKey, installProperties, "SystemComponent", 0).AsString().AsInt() == 1) {
                    return new List<Application>();
                }

                // Product name, version and publisher are read once and copied onto every patch of
                // the product.
                var program = AsString(RegistrySettings.GetValue(productSubKey, installProperties, "DisplayName", string.Empty));
                var version = AsString(RegistrySettings.GetValue(productSubKey, installProperties, "DisplayVersion", string.Empty));
                var publisher = AsString(RegistrySettings.GetValue(productSubKey, installProperties, "Publisher", string.Empty));

                return GetAllPatches(patchKey, subPatches, program, version, publisher);
            } finally {
                RegistrySettings.CloseKey(patchKey, string.Empty, patches);
            }
        }

        private IEnumerable<Application> ScanProducts(UIntPtr key, String subKeyName)
        {
            WriteLog("ScanProducts: {0}", subKeyName);

            UIntPtr productsKey;

            try {
                productsKey = RegistrySettings.OpenSubKey(key, subKeyName);
            } catch (Win32Exception e) {
                if (e.NativeErrorCode == NativeMethods.ERROR_FILE_NOT_FOUND) {
                    return new List<Application>();
                }

                throw;
            }

            try {
                // Each subkey of UserData is searched for a "Products" child, matched
                // case-insensitively.
                var products = GetSubKeyNames(productsKey).FirstOrDefault(item => item.Equals("Products", StringComparison.OrdinalIgnoreCase));

                if (products.IsNotEmpty()) {
                    return ScanAllProducts(productsKey, products);
                }

                return new List<Application>();
            } finally {
                RegistrySettings.CloseKey(productsKey, string.Empty, subKeyName);
            }
        }

        private void WriteValue(Application app)
        {
            using (SqliteConnection connection = DatabaseManager.Current.Connect()) {
                // InstallDateTime is preferred over InstallDate; a new connection is opened for
                // each row.
                connection.Insert("HotFixes", "Name, Version, Publisher, Program, HelpLink, InstalledOn",
                                  app.DisplayName, app.Version, app.Publisher, app.ParentKeyName, app.HelpLink,
                                  app.InstallDateTime ?? app.InstallDate);
            }
        }

        /// <summary>
        /// Rewrites a Caption URL whose host is exactly support.microsoft.com and whose query has a
        /// non-blank kbid into the help path followed by that id. Any other URL is returned
        /// unchanged, as are text that fails to parse as an absolute URI and null.
        /// </summary>
        private String GetFixedUrl(String url)
        {
            try {
                var uri = new Uri(url);
                var value = HttpUtility.ParseQueryString(uri.Query).Get("kbid");
                if (string.IsNullOrWhiteSpace(value) || !uri.Host.Equals("support.microsoft.com")) {
                    return url;
                }

                return "https://support.microsoft.com/help/" + value;
            } catch {
                return url;
            }
        }
    }
}
