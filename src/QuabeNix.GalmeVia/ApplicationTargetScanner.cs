/*
 * Lists installed applications (not updates) from every hive and user profile through the base
 * class and writes each one to the Applications table, first correcting Google Chrome's version
 * from its executables on disk. Scan creates the table and stops if that fails. Each Application
 * then goes through WriteValue, which calls UpdateChromeVersion before the insert. For Chrome
 * entries the stored version is the highest of the registry version, the chrome.exe file version
 * and the new_chrome.exe file version.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using QuabeNix.Data;

namespace QuabeNix.GalmeVia
{
    [TargetScanner("Applications", "Applications")]
    internal sealed class ApplicationTargetScanner : ApplicationTargetScannerBase
    {
        /// <summary>
        /// Used both to find the executable and to build the name of its "new_" sibling.
        /// </summary>
        const string _chrome_executable = "chrome.exe";

        /// <returns>Did a checked executable exist?</returns>
        private bool GetExecutableVersions(string fullPath, ref Version executableVersion, ref Version newExecutableVersion)
        {
            bool executableExists = false;
            if (fullPath.IsNotEmpty())
            {
                if (File.Exists(fullPath))
                {
                    WriteLog("Found chrome.exe: " + fullPath);
                    executableVersion = System.Diagnostics.FileVersionInfo.GetVersionInfo(fullPath).ProductVersion.AsVersion();
                    WriteLog("Chrome version from file: " + executableVersion.AsString());
                    executableExists = true;
                }

                // required for chrome 91+ upgrade support
                fullPath = fullPath.Replace(_chrome_executable, "new_" + _chrome_executable);
                if (File.Exists(fullPath))
                {
                    WriteLog("Found new_chrome.exe: " + fullPath);
                    newExecutableVersion = System.Diagnostics.FileVersionInfo.GetVersionInfo(fullPath).ProductVersion.AsVersion();
                    WriteLog("Chrome version from file: " + newExecutableVersion.AsString());
                    executableExists = true;
                }
            }

            return executableExists;
        }

        public override void Scan()
        {
            try
            {
                if (!Schema())
                {
                    WriteLog("Scanner failed to create Applications table!");
                    return;
                }

                // run scan for applications, excluding updates, for all hives/users
                foreach (var application in ScanApplications(false))
                {
                    WriteValue(application);
                }
            }
            catch (Exception ex)
            {
                WriteLog(ex);
                // The exception is logged and then rethrown to the caller.
                throw;
            }
        }

        private bool Schema()
        {
            using (var db = DatabaseManager.Current.Connect())
            {
                // Scan treats a false result from CreateTable as failure and writes nothing.
                return db.Schema.CreateTable("Applications", null,
                    "Name",
                    "Publisher",
                    "Version",
                    "InstallDate",
                    "InstallDateTime",
                    "Uninstall",
                    "RegistryHive",
                    "RegistryPath"
                );
            }
        }

        /// Replaces the Google Chrome version with the newer version of the installed executable.
        private void UpdateChromeVersion(Application application)
        {
            // Both the display name and the publisher must match, case-insensitively; for example
            // "Google Chrome" published by "Google LLC".
            if (Regex.IsMatch(application.DisplayName, "Google.+Chrome", RegexOptions.IgnoreCase)
                 && Regex.IsMatch(application.Publisher, "Google", RegexOptions.IgnoreCase))
            {
                // The executable versions start at new Version(), which is 0.0, so a file that is
                // not found never wins the comparison below.
                Version oldVersion = application.Version.AsVersion(), executableVersion = new Version(), newExecutableVersion = new Version();
                try
                {
                    // Any hive other than HKEY_LOCAL_MACHINE is treated as HKEY_USERS.
                    UIntPtr root = application.Hive == "HKEY_LOCAL_MACHINE" ? Win32.HKEY_LOCAL_MACHINE : Win32.HKEY_USERS;
                    bool isChromeFound;

                    // Path is the Uninstall key the entry came from, so its parent is the
                    // CurrentVersion key; for example
                    // SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall gives
                    // SOFTWARE\Microsoft\Windows\CurrentVersion, under which App Paths\chrome.exe
                    // is read.
                    var path = Path.GetDirectoryName(application.Path).AsString();
                    WriteLog("Getting chrome from " + path);
                    var appPathsKey = RegistrySettings.OpenSubKey(root, path);
                    try
                    {
                        var executablePath = RegistrySettings.GetValue(appPathsKey, Path.Combine("App Paths", _chrome_executable), null, "") as string;
                        isChromeFound = GetExecutableVersions(executablePath, ref executableVersion, ref newExecutableVersion);
                    }
                    finally
                    {
                        RegistrySettings.CloseKey(appPathsKey, application.Hive, path);
                    }

                    // The ClientState fallback is tried only when neither chrome.exe nor
                    // new_chrome.exe was found through App Paths.
                    if (!isChromeFound)
                    {
                        const string path32cse = @"SOFTWARE\Wow6432Node\Google\Update\ClientState";
                        WriteLog("Getting chrome from " + path32cse + " - LastInstallerSuccessLaunchCmdLine");
                        // a user's keys are below the user's SID
                        // ReSharper disable once StringLiteralTypo
                        var clientStateKey = RegistrySettings.OpenSubKey(root, root == Win32.HKEY_USERS ? application.Path.SubstringBefore('\\') + "\\" + path32cse : path32cse);
                        try
                        {
                            // Quotes are removed before the value is checked as a file path.
                            string value = RegistrySettings.GetValue(clientStateKey, @"{8A69D345-D564-463C-AFF1-A69D9E530F96}", "LastInstallerSuccessLaunchCmdLine", "").AsString().Replace("\"", "");
                            GetExecutableVersions(value, ref executableVersion, ref newExecutableVersion);
                        }
                        finally
                        {
                            RegistrySettings.CloseKey(clientStateKey, application.Hive, path32cse);
                        }
                    }

                    // Keeps the highest of the three versions; e.g. registry 90.0, chrome.exe
                    // 91.0.1 and new_chrome.exe not found (0.0) give 91.0.1.
                    var newVersion = oldVersion.IsOlderThan(executableVersion) ? executableVersion : oldVersion;
                    newVersion = newVersion.IsOlderThan(newExecutableVersion) ? newExecutableVersion : newVersion;
                    application.Version = newVersion.AsString();
                }
                catch(System.ComponentModel.Win32Exception ex)
                {
                    // On a Win32 error the version is never assigned, so the registry value stays.
                    WriteLog(ex.GetFullStackTrace());
                }

            }
        }

        private void WriteValue(Application application)
        {
            UpdateChromeVersion(application);
            WriteValue(application.SubKeyName, application.Hive, application.Path, application.DisplayName, application.Version, application.Publisher,
                application.InstallDate, application.InstallDateTime, application.Uninstall);
        }

        /// <summary>
        /// RegistryPath stores the Uninstall key path and the entry's subkey name joined with a
        /// backslash.
        /// </summary>
        private void WriteValue(string subKeyName, string hive, string path, string displayName, string version, string publisher,
            DateTime? installDate, DateTime? installDateTime, string uninstall)
        {
            using (var db = DatabaseManager.Current.Connect())
            {
                db.Insert("Applications", "Name, Version, Publisher, InstallDate, InstallDateTime, Uninstall, RegistryHive, RegistryPath",
                    displayName, version, publisher, installDate, installDateTime, uninstall, hive, path + @"\" + subKeyName);
            }
        }
    }
}
