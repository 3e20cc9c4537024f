/*
 * Inventories physical disk drives and logical volumes through WMI and stores them in the
 * DiskDrives and LogicalDisks tables. Scan first calls Schema for both tables, then records one
 * row per Win32_DiskDrive result, then one row per logical-disk-to-drive link. The drive pass
 * takes the serial number from Win32_DiskDrive, falling back to Win32_PhysicalMedia, and the media
 * type from MSFT_PhysicalDisk. The logical pass follows the association classes from logical disk
 * to partition to drive, then gathers BitLocker details from Win32_EncryptableVolume methods and a
 * PowerShell Get-BitLockerVolume call. Most lookup failures are logged and leave default values,
 * so a row is still written.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Management;
using System.Management.Automation;
using System.Security.Principal;
using System.Text.RegularExpressions;
using QuabeNix.Data;

namespace QuabeNix.GalmeVia
{
    /// <summary>
    /// Holds no fields of its own; all working data lives in locals of the scan methods, so each
    /// Scan call starts again from fresh WMI queries.
    /// </summary>
    [TargetScanner("Disks", "Disks")]
    public sealed class DiskTargetScanner : TargetScanner
    {
        /// <summary>
        /// Maps the ConversionStatus value returned by GetConversionStatus to text, e.g. 2 gives
        /// "Encryption In Progress"; values outside 0 to 5 give "Unknown".
        /// </summary>
        private string DecodeConversionStatus(int conversion)
        {
            switch (conversion)
            {
                case 0:
                    return "Fully Decrypted";
                case 1:
                    return "Fully Encrypted";
                case 2:
                    return "Encryption In Progress";
                case 3:
                    return "Decryption In Progress";
                case 4:
                    return "Encryption Paused";
                case 5:
                    return "Decryption Paused";
                default:
                    return "Unknown";
            }
        }

        /// <summary>
        /// A null value or any value outside 0 to 7 falls through to the lowercase "unknown", which
        /// is then stored as the EncryptionMethod column; e.g. 7 gives "XTS-AES 256".
        /// </summary>
        private string DecodeEncryptionMethod(int? method)
        {
            if (method.HasValue)
            {
                switch (method.Value)
                {
                    case 0:
                        return "None";
                    case 1:
                        return "AES 128 with Diffuser";
                    case 2:
                        return "AES 256 with Diffuser";
                    case 3:
                        return "AES 128";
                    case 4:
                        return "AES 256";
                    case 5:
                        return "Hardware Encryption";
                    case 6:
                        return "XTS-AES 128";
                    case 7:
                        return "XTS-AES 256";
                }
            }

            return "unknown";
        }

        /// <summary>
        /// Only 1 and 2 are named; ScanLogicalDisks passes 0 when GetVersion returns nothing, which
        /// lands here as "Unknown".
        /// </summary>
        private string DecodeVersion(int versionEnum)
        {
            switch(versionEnum)
            {
                case 1:
                    return "Vista";
                case 2:
                    return "Win7";
                default:
                    return "Unknown";
            }
        }

        /// <summary>
        /// Binds to Win32_EncryptableVolume in the BitLocker WMI namespace on the local machine.
        /// Returns null only when building the path, scope or class throws; ScanLogicalDisks treats
        /// null as a signal to skip every encryption lookup.
        /// </summary>
        private ManagementClass GetEncryptableVolumes()
        {
            try
            {
                var wmiPath = new ManagementPath(@"\ROOT\CIMV2\Security\MicrosoftVolumeEncryption")
                {
                    ClassName = "Win32_EncryptableVolume"
                };
                var scope = new ManagementScope(wmiPath);
                wmiPath.Server = Environment.MachineName;

                return new ManagementClass(scope, wmiPath, new ObjectGetOptions());
            }
            catch (Exception ex)
            {
                this.WriteLog("Unable to retrieve EncryptableVolumeTable '{0}'".FormatWith(ex.Message));
            }

            return null;
        }

        /// <summary>
        /// Names for the KeyProtectorType values 1 to 10 returned by GetKeyProtectorType; 0 and any
        /// other value get the generic text.
        /// </summary>
        private string GetKeyProtectorTypeName(int keyProtectorType)
        {
            switch(keyProtectorType)
            {
                case 1: return "Trusted Platform Module (TPM)";
                case 2: return "External key";
                case 3: return "Numerical password";
                case 4: return "TPM And PIN";
                case 5: return "TPM And Startup Key";
                case 6: return "TPM And PIN And Startup Key";
                case 7: return "Public Key";
                case 8: return "Passphrase";
                case 9: return "TPM Certificate";
                case 10: return "CryptoAPI Next Generation (CNG) Protector";
            }
            return "Unknown or other protector type";
        }

        /// <summary>
        /// Schema must run before the scans because both insert without checking for the tables.
        /// The logical pass queries Win32_DiskDrive again on its own and does not read the
        /// DiskDrives table, so the two scans share no data.
        /// </summary>
        public override void Scan()
        {
            Schema();

            ScanDiskDrives();
            ScanLogicalDisks();
        }


        /// <summary>
        /// Writes one DiskDrives row per Win32_DiskDrive result, combining the row's own columns
        /// with a serial number and a physical disk type looked up separately for each drive.
        /// </summary>
        private void ScanDiskDrives()
        {
            foreach (DataRow row in Wmi.Query("select Name, SerialNumber, DeviceId, Description, InterfaceType, Manufacturer, MediaType, Model, Size, SerialNumber, FirmwareRevision, Status from Win32_DiskDrive"))
            {
                var serialNumber = string.Empty;

                // The account name is used only in log messages; if it cannot be read, the
                // messages show an empty name.
                var whoAmI = string.Empty;
                try
                {
                    whoAmI = WindowsIdentity.GetCurrent().Name;
                }
                catch
                {
                    // do nothing
                }
                try
                {

                    // The column check keeps a result without SerialNumber from throwing here; the
                    // serial then stays empty and the Win32_PhysicalMedia fallback below applies.
                    if (row.Table.Columns.Contains("SerialNumber"))
                    {
                        serialNumber = row["SerialNumber"].AsString().Trim();
                        WriteLog("Win32_DiskDrive serial number: '{0}' with user '{1}'"
                            .FormatWith(serialNumber, whoAmI));
                    }

                    if (row.Table.Columns.Contains("Name"))
                    {
                        var nameValue = Wmi.Escape(row["Name"].AsString().Trim());

                        // The fallback runs only when the drive has a name and no serial was
                        // found; the name is escaped before being placed inside the quoted Tag
                        // literal.
                        if (!string.IsNullOrEmpty(nameValue) && string.IsNullOrEmpty(serialNumber))
                        {
                            var q = "select SerialNumber from Win32_PhysicalMedia where Tag =  \"{0}\"".FormatWith(nameValue);

                            // The first result is indexed directly; if the lookup throws, the
                            // catch below logs it and the serial keeps its empty value.
                            serialNumber = Wmi.QueryOne(q)["SerialNumber"].AsString().Trim();

                            WriteLog("Win32_DiskDrive wasn't found, using Win32_PhysicalMedia serial number: '{0}' with user '{1}' for {2}"
                                .FormatWith(serialNumber, whoAmI, q));
                        }
                    }
                }
                catch (Exception ex)
                {
                    this.WriteLog(
                        "Unable to retrieve serial number with user '{0}': {1}".FormatWith(whoAmI, ex.Message));
                }
                // Stays -1 in the PhysicalDiskType column when the device number cannot be parsed
                // or the storage query fails.
                var physicalDiskType = -1;
                try
                {
                    // Takes the trailing digits of the device id, e.g. "\\.\PHYSICALDRIVE1" gives
                    // "1", which is compared to MSFT_PhysicalDisk's DeviceId; an id without
                    // trailing digits skips the query.
                    var match = Regex.Match(row["DeviceId"].AsString(), @"(\d+)$");
                    if (match.Success)
                    {
                        var deviceId = match.Groups[1].Value;
                        var query = @"SELECT MediaType FROM MSFT_PhysicalDisk WHERE DEVICEID = " + deviceId;
                        WriteLog("Running {0}".FormatWith(query));
                        // This query goes to the storage namespace rather than the default one,
                        // and -1 is passed to AsInt, matching the sentinel set above.
                        physicalDiskType = Wmi.QueryOne(@"root/Microsoft/Windows/Storage", query)["MediaType"].Reflect().AsInt(-1);
                        WriteLog("PhysicalDiskType: {0}".FormatWith(physicalDiskType));
                    }
                }
                catch (Exception ex)
                {
                    this.WriteLog(string.Format("Unable to retrieve media type: {0}", ex.Message));
                }

                // Opens a connection for each drive. The insert has no catch, so a failure here
                // leaves Scan, skipping the remaining drives and the whole logical disk pass.
                using (var db = DatabaseManager.Current.Connect())
                {
                    db.Insert(
                        "DiskDrives",
                        "DeviceId, Description, InterfaceType, Manufacturer, MediaType, Model, Size, SerialNumber, FirmwareRevision, SmartStatus, PhysicalDiskType",
                        row["DeviceId"].AsString(),
                        row["Description"].AsString(),
                        row["InterfaceType"].AsString(),
                        row["Manufacturer"].AsString(),
                        row["MediaType"].AsString(),
                        row["Model"].AsString(),
                        row["Size"].Reflect().AsLong(),
                        serialNumber,
                        row.GetValue("FirmwareRevision").AsString(),
                        row["Status"],
                        physicalDiskType);
                }
            }
        }

        /// <summary>
        /// Finds each logical disk's drive through two association tables. A
        /// Win32_LogicalDiskToPartition row links the disk (Dependent) to a partition (Antecedent),
        /// and a Win32_DiskDriveToDiskPartition row links that partition (Dependent) to a drive
        /// (Antecedent), whose path must be a key of diskDriveRows. A disk with no complete chain
        /// gets no row, and one with several linked partitions gets one row per partition.
        /// </summary>
        private void ScanLogicalDisks()
        {
            WriteLog("Starting logical disk scanner");

            // Built once for all logical disks; a null here turns off the encryption lookups for
            // every disk.
            var encryptableVolumeTable = GetEncryptableVolumes();
            var logicalToDiskRows = Wmi.Query("select * from Win32_LogicalDiskToPartition");
            // GroupBy then First keeps the first row for a repeated partition path, so
            // ToDictionary cannot throw on duplicate keys; lookups by path ignore case.
            var diskPartitionRows = Wmi.Query("select * from Win32_DiskDriveToDiskPartition")
                .GroupBy(x => x["dependent"].AsString(), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(row => row.Key, row => row.First(), StringComparer.OrdinalIgnoreCase);
            // Keyed by each drive's "wmi-path" value, which the partition row's Antecedent must
            // match, ignoring case.
            var diskDriveRows = Wmi.Query("select * from Win32_DiskDrive")
                .GroupBy(x => x["wmi-path"].AsString(), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(row => row.Key, row => row.First(), StringComparer.OrdinalIgnoreCase);

            var logicalRows = Wmi.Query("select * from Win32_LogicalDisk");

            for (var i = 0; i < logicalRows.Length; i++)
            {
                var row = logicalRows[i];
                {
                    // Scans all association rows for each logical disk and compares the raw values
                    // with Equals; for string values this is an exact, case-sensitive match,
                    // unlike the dictionary lookups.
                    var relatedRows = logicalToDiskRows.Where(item => item["dependent"].Equals(row["wmi-path"]))
                        .ToList();
                    foreach (var relatedRow in relatedRows)
                    {
                        // disk holds a partition path first and is then replaced by the drive
                        // path; the insert below reads diskDriveRows[disk], so it relies on this
                        // second value.
                        var disk = relatedRow["Antecedent"].AsString();
                        if (diskPartitionRows.ContainsKey(disk))
                        {
                            disk = diskPartitionRows[disk]["Antecedent"].AsString();
                            if (diskDriveRows.ContainsKey(disk))
                            {
                                var replacedSerialNumber = row["VolumeSerialNumber"].AsString();
                                // An eight-character serial is split in the middle, e.g.
                                // "1A2B3C4D" becomes "1A2B-3C4D"; serials of any other length,
                                // including empty, are stored as they are.
                                if (replacedSerialNumber.Length == 8)
                                    replacedSerialNumber = @"{0}-{1}".FormatWith(replacedSerialNumber.Substring(0, 4), replacedSerialNumber.Substring(4, 4));

                                var deviceId = row["DeviceId"].AsString();
                                WriteLog("Scanning {0}".FormatWith(deviceId));

                                // by default, it's not so lets say it's not protected
                                bool isProtectionEnabled = false;
                                bool isLocked = false;
                                // These empty strings, zeros and falses are what gets inserted
                                // when the encryptable volume class is null, a lookup throws, or
                                // no encryptable volume has this drive letter.
                                var encryptionMethodDesc = string.Empty;
                                var bitLockerVersionDesc = string.Empty;
                                int percentageEncrypted = 0;
                                var identificationField = string.Empty;
                                bool automaticUnlockEnabled = false;
                                var keyProtectorNames = string.Empty;
                                var conversionStatusDesc = string.Empty;

                                if (encryptableVolumeTable != null)
                                {
                                    try
                                    {

                                        // Filters on the logical disk's id, such as "C:", escaped
                                        // for the WMI string literal; the result feeds only the
                                        // protection status.
                                        var wmiMSVE = Wmi.Query(@"ROOT\CIMV2\Security\MicrosoftVolumeEncryption",
                                            "select ProtectionStatus from Win32_EncryptableVolume WHERE DriveLetter='{0}'".FormatWith(Wmi.Escape(deviceId)));

                                        using (PowerShell powershell = PowerShell.Create())
                                        {
                                            // Builds the pipeline Get-BitLockerVolume -MountPoint
                                            // C: piped to Select-Object -ExpandProperty
                                            // EncryptionPercentage, so each result is the bare
                                            // percentage.
                                            powershell.AddCommand("Get-BitLockerVolume")
                                                .AddParameter("MountPoint", deviceId)
                                                .AddCommand("Select-Object")
                                                .AddParameter("ExpandProperty", "EncryptionPercentage");
                                            
                                            var resultPowershell = powershell.Invoke();
                                            // Errors from the pipeline are only logged; whatever
                                            // results came back are still read below.
                                            if (powershell.HadErrors)
                                            {
                                                WriteLog($"PowerShell Get-BitLockerVolume error: {powershell.Streams.Error.JoinWith(", ")}");
                                            }
                                            // Protection counts as enabled only when exactly one
                                            // encryptable volume matched; zero or several matches
                                            // give false.
                                            isProtectionEnabled =
                                                wmiMSVE.Length == 1 &&
                                                wmiMSVE[0]["ProtectionStatus"].Reflect().AsBool();
                                            WriteLog($"ProtectionStatus: {isProtectionEnabled}");

                                            // Any result count other than one gives 0. If
                                            // Convert.ToInt32 throws, the catch below also skips
                                            // the per-volume method calls, because they follow in
                                            // the same try, while isProtectionEnabled keeps its
                                            // value.
                                            percentageEncrypted = resultPowershell.Count == 1
                                                ? Convert.ToInt32(resultPowershell[0].BaseObject)
                                                : 0;

                                            WriteLog($"PowerShell EncryptionPercentage results: {percentageEncrypted}");
                                        }

                                        // Walks every encryptable volume and matches on
                                        // DriveLetter with a case-sensitive string comparison; if
                                        // several match, the last one's values remain.
                                        using (var instances = encryptableVolumeTable.GetInstances())
                                        foreach (var queryObj in instances)
                                        {
                                            // check that the current volume is this logical disk
                                            if (deviceId.Equals(queryObj["DriveLetter"].AsString()))
                                            {
                                                WriteLog("Found encrypted drive {0}".FormatWith(deviceId));
                                                // The method calls below need a ManagementObject
                                                // instance, so other results are passed over and
                                                // leave the defaults.
                                                if (queryObj is ManagementObject moVE)
                                                {
                                                    WriteLog("\t{0}".FormatWith(@"GetLockStatus"));

                                                    // to determine the lock status, we need to call GetLockStatus function
                                                    isLocked = Wmi.CallMethod(moVE, "GetLockStatus")?["LockStatus"].Reflect().AsBool() ?? false;

                                                    WriteLog("\t{0}".FormatWith(@"GetEncryptionMethod"));
                                                    // to get the encryption method, we need to call GetEncryptionMethod
                                                    var encMethod = Wmi.CallMethod(moVE, "GetEncryptionMethod");
                                                    // A null method result or a null property both give
                                                    // null, which DecodeEncryptionMethod turns into
                                                    // "unknown".
                                                    int? encryptionMethodEnum =
                                                        encMethod?["EncryptionMethod"]?.Reflect().AsInt();

                                                    encryptionMethodDesc = DecodeEncryptionMethod(encryptionMethodEnum);
                                                    WriteLog(
                                                        "\t\t{0} - {1}".FormatWith(encryptionMethodEnum,
                                                            encryptionMethodDesc));

                                                    WriteLog("\t{0}".FormatWith(@"GetVersion"));
                                                    var version = Wmi.CallMethod(moVE, "GetVersion");
                                                    // A missing version becomes 0, which decodes to
                                                    // "Unknown".
                                                    int bitLockerVersionEnum =
                                                        version?["Version"]?.Reflect().AsInt() ?? 0;

                                                    bitLockerVersionDesc = DecodeVersion(bitLockerVersionEnum);

                                                    WriteLog("\t{0}".FormatWith(@"GetConversionStatus"));
                                                    var conversionStatus = Wmi.CallMethod(moVE, "GetConversionStatus");

                                                    // A missing status leaves an empty string, while an
                                                    // out-of-range value decodes to "Unknown", so the
                                                    // column tells these cases apart.
                                                    conversionStatusDesc = (conversionStatus?["ConversionStatus"] != null) ? DecodeConversionStatus(conversionStatus["ConversionStatus"].Reflect().AsInt()) : string.Empty;

                                                    WriteLog("\t{0}".FormatWith(@"GetIdentificationField"));

                                                    var idField = Wmi.CallMethod(moVE, "GetIdentificationField");

                                                    // Stays empty when the method returns nothing or the
                                                    // property is null.
                                                    identificationField = (idField?["IdentificationField"] != null)
                                                        ? idField["IdentificationField"].AsString()
                                                        : string.Empty;

                                                    WriteLog("\t{0}".FormatWith(@"IsAutoUnlockEnabled"));


                                                    WriteLog("\tIsAutoUnlockEnabled");
                                                    // A null method result gives false.
                                                    automaticUnlockEnabled =
                                                        Wmi.CallMethod(moVE, "IsAutoUnlockEnabled")?[
                                                            "IsAutoUnlockEnabled"].Reflect().AsBool() ?? false;

                                                    WriteLog("\t{0}".FormatWith(@"GetKeyProtectors"));
                                                    // The protector ids are kept only if the property is
                                                    // a string array; anything else becomes null and
                                                    // leaves the names empty.
                                                    var keyIDs = Wmi.CallMethod(moVE, "GetKeyProtectors")?[
                                                        "VolumeKeyProtectorID"] as string[];

                                                    if (keyIDs != null && keyIDs.Length > 0)
                                                    {
                                                        WriteLog("\tKey Protectors found");

                                                        // Calls GetKeyProtectorType once per protector id
                                                        // and drops null results, so the list can be shorter
                                                        // than keyIDs; e.g. types 1 and 3 join into "Trusted
                                                        // Platform Module (TPM), Numerical password", and
                                                        // repeated types are kept.
                                                        List<string> keyProtectorNamesList = keyIDs
                                                            .Select(id => Wmi.CallMethod(moVE, "GetKeyProtectorType",
                                                                new[]
                                                                {
                                                                    "VolumeKeyProtectorID", id
                                                                }))
                                                            .Where(ret => ret != null)
                                                            .Select(ret =>
                                                                GetKeyProtectorTypeName(
                                                                    ret["KeyProtectorType"].Reflect()
                                                                        .AsInt()))
                                                            .ToList();

                                                        keyProtectorNames =
                                                            string.Join(", ", keyProtectorNamesList);

                                                        WriteLog("\tKey protector : '{0}'",
                                                            keyProtectorNames);
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        // Covers the protection query, the PowerShell call and
                                        // every volume method; values set before the exception
                                        // stay and are inserted.
                                        WriteLog(@"Unable to determine encryption status. {0}".FormatWith(ex.Message));
                                    }
                                }

                                // Unlike the drive pass, insert failures are caught and logged, so
                                // one failing logical disk does not stop the rest.
                                using (var db = DatabaseManager.Current.Connect())
                                {
                                    WriteLog("Inserting: {0}".FormatWith(deviceId));
                                    try
                                    {
                                        // The DiskDeviceId column comes from the drive reached
                                        // through the association chain, and the IsLocal column
                                        // receives the DriveType value as text.
                                        db.Insert(
                                            "LogicalDisks",
                                            "LogicalDeviceId, DiskDeviceId, FileSystem, Size, FreeSpace, IsLocal, SerialNumber, ProtectionStatus, LockStatus, EncryptionMethod, BitLockerVersion, PercentageEncrypted, IdentificationField, AutomaticUnlock, KeyProtectors, ConversionStatus",
                                            deviceId,
                                            diskDriveRows[disk]["DeviceId"].AsString(),
                                            row["FileSystem"].AsString(),
                                            row["Size"].Reflect().AsLong(),
                                            row["FreeSpace"].Reflect().AsLong(),
                                            row["DriveType"].AsString(),
                                            replacedSerialNumber,
                                            isProtectionEnabled,
                                            isLocked,
                                            encryptionMethodDesc,
                                            bitLockerVersionDesc,
                                            percentageEncrypted,
                                            identificationField,
                                            automaticUnlockEnabled,
                                            keyProtectorNames,
                                            conversionStatusDesc
                                        );
                                    }
                                    catch (Exception ex)
                                    {
                                        WriteLog("Error inserting: {0}".FormatWith(ex));
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Creates both tables with the same column names the inserts use; the inserts name their
        /// columns, so the order here need not match theirs.
        /// </summary>
        private static void Schema()
        {
            using (var cn = DatabaseManager.Current.Connect())
            {
                cn.Schema.CreateTable("DiskDrives", null, new[]
                {
                    "DeviceId", "Model", "Description", "InterfaceType", "Manufacturer", "MediaType",
                    "Size", "SerialNumber", "FirmwareRevision", "SmartStatus", "PhysicalDiskType"
                });

                cn.Schema.CreateTable("LogicalDisks", null, new[]
                {
                    "LogicalDeviceId", "DiskDeviceId", "FileSystem", "Size", "FreeSpace", "IsLocal",
                    "SerialNumber", "ProtectionStatus", "LockStatus", "EncryptionMethod", "BitLockerVersion",
                    "PercentageEncrypted", "IdentificationField", "AutomaticUnlock", "KeyProtectors", "ConversionStatus"
                });
            }
        }
    }
}
