/*
 * Reads the computer's Active Directory object and stores its properties, its logon server and its
 * group memberships in the local SQLite database. Scan first makes sure the tables exist through
 * Schema, then loads the computer object and records a success flag in ActiveDirectoryWMIStatus.
 * It then writes each property as a Name/Value row, adds a LogonServer row taken from nltest
 * output, and finally walks the memberOf groups through UpdateADComputerGroups. The license mode
 * is read once from the Settings table and cached in a static field that Schema and
 * UpdateADComputerGroups share; when it is None, ADComputerGroups is neither created nor filled. A
 * failure while loading the computer object is stored in ActiveDirectoryScanError and ends the
 * scan.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;
using QuabeNix.ActiveDirectory;
using QuabeNix.Data;
using QuabeNix.Data.SQLite;
using QuabeNix.Diagnostics;
using QuabeNix.License;

namespace QuabeNix.GalmeVia
{
    [TargetScanner("ActiveDirectory", "Active Directory")]
    internal sealed class ActiveDirectoryTargetScanner : TargetScanner
    {
        #region Static

        /// <summary>
        /// Extra attribute requested along with the defaults when loading the computer and each
        /// group, because UpdateADComputerGroups reads memberOf to find the groups.
        /// </summary>
        private static readonly List<string> AdditionalProperties = new List<string> { "memberOf" };

        #region Fields

        /// <summary>
        /// Holds the cached license mode, null until LicenseMode is first read. Being static, it
        /// keeps that value for the rest of the process, so a later change to the setting is not
        /// picked up.
        /// </summary>
        private static AALicenseMode? _licenseMode = null;

        #endregion

        #region Properties

        private static AALicenseMode LicenseMode
        {
            get
            {
                if (_licenseMode.HasValue) { return _licenseMode.Value; }

                using (SqliteConnection connection = DatabaseManager.Current.Connect())
                {
                    // The setting name is "ProductLicense." followed by the mode property's name,
                    // and the stored text is converted with AsEnum.
                    _licenseMode = connection.QueryString($"select Value from Settings where Name=@0", $"ProductLicense.{AAProductLicense.ModeProperty.Name}").AsEnum<AALicenseMode>();
                }

                return _licenseMode.Value;
            }
        }

        #endregion

        #endregion

        public override void Scan()
        {
            // Tables must exist before any of the inserts below.
            Schema();
            using (SqliteConnection db = DatabaseManager.Current.Connect())
            {
                ADObject computerObject;
                try
                {
                    WriteLog("Start ActiveDirectoryTargetScannerTools.GetDirectoryEntry");
                    computerObject = ActiveDirectoryTargetScannerTools.GetDirectoryEntry(AdditionalProperties);
                    WriteLog("Finish ActiveDirectoryTargetScannerTools.GetDirectoryEntry");
                    // A null object is recorded as Success=false, not as an error row, and no
                    // further rows are written.
                    if (computerObject == null)
                    {
                        db.Insert("ActiveDirectoryWMIStatus", "Success", false);
                        WriteLog("ActiveDirectoryWMIStatus Failed - returning");
                        return;
                    }
                }
                catch (Exception error)
                {
                    db.Insert("ActiveDirectoryScanError", "Error", Error.Create(error).EncodeAsString());
                    WriteLog(error);
                    return;
                }
                Dictionary<string, object> propertyValues = computerObject.GetPropertyValues();
                // An empty property set is also stored as a failure, but the scan still goes on,
                // so LogonServer and the groups are still processed.
                if (propertyValues.Count > 0)
                {
                    db.Insert("ActiveDirectoryWMIStatus", "Success", true);
                }
                else
                {
                    db.Insert("ActiveDirectoryWMIStatus", "Success", false);
                    WriteLog("ActiveDirectoryWMIStatus Failed");
                }
                foreach (KeyValuePair<string, object> pair in propertyValues)
                {
                    WriteLog(string.Format("{0} {1}", pair.Key, pair.Value));
                    db.Insert("ActiveDirectory", "Name, Value", pair.Key, pair.Value);
                }
                string execPath = Environment.ExpandEnvironmentVariables(@"%systemroot%\System32\nltest.exe");
                // nltest runs only on OS versions above 5.3 and when the executable exists;
                // otherwise LogonServer is stored as an empty string, so the row is present either
                // way.
                if (Environment.OSVersion.Version > new Version(5, 3) && System.IO.File.Exists(execPath))
                {
                    var nltest = new Executable(execPath, "/dsgetdc:" + ADPath.GetDomainName(computerObject.DistinguishedName));
                    nltest.Run();
                    if (nltest.ExitCode != 0) { WriteLog("Error retrieving ADLogonServer:\r\n" + nltest.ErrorData); }
                    // Keeps the text after "DC: \\" on the first output line. The row is inserted
                    // even when nltest returned a non-zero exit code.
                    db.Insert("ActiveDirectory", "Name, Value", "LogonServer", nltest.OutputData.SplitLines().FirstOrDefault().SubstringAfter(@"DC: \\"));
                }
                else
                {
                    db.Insert("ActiveDirectory", "Name, Value", "LogonServer", string.Empty);
                }
                UpdateADComputerGroups(computerObject);
            }
        }

        private static void Schema()
        {
            using (SqliteConnection db = DatabaseManager.Current.Connect())
            {
                db.Schema.CreateTable("ActiveDirectory", null, "Name", "Value");
                db.Schema.CreateTable("ActiveDirectoryScanError", null, "Error");
                db.Schema.CreateTable("ActiveDirectoryWMIStatus", null, "Success");

                // short-circuit; others can't run minimal license mode (see #report-the-active-directory-group-membership)
                if (LicenseMode == AALicenseMode.None) { return; }

                db.Schema.CreateTable("ADComputerGroups", null, "Guid", "Name", "Value");
            }
        }

        /// <summary>
        /// Adds every group the object belongs to, then recurses into each new group's own
        /// memberOf, so nested groups are included. Per-group failures are logged and the loop
        /// moves on. COMExceptions are only logged at debug level, while other exceptions are
        /// logged and rethrown.
        /// </summary>
        private void UpdateADComputerGroups([NotNull] ADObject adObject)
        {
            try
            {
                Domain domain = adObject.Domain;
                // short-circuit, can't run in minimal license mode (see #report-the-active-directory-group-membership)
                if (LicenseMode == AALicenseMode.None || domain == null) { return; }

                using (var db = DatabaseManager.Current.Connect())
                {
                    foreach (var line in adObject.AdditionalProperties.GetValue("memberOf").AsString().SplitLines().Where(item => item.IsNotEmpty()))
                    {
                        try
                        {
                            // get groupObj so we can check the Guid property and skip processing if exists
                            ADObject groupObj = domain.GetGroup(line, AdditionalProperties);
                            
                            // A group whose Guid is already stored is skipped. This also ends the
                            // recursion when groups contain each other in a loop.
                            if (!db.QueryBoolean("select 1 from ADComputerGroups where Guid=@0", groupObj.Guid))
                            {
                                var hash = groupObj.GetPropertyValues();
                                hash.ForEach(kvp => db.Insert("ADComputerGroups", "Guid,Name,Value", groupObj.Guid, kvp.Key, kvp.Value.AsString()));
                                // The recursive call opens its own connection while this one is
                                // still open.
                                UpdateADComputerGroups(groupObj);
                                WriteLog(string.Format("Added {0} groups in {1}", hash.Count, adObject.Name));
                            }
                        }
                        catch (Exception e) { WriteLog(e); }
                    }
                }
            }
            catch (System.Runtime.InteropServices.COMException ce)
            {
                Log.Current.Debug(ce);
            }
            catch (Exception ex)
            {
                Log.Current.Debug(ex);
                throw;
            }
        }
    }
}
