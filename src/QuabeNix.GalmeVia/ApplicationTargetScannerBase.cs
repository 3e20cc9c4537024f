/*
 * Reads installed-application entries from the Windows Uninstall registry keys and turns them into
 * Application records. ScanApplications visits the normal and Wow6432Node Uninstall keys under
 * HKEY_LOCAL_MACHINE, then the same two keys under each user SID in HKEY_USERS. ScanUninstall
 * opens each key, lists its subkeys and calls ReadApplication for each one. ReadApplication reads
 * the values, derives the version, dates and uninstall command, and returns null for entries it
 * filters out. The allowUpdates flag chooses between ordinary applications, which have no
 * ParentKeyName, and updates, which have one.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using QuabeNix.Diagnostics;

namespace QuabeNix.GalmeVia
{
    internal abstract class ApplicationTargetScannerBase : TargetScanner
    {
        #region Static

        /// <summary>
        /// Captures the first dotted number of two to four parts; e.g. "Tool 7.2.1 (x64)" gives
        /// "7.2.1".
        /// </summary>
        private static readonly Regex _displayNameVersion = new Regex(@"(\d+\.\d+(?:\.\d+)?(?:\.\d+)?)", RegexOptions.Compiled);

        #region Pattern

        /// <summary>
        /// Matches a value that is only a KB token: KB, six to eight digits, and an optional v with
        /// up to two digits, e.g. "KB123456v2".
        /// </summary>
        protected static readonly Regex _kbPattern1 = new Regex(@"^(KB\d\d\d\d\d\d\d?\d?v?\d?\d?)$", RegexOptions.Compiled);
        /// <summary>
        /// Matches the same token at the end of a longer text, optionally followed by ")", e.g.
        /// "Update for X (KB1234567)" captures "KB1234567".
        /// </summary>
        protected static readonly Regex _kbPattern2 = new Regex(@"^.*(KB\d\d\d\d\d\d\d?\d?v?\d?\d?)\)?$", RegexOptions.Compiled);

        #endregion

        #endregion

        #region Consts

        protected const string normalPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion";
        protected const string wow6432Path = @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion";

        #endregion
        #region Methods

        /// <summary>
        /// Multi-string registry values are joined as lines; any other value goes through the
        /// AsString extension.
        /// </summary>
        protected string AsString(object value)
        {
            switch (value)
            {
                case IEnumerable<string> array: return array.JoinLines();
                default: return value.AsString();
            }
        }

        /// <summary>
        /// An IOException is logged as a warning and yields no subkeys, so one unreadable key does
        /// not stop the scan. Other exceptions are tagged with the key handle's value, not its
        /// path, and rethrown.
        /// </summary>
        protected static IEnumerable<string> GetSubKeyNames(UIntPtr key)
        {
            try
            {
                return RegistrySettings.GetSubkeyNames(key);
            }
            catch (IOException ex)
            {
                ex.Data["Key Path"] = key.ToString();
                Log.Current.Warning(ex);
                return new string[0];
            }
            catch (Exception ex)
            {
                ex.Data["Key Path"] = key.ToString();
                throw;
            }
        }

        /// <summary>
        /// Skips .DEFAULT, the local system SID S-1-5-18 and FileCache; every other subkey of
        /// HKEY_USERS is treated as a user profile.
        /// </summary>
        protected static IEnumerable<string> GetUserProfileNames()
        {
            List<string> results = new List<string>();
            foreach (string subKeyName in GetSubKeyNames(Win32.HKEY_USERS))
            {
                if (subKeyName == @".DEFAULT") { continue; }
                if (subKeyName == @"S-1-5-18") { continue; }
                if (subKeyName == @"FileCache") { continue; }
                results.Add(subKeyName);
            }
            return results;
        }

        protected static string GetVersionFromDisplayName(string displayName)
        {
            Match m = _displayNameVersion.Match(displayName);
            // Returns an empty string, not null, when no number is found.
            if (!m.Success) { return ""; }
            return m.Groups[1].Value;
        }

        /// <summary>
        /// Reads one Uninstall subkey and always logs the values it read. It returns an Application
        /// only when DisplayName is non-empty, SystemComponent is 0, and the presence of
        /// ParentKeyName matches allowUpdates; otherwise it returns null.
        /// </summary>
        private Application ReadApplication(UIntPtr key, string subKeyName, UIntPtr root, string path, bool allowUpdates)
        {
            // This value does not indicate the install time, but the time the registry key was last modified.
            long modifiedTimeStamp = 0;

            // Any read failure counts as a missing value. Empty results become null so that the
            // fallback in the caller can apply.
            string FindUninstallString(string valueName)
            {
                try
                {
                    string value = AsString(RegistrySettings.GetValue(key, subKeyName, valueName, ""));
                    // http://stackoverflow.com/questions/4228998/msiexec-quiet-uninstall-for-software-that-has-the-msiexec-x-in-uninstallstring
                    // http://msdn.microsoft.com/en-us/library/aa372024(v=vs.85).aspx#uninstalling
                    value = Regex.Replace(value, @"MsiExec\.exe /I", @"MsiExec.exe /X", RegexOptions.IgnoreCase);
                    // The order matters: /I is first turned into /X, then every /X gets the quiet
                    // flags. For example "MsiExec.exe /I{...}" ends as "MsiExec.exe /qn /norestart
                    // /X{...}".
                    value = Regex.Replace(value, @"MsiExec\.exe /X", @"MsiExec.exe /qn /norestart /X", RegexOptions.IgnoreCase);
                    return FileSystem.AddQuotesToCommandLine(value).IfEmpty(null);
                }
                catch (Exception) { /* value does not exist */ }
                return null;
            }

            var log = new List<string>();
            object displayNameObject = RegistrySettings.GetValue(key, subKeyName, "DisplayName", string.Empty);
            string displayName = AsString(displayNameObject);

            log.Add("DisplayName: " + displayName);
            log.Add("Type: " + displayNameObject.GetType());

            // A missing SystemComponent reads as 0; any other value excludes the entry.
            int systemComponent = AsString(RegistrySettings.GetValue(key, subKeyName, "SystemComponent", 0)).AsInt();
            log.Add("SystemComponent: " + systemComponent);

            string parentKeyName = AsString(RegistrySettings.GetValue(key, subKeyName, "ParentKeyName", string.Empty));
            log.Add("ParentKeyName: " + parentKeyName);

            string parentDisplayName = AsString(RegistrySettings.GetValue(key, subKeyName, "ParentDisplayName", string.Empty));
            log.Add("ParentDisplayName: " + parentDisplayName);

            string helpLink = AsString(RegistrySettings.GetValue(key, subKeyName, "HelpLink", string.Empty));
            log.Add("HelpLink: " + helpLink);

            // ToDate accepts only an eight-digit yyyyMMdd run, and anything else yields null.
            DateTime? installDate = ToDate(AsString(RegistrySettings.GetValue(key, subKeyName, "InstallDate", "")));
            log.Add("InstallDate: " + installDate?.ToString(CultureInfo.InvariantCulture));

            DateTime? installDateTime = null;
            UIntPtr subKey = UIntPtr.Zero;
            try
            {
                subKey = RegistrySettings.OpenSubKey(key, subKeyName);
                StringBuilder subKeyClass = new StringBuilder(255);
                uint subKeyClassSize = 0;
                // Only the last-write time from RegQueryInfoKey is used. A non-zero return leaves
                // InstallDateTime null.
                if (Win32.RegQueryInfoKey(subKey, subKeyClass, ref subKeyClassSize, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, ref modifiedTimeStamp) == 0)
                {
                    DateTime installTime = DateTime.FromFileTime(modifiedTimeStamp);
                    // The key's write time is used only when there is no InstallDate or when it
                    // lies within two days of it; for example, a key written three days after
                    // InstallDate is ignored.
                    if (!installDate.HasValue || Math.Abs((installTime - installDate.Value).TotalDays) <= 2)
                    {
                        log.Add("Settings InstallDateTime : installDate={0},installDateTime={1}".FormatWith(installDate?.ToString("s") ?? "null", installTime.ToString(CultureInfo.InvariantCulture)));
                        installDateTime = installTime;
                    }
                    log.Add("InstallDateTime: " + installDateTime?.ToString(CultureInfo.InvariantCulture));
                }
                else
                {
                    WriteLog("Unable to determine Install Date of {0}".FormatWith(displayName));
                }
            }
            catch (Exception ex)
            {
                WriteLog("Unable to determine Install Date of {0}. {1}".FormatWith(displayName, ex.Message));
            }
            finally
            {
                // Properly close the handle to key as soon as possible
                // Instead of relying on the garbage collector
                if (subKey != UIntPtr.Zero)
                    RegistrySettings.CloseKey(subKey, string.Empty, path + "/" + subKeyName);
            }

            string version = AsString(RegistrySettings.GetValue(key, subKeyName, "DisplayVersion", string.Empty));
            // Without DisplayVersion, the version is taken from the display name, e.g. "Tool 7.2"
            // gives "7.2".
            if (version.IsEmpty())
            {
                version = GetVersionFromDisplayName(displayName);
            }
            log.Add("DisplayVersion: " + version);

            string publisher = AsString(RegistrySettings.GetValue(key, subKeyName, "Publisher", string.Empty));
            log.Add("Publisher: " + publisher);

            // prefer QuietUninstallString; fall back to UninstallString when it is empty
            string uninstall = FindUninstallString("QuietUninstallString").IfEmpty(FindUninstallString("UninstallString")).AsString();
            log.Add("UninstallString: " + uninstall);

            // Roots other than the two known hives give an empty hive name.
            string hive = root == Win32.HKEY_LOCAL_MACHINE ? "HKEY_LOCAL_MACHINE" : root == Win32.HKEY_USERS ? "HKEY_USERS" : string.Empty;
            log.Add("Hive: " + hive);

            log.Add("Path: " + path);

            WriteLog("\t" + log.JoinWith(", "));

            // With allowUpdates false, only entries without ParentKeyName pass; with true, only
            // entries that have one.
            if (displayName.IsNotEmpty() && parentKeyName.IsNotEmpty() == allowUpdates && systemComponent == 0)
            {
                WriteLog(@"Adding: {0} {4} {1} {2} - {3}".FormatWith(displayName, version, publisher, subKeyName, parentKeyName));

                // ParentKeyName prefers ParentDisplayName when present, and both are trimmed.
                return new Application
                {
                    SubKeyName = subKeyName,
                    Hive = hive,
                    Path = path,
                    DisplayName = displayName.Trim(),
                    Version = version,
                    Publisher = publisher,
                    InstallDate = installDate,
                    InstallDateTime = installDateTime,
                    Uninstall = uninstall,
                    HelpLink = helpLink,
                    ParentKeyName = parentDisplayName.IsNotEmpty() ? parentDisplayName.Trim() : parentKeyName.Trim()
                };
            }

            return null;
        }

        /// <summary>
        /// HKEY_LOCAL_MACHINE entries come first, then each profile's entries in enumeration order;
        /// the nulls from filtered entries are removed at the end.
        /// </summary>
        public IEnumerable<Application> ScanApplications(bool allowUpdates)
        {
            var results = new List<Application>();

            IEnumerable<string> profiles = GetUserProfileNames();
            string uninstallPath = normalPath + @"\Uninstall";
            string uninstall64Path = wow6432Path + @"\Uninstall";

            // HKEY_LOCAL_MACHINE
            results.AddRange(ScanUninstall(Win32.HKEY_LOCAL_MACHINE, uninstallPath, allowUpdates, "HKLM"));
            results.AddRange(ScanUninstall(Win32.HKEY_LOCAL_MACHINE, uninstall64Path, allowUpdates, "HKLM"));

            // HKEY_USERS
            foreach (string user in profiles)
            {
                results.AddRange(ScanUninstall(Win32.HKEY_USERS, user + @"\" + uninstallPath, allowUpdates, "HKU"));
                results.AddRange(ScanUninstall(Win32.HKEY_USERS, user + @"\" + uninstall64Path, allowUpdates, "HKU"));
            }

            return results.Where(item => item != null);
        }

        private IEnumerable<Application> ScanUninstall(UIntPtr root, string path, bool allowUpdates, string hive)
        {
            var results = new List<Application>();
            WriteLog("ScanUninstall {0} {1}", root, path);
            UIntPtr key;
            try
            {
                // A missing or deleted key yields an empty result; any other Win32 error
                // propagates.
                key = RegistrySettings.OpenSubKey(root, path);
            }
            catch (Win32Exception ex)
            {
                // ERROR_FILE_NOT_FOUND or ERROR_KEY_DELETED
                if (ex.NativeErrorCode == NativeMethods.ERROR_FILE_NOT_FOUND || ex.NativeErrorCode == 1018)
                { return results; }

                throw;
            }
            try
            {
                foreach (string subKeyName in GetSubKeyNames(key))
                {
                    WriteLog("SubKeyName: {0}", subKeyName);
                    results.Add(ReadApplication(key, subKeyName, root, path, allowUpdates));
                }
            }
            finally
            {
                // The key is closed even if reading a subkey throws.
                RegistrySettings.CloseKey(key, hive, path);
            }

            return results;
        }

        /// <summary>
        /// Parses the first eight-digit run as year, month and day; an impossible date such as
        /// "20201345" makes the constructor throw and yields null. Empty input yields null.
        /// </summary>
        protected static DateTime? ToDate(string value)
        {
            DateTime? result = null;

            var installDateRegEx = new Regex("(\\d\\d\\d\\d)(\\d\\d)(\\d\\d)");
            Match m = installDateRegEx.Match(value);

            if (m.Success)
            {
                int year = m.Groups[1].Value.AsInt(), month = m.Groups[2].Value.AsInt(), day = m.Groups[3].Value.AsInt();
                try { result = new DateTime(year, month, day); }
                catch (Exception) { result = null; }
            }

            return result;
        }

        #endregion

        #region Nested Types

        /// <summary>
        /// Plain record filled by ReadApplication. Path is the Uninstall key path, and SubKeyName
        /// is the entry below it.
        /// </summary>
        internal class Application
        {
            #region Properties

            public string DisplayName { get; set; }
            public string HelpLink { get; set; }
            public string Hive { get; set; }
            public DateTime? InstallDate { get; set; }
            public DateTime? InstallDateTime { get; set; }
            public string ParentKeyName { get; set; }
            public string Path { get; set; }
            public string Publisher { get; set; }
            public string SubKeyName { get; set; }
            public string Uninstall { get; set; }
            public string Version { get; set; }

            #endregion
        }

        #endregion
    }
}
