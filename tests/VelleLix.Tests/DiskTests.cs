/*
 * Describes two physical disks, three volumes and their BitLocker state as WMI data, then checks
 * the Disks scan's DiskDrives and LogicalDisks rows. The helpers write WMI object paths and the
 * association instances that chain each logical disk to a partition and each partition to a drive.
 * Protected holds the method results for C:, so one test can swap them for a locked, partly
 * encrypted state.
 */
using System.Linq;
using Xunit;

namespace VelleLix.Tests
{
    public class DiskTests
    {
        const string Cim = @"\\\\%COMPUTERNAME%\\root\\cimv2:";
        const string Protected = @"'GetLockStatus': { 'LockStatus': 0 }, 'GetEncryptionMethod': { 'EncryptionMethod': 6 }, 'GetVersion': { 'Version': 2 },
            'GetConversionStatus': { 'ConversionStatus': 1, 'EncryptionPercentage': 100 }";

        /// <summary>
        /// Uses two levels of escaping, the string's and the object path's, so Disk(0) names the
        /// drive \\.\PHYSICALDRIVE0.
        /// </summary>
        static string Disk(int disk) => Cim + @"Win32_DiskDrive.DeviceID=\'\\\\\\\\.\\\\PHYSICALDRIVE" + disk + @"\'";

        static string Partition(int disk, int partition) => Cim + @"Win32_DiskPartition.DeviceID=\'Disk #" + disk + ", Partition #" + partition + @"\'";

        static string Link(string antecedent, string dependent) => "{ 'Antecedent': '" + antecedent + "', 'Dependent': '" + dependent + "' }";

        /// <summary>
        /// Volume(1, 1, "E:") ties E: to Disk #1, Partition #1. Win32_DiskDriveToDiskPartition then
        /// ties that partition to PHYSICALDRIVE1, the drive expected in E:'s row.
        /// </summary>
        static string Volume(int disk, int partition, string letter) => Link(Partition(disk, partition), Cim + @"Win32_LogicalDisk.DeviceID=\'" + letter + @"\'");

        /// <summary>
        /// C: answers its methods through its own '__methods', with GetKeyProtectorType answered
        /// per protector ID, while D: falls back to the class 'methods'. E: has no encryptable
        /// volume and gets empty BitLocker columns.
        /// </summary>
        static readonly string Disks = @"{ 'root\\cimv2': {
            'Win32_DiskDrive': { 'keys': ['DeviceID'], 'types': { 'Size': 'uint64' }, 'instances': [
                { 'DeviceID': '\\\\.\\PHYSICALDRIVE0', 'Name': '\\\\.\\PHYSICALDRIVE0', 'Description': 'Disk drive', 'InterfaceType': 'SCSI', 'MediaType': 'Fixed hard disk media',
                  'Model': 'Samsung SSD 970', 'Size': 500105249280, 'SerialNumber': ' S4EW1234 ', 'FirmwareRevision': '2B2QEXE7', 'Status': 'OK' },
                { 'DeviceID': '\\\\.\\PHYSICALDRIVE1', 'Name': '\\\\.\\PHYSICALDRIVE1', 'Model': 'WDC WD10EZEX', 'Size': 1000202273280, 'SerialNumber': '', 'Status': 'OK' } ] },
            'Win32_PhysicalMedia': { 'instances': [ { 'Tag': '\\\\.\\PHYSICALDRIVE1', 'SerialNumber': '   WD-WCC6Y1234' } ] },
            'Win32_LogicalDisk': { 'keys': ['DeviceID'], 'instances': [
                { 'DeviceID': 'C:', 'FileSystem': 'NTFS', 'Size': 400000, 'FreeSpace': 200000, 'DriveType': 3, 'VolumeSerialNumber': 'A1B2C3D4' },
                { 'DeviceID': 'D:', 'FileSystem': 'NTFS', 'Size': 100000, 'FreeSpace': 90000, 'DriveType': 3, 'VolumeSerialNumber': '0E5C77F2' },
                { 'DeviceID': 'E:', 'FileSystem': 'exFAT', 'Size': 1000000, 'FreeSpace': 5000, 'DriveType': 2, 'VolumeSerialNumber': '5E2F0A11' } ] },
            'Win32_LogicalDiskToPartition': { 'instances': [ " + Volume(0, 1, "C:") + ", " + Volume(0, 2, "D:") + ", " + Volume(1, 1, "E:") + @" ] },
            'Win32_DiskDriveToDiskPartition': { 'instances': [ " + Link(Disk(0), Partition(0, 1)) + ", " + Link(Disk(0), Partition(0, 2)) + ", " + Link(Disk(1), Partition(1, 1)) + @" ] } },
          'root\\Microsoft\\Windows\\Storage': { 'MSFT_PhysicalDisk': { 'types': { 'MediaType': 'uint16' }, 'instances': [ { 'DeviceId': '0', 'MediaType': 4 }, { 'DeviceId': '1', 'MediaType': 3 } ] } },
          'root\\cimv2\\Security\\MicrosoftVolumeEncryption': { 'Win32_EncryptableVolume': { 'instances': [
                { 'DriveLetter': 'C:', 'ProtectionStatus': 1, '__methods': { " + Protected + @",
                  'GetIdentificationField': { 'IdentificationField': 'ZALVOTO' }, 'IsAutoUnlockEnabled': { 'IsAutoUnlockEnabled': false }, 'GetKeyProtectors': { 'VolumeKeyProtectorID': ['{A}', '{B}'] },
                  'GetKeyProtectorType': [ { 'in': { 'VolumeKeyProtectorID': '{A}' }, 'out': { 'KeyProtectorType': 1 } }, { 'in': { 'VolumeKeyProtectorID': '{B}' }, 'out': { 'KeyProtectorType': 3 } } ] } },
                { 'DriveLetter': 'D:', 'ProtectionStatus': 0 } ],
              'methods': { 'GetLockStatus': { 'LockStatus': 0 }, 'GetEncryptionMethod': { 'EncryptionMethod': 0 }, 'GetVersion': { 'Version': 0 },
                'GetConversionStatus': { 'ConversionStatus': 0, 'EncryptionPercentage': 0 }, 'GetIdentificationField': { 'IdentificationField': '' },
                'IsAutoUnlockEnabled': { 'IsAutoUnlockEnabled': false }, 'GetKeyProtectors': { 'VolumeKeyProtectorID': [] } } } } }";

        [Fact]
        public void DisksAndTheirVolumesAreWrittenWithBitLockerState()
        {
            using (var scan = new Scan("Disks").With("wmi.json", Disks))
            {
                scan.Run();

                // Drive 0's serial loses its spaces. Drive 1's empty serial is taken from
                // Win32_PhysicalMedia by Tag and trimmed. MSFT_PhysicalDisk MediaType values 4 and
                // 3 close each row.
                Assert.Equal(new[]
                {
                    @"\\.\PHYSICALDRIVE0|Samsung SSD 970|Disk drive|SCSI||Fixed hard disk media|500105249280|S4EW1234|2B2QEXE7|OK|4",
                    @"\\.\PHYSICALDRIVE1|WDC WD10EZEX|||||1000202273280|WD-WCC6Y1234||OK|3"
                }, scan.Lines("select * from DiskDrives order by DeviceId"));
                // VolumeSerialNumber A1B2C3D4 gains a dash, as A1B2-C3D4. Protector types 1 and 3
                // of {A} and {B} become two names joined by a comma, while D:'s zero results read
                // None, Unknown and Fully Decrypted.
                Assert.Equal(new[]
                {
                    @"C:|\\.\PHYSICALDRIVE0|NTFS|400000|200000|3|A1B2-C3D4|1|0|XTS-AES 128|Win7|100|ZALVOTO|0|Trusted Platform Module (TPM), Numerical password|Fully Encrypted",
                    @"D:|\\.\PHYSICALDRIVE0|NTFS|100000|90000|3|0E5C-77F2|0|0|None|Unknown|0||0||Fully Decrypted",
                    @"E:|\\.\PHYSICALDRIVE1|exFAT|1000000|5000|2|5E2F-0A11|0|0|||0||0||"
                }, scan.Lines("select * from LogicalDisks order by LogicalDeviceId"));
            }
        }

        [Fact]
        public void BitLockerLockAndConversionStatesAreDecoded()
        {
            var locked = @"'GetLockStatus': { 'LockStatus': 1 }, 'GetEncryptionMethod': { 'EncryptionMethod': 9 }, 'GetVersion': { 'Version': 1 },
                'GetConversionStatus': { 'ConversionStatus': 2, 'EncryptionPercentage': 57 }";
            // Protected must occur verbatim, line break and indentation included, for Replace to
            // swap in the locked results.
            using (var scan = new Scan("Disks").With("wmi.json", Disks.Replace(Protected, locked)))
            {
                scan.Run();

                // LockStatus 1 stays a number. EncryptionMethod 9 becomes unknown, version 1
                // becomes Vista, and ConversionStatus 2 with 57 percent becomes Encryption In
                // Progress.
                Assert.Equal("1|unknown|Vista|57|Encryption In Progress",
                    scan.Lines("select LockStatus, EncryptionMethod, BitLockerVersion, PercentageEncrypted, ConversionStatus from LogicalDisks where LogicalDeviceId = 'C:'").Single());
            }
        }
    }
}
