/*
 * Builds a whole machine from WMI instances, registry values, logon sessions and event-log
 * entries, then checks the Computer, Processors and MdmEnrollments rows and the names given to
 * numeric codes. Machine supplies the shared inputs. Computer swaps in other WMI text, appends
 * registry text, empties the event log and returns the single Computer row. Renames and RebootKeys
 * add pending-reboot data after the base Registry text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Xunit;

namespace VelleLix.Tests
{
    public class ComputerTests
    {
        /// <summary>
        /// Writes a WMI object path as a single-quoted string with its backslashes and inner quotes
        /// escaped. For example, Path("Group", "%COMPUTERNAME%", "Users") names Win32_Group by its
        /// two keys, Domain and Name.
        /// </summary>
        static string Path(string kind, string domain, string name) => $@"'\\\\%COMPUTERNAME%\\root\\cimv2:Win32_{kind}.Domain=\'{domain}\',Name=\'{name}\''";

        /// <summary>
        /// One Win32_GroupUser instance, linking a group on this computer to a member account or
        /// group of any domain.
        /// </summary>
        static string Member(string group, string kind, string domain, string name) =>
            "{ 'GroupComponent': " + Path("Group", "%COMPUTERNAME%", group) + ", 'PartComponent': " + Path(kind, domain, name) + " }";

        /// <summary>
        /// Each namespace maps a class to its instances. 'keys' lists key properties, 'types' sets
        /// CIM types such as uint16[] for ChassisTypes, and 'methods' gives a method's output. The
        /// Capacity values 17179869184 and 8589934592 are expected to add up to Memory 25769803776.
        /// The cache sizes 1280 and 12288 are expected to appear multiplied by 1024, as 1310720 and
        /// 12582912.
        /// </summary>
        internal static readonly string Wmi = @"{ 'root\\cimv2': {
            'Win32_ComputerSystem': { 'instances': [ { 'Name': '%COMPUTERNAME%', 'Manufacturer': 'Contoso', 'Model': 'Desk 5', 'SystemType': 'x64-based PC', 'UserName': 'CONTOSO\\alice' } ] },
            'Win32_OperatingSystem': { 'instances': [ { 'Name': 'Windows 11 Pro|C:\\Windows', 'Version': '10.0.22631',
                'ServicePackMajorVersion': 0, 'SerialNumber': 'OS-1', 'InstallDate': '20240110093000.000000+000', 'LastBootUpTime': '20240430220000.000000+000', 'WindowsDirectory': 'C:\\Windows',
                'SystemDirectory': 'C:\\Windows\\system32', 'BootDevice': '\\Device\\HarddiskVolume1', 'Locale': '0409', 'DataExecutionPrevention_Available': true, 'DataExecutionPrevention_SupportPolicy': 2 } ] },
            'Win32_PhysicalMemory': { 'instances': [ { 'Capacity': 17179869184 }, { 'Capacity': 8589934592 } ] },
            'Win32_BIOS': { 'instances': [ { 'SerialNumber': 'SN1', 'SMBIOSBIOSVersion': '1.2.0', 'Manufacturer': 'Contoso BIOS', 'ReleaseDate': '20230115000000.000000+000',
                'SMBIOSMajorVersion': 3, 'SMBIOSMinorVersion': 4, 'EmbeddedControllerMajorVersion': 1, 'EmbeddedControllerMinorVersion': 17 } ] },
            'Win32_BaseBoard': { 'instances': [ { 'Manufacturer': 'Contoso', 'Product': 'MB-5', 'Version': 'A01' } ] },
            'Win32_SystemEnclosure': { 'types': { 'ChassisTypes': 'uint16[]' }, 'instances': [ { 'SMBIOSAssetTag': 'ASSET-7', 'ChassisTypes': [10, 3, 99] } ] },
            'Win32_OptionalFeature': { 'instances': [ { 'Name': 'SMB1Protocol', 'InstallState': 2 } ] },
            'Win32_Processor': { 'instances': [ { 'AssetTag': 'P-1', 'Description': 'x64 F6', 'L2CacheSize': 1280, 'L3CacheSize': 12288,
                'Manufacturer': 'GenuineIntel', 'MaxClockSpeed': 2400, 'Name': 'Core i5', 'NumberOfCores': 4, 'NumberOfLogicalProcessors': 8, 'NumberOfEnabledCore': 4, 'Architecture': 9,
                'VMMonitorModeExtensions': true, 'VirtualizationFirmwareEnabled': false }, { } ] },
            'Win32_UserAccount': { 'instances': [ { 'Domain': '%COMPUTERNAME%', 'Name': 'Administrator', 'Description': 'Built-in', 'Disabled': true, 'SID': 'S-1-5-21-9-500' },
                { 'Domain': '%COMPUTERNAME%', 'Name': 'kiosk', 'Disabled': false, 'SID': 'S-1-5-21-9-1001' }, { 'Domain': 'CONTOSO', 'Name': 'alice', 'SID': 'S-1-5-21-1-1001' } ] },
            'Win32_Group': { 'keys': ['Domain', 'Name'], 'instances': [ { 'Domain': '%COMPUTERNAME%', 'Name': 'Administrators', 'Description': 'Admins', 'SID': 'S-1-5-32-544' },
                { 'Domain': '%COMPUTERNAME%', 'Name': 'Users', 'Description': 'Users', 'SID': 'S-1-5-32-545' }, { 'Domain': 'CONTOSO', 'Name': 'Domain Users', 'SID': 'S-1-5-21-1-513' } ] },
            'Win32_GroupUser': { 'instances': [
                " + Member("Administrators", "UserAccount", "%COMPUTERNAME%", "Administrator") + ", " + Member("Administrators", "Group", "CONTOSO", "Domain Admins") + @",
                " + Member("Users", "UserAccount", "%COMPUTERNAME%", "kiosk") + @" ] },
            'Win32_LogonSession': { 'instances': [ { 'LogonId': '1001', 'LogonType': 2, 'StartTime': '20240501080500.000000+000' },
                { 'LogonId': '1002', 'LogonType': 10, 'StartTime': '20240501070000.000000+000' } ] } },
          'root\\Faronics': { 'DeepFreeze': { 'instances': [ { 'DFStatus': 1, 'ProductCode': 'DF-1', 'Version': '8.60' } ] } },
          'root\\CIMV2\\Security\\MicrosoftTpm': { 'Win32_Tpm': { 'instances': [
                { 'IsEnabled_InitialValue': true, 'IsActivated_InitialValue': true, 'SpecVersion': '2.0, 0, 1.38', 'ManufacturerId': 1229346816 } ] } },
          'root\\Microsoft\\Windows\\DeviceGuard': { 'Win32_DeviceGuard': { 'instances': [ { 'VirtualizationBasedSecurityStatus': 2, 'SecurityServicesRunning': [1, 2] } ] } },
          'root\\CIMV2\\Security\\MicrosoftVolumeEncryption': { 'Win32_EncryptableVolume': { 'instances': [ { 'DriveLetter': 'C:', 'ProtectionStatus': 1 } ] } },
          'root\\Microsoft\\Windows\\SMB': { 'MSFT_SmbServerConfiguration': { 'methods': { 'GetConfiguration': { 'Output': { 'EnableSMB1Protocol': false } } } } },
          'root\\wmi': { 'MS_SystemInformation': { 'instances': [ { 'SystemFamily': 'Desk', 'SystemVersion': 'V5', 'SystemSku': 'SKU-5' } ] } } }";

        /// <summary>
        /// UBR 0xd2b is 3371, expected as the last part of OSVersion 10.0.22631.3371. Release
        /// 0x82348 is 533320, expected as DotNetVersionDWord. DisplayVersion 23H2 fills
        /// OSServicePack, and PEFirmwareType 2 is expected as BiosMode Uefi.
        /// </summary>
        internal const string Registry = @"Windows Registry Editor Version 5.00

[HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion]
'UBR'=dword:00000d2b
'DisplayVersion'='23H2'

[HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Internet Explorer]
'svcVersion'='11.1790.22621.0'

[HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\PowerShell\3\PowerShellEngine]
'PowerShellVersion'='5.1.22621.1'

[HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\NET Framework Setup\NDP\v3.5]
'Install'=dword:00000001
'SP'=dword:00000001

[HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full]
'Install'=dword:00000001
'Release'=dword:00082348

[HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\LanmanServer\Parameters]
'srvcomment'='Front desk'

[HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control]
'PEFirmwareType'=dword:00000002

[HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\SecureBoot\State]
'UEFISecureBootEnabled'=dword:00000001

[HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Enrollments\{E1}]
'ProviderID'='MS DM Server'
'UPN'='alice@contoso.com'
'DiscoveryServiceFullURL'='https://mdm.contoso.com/'

[HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Enrollments\{E2}]
'ProviderID'='WMI_Bridge_SCCM'
";

        internal const string Sessions = @"[ { 'SessionId': %SESSIONID%, 'LogonId': 1001, 'UserName': 'alice', 'Domain': 'CONTOSO', 'State': 'Active', 'Sid': 'S-1-5-21-1-1001' },
            { 'SessionId': 4000000, 'LogonId': 1002, 'UserName': 'bob', 'Domain': 'CONTOSO', 'State': 'Disconnected', 'Sid': 'S-1-5-21-1-1002' } ]";

        /// <summary>
        /// The event log holds two EventLog entries with the same InstanceId, a month apart, plus a
        /// later entry from another source. Under TZ Europe/Berlin, BootTime is expected as
        /// 2024-05-01 06:00:00, which is the 08:00 local time of the newer EventLog entry expressed
        /// in UTC. The June entry from the other source is not used.
        /// </summary>
        internal static Scan Machine(params string[] types) =>
            new Scan(types).With("wmi.json", Wmi).With("registry.reg", Registry).With("sessions.json", Sessions).With("eventlog.json", @"{ 'System': [
                { 'InstanceId': 2147489657, 'Source': 'EventLog', 'TimeGenerated': '2024-05-01T08:00:00' },
                { 'InstanceId': 2147489657, 'Source': 'EventLog', 'TimeGenerated': '2024-04-01T08:00:00' }, { 'InstanceId': 2147489657, 'Source': 'Other', 'TimeGenerated': '2024-06-01T08:00:00' } ] }");

        /// <summary>
        /// Writes a multi-string value in regedit's hex(7) form, as UTF-16LE bytes: entries are
        /// joined by NUL and closed by two more NULs. For example, Renames("a", "") encodes
        /// "a\0\0\0" as hex(7):61,00,00,00,00,00,00,00.
        /// </summary>
        static string Renames(params string[] files) =>
            "'PendingFileRenameOperations'=hex(7):" + string.Join(",", Encoding.Unicode.GetBytes(string.Join("\0", files) + "\0\0").Select(item => item.ToString("x2")));

        /// <summary>
        /// The Session Manager header comes last, so a Renames line appended right after it falls
        /// under that key. {0} is replaced by the RebootRequired value lines, or by nothing to
        /// leave that key empty.
        /// </summary>
        const string RebootKeys = @"
[HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired]
{0}
[HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\Session Manager]
";

        /// <summary>
        /// The later With calls for wmi.json and registry.reg are what the tests rely on to replace
        /// Machine's text. The empty event log leaves BootTime to LastBootUpTime, and Single
        /// requires exactly one Computer row.
        /// </summary>
        static Dictionary<string, object> Computer(string wmi, string registry = "")
        {
            using (var scan = Machine("Computer").With("wmi.json", wmi).With("registry.reg", Registry + registry).With("eventlog.json", "{ 'System': [] }"))
            {
                scan.Run();
                return scan.Rows("select * from Computer").Single();
            }
        }

        [Fact]
        public void ComputerScanWritesComputerProcessorsAndMdmEnrollments()
        {
            // RebootRequired gets one value, and PendingFileRenameOperations gets one rename to an
            // empty target. Both appear in the two reason columns, with the rename listed after a
            // tab.
            using (var scan = Machine("Computer").With("registry.reg", Registry + RebootKeys.Replace("{0}", "'a1'=dword:00000001") + Renames(@"\??\C:\a.tmp", "")))
            {
                scan.Environment["SystemDrive"] = "C:";
                scan.Environment["TZ"] = "Europe/Berlin";
                scan.Run();

                var row = scan.Rows("select * from Computer").Single();
                // Chassis codes 10, 3 and 99 yield two names, and OSName keeps only the part of
                // Name before '|'. SpecVersion '2.0, 0, 1.38' gives TpmVersion 2.0, and locale
                // 0409 is English (United States). The major and minor values join as 3.4 and
                // 1.17.
                var expected = (@"Manufacturer=Contoso|Model=Desk 5|Memory=25769803776|SystemType=x64-based PC|OSName=Windows 11 Pro|OSVersion=10.0.22631.3371|" +
                    @"OSServicePack=23H2|OSSerialNumber=OS-1|SystemDrive=C|OSInstallDate=2024-01-10 09:30:00|BootTime=2024-05-01 06:00:00|TimeZone=Europe/Berlin|" +
                    @"SerialNumber=SN1|BiosVersion=1.2.0|BiosManufacturer=Contoso BIOS|BiosReleaseDate=2023-01-15 00:00:00|SmbiosVersion=3.4|EmbeddedControllerVersion=1.17|" +
                    @"BaseBoardManufacturer=Contoso|BaseBoardProduct=MB-5|BaseBoardVersion=A01|Chassis=Desktop, Notebook|BiosAssetTag=ASSET-7|IEVersion=11.1790.22621.0|" +
                    @"PSVersion=5.1.22621.1|DotNetVersions=3.5 SP 1, 4.0 Full|DotNetVersionDWord=533320|Description=Front desk|OSArchitecture=64|DFStatus=Frozen|" +
                    @"DFProductCode=DF-1|DFVersion=8.60|SMBv1Enabled=0|SMBv1ClientEnabled=0|NeedsReboot=1|ConnectAgentRunning=0|ConnectAgentVersion=|" +
                    @"SimpleReasonForReboot=Windows Updates asked for a reboot, Updating core OS Files (pending reboot)|DetailedReasonForReboot=Windows Updates [Found: " +
                    @"HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired]" + "\n" +
                    @"HKLM\SYSTEM\CurrentControlSet\Control\Session Manager\PendingFileRenameOperations contains..." + "\n\t" + @"\??\C:\a.tmp" + "\n|" +
                    @"WindowsDirectory=C:\Windows|" +
                    @"SystemDirectory=C:\Windows\system32|BootDevice=\Device\HarddiskVolume1|SystemLocale=English (United States)|DataExecutionPrevention=Available|" +
                    @"DataExecutionPreventionPolicy=OptIn|HalVersion=|BiosMode=Uefi|SecureBootState=Enabled|TpmState=Activated|TpmVersion=2.0|TpmManufacturer=IFX|" +
                    @"VirtualizationBasedSecurity=EnabledAndRunning|VbsServicesRunning=Credential Guard, Hypervisor enforced Code Integrity|DeviceEncryptionStatus=On|" +
                    @"CurrentUser=CONTOSO\alice|SystemFamily=Desk|SystemVersion=V5|SystemSku=SKU-5|Name=" + Environment.MachineName).Split('|');
                // Pairs every expected name with the row's value, so a mismatch shows which column
                // differs. The expected text is split on '|', so no expected value may contain
                // '|'. Only the part before the first '=' is taken as the name.
                Assert.Equal(expected, expected.Select(item => item.Split('=')[0]).Select(name => name + "=" + row[name]));
                // No directory.json is given, so this only checks that the error column is not
                // null.
                Assert.NotNull(row["ADDisplayNameError"]);
                // A single row is expected, so the empty second Win32_Processor instance yields
                // none.
                Assert.Equal(new[] { "P-1|x64 F6|1310720|12582912|GenuineIntel|2400|Core i5|2|4|8|4|64-bit (x64)|Enabled|Disabled|Unknown" },
                    scan.Lines("select * from Processors"));
                // Only {E1} is expected. The {E2} key, which has a ProviderID but no UPN or
                // discovery URL, yields no row.
                Assert.Equal(new[] { "{E1}|MS DM Server|alice@contoso.com|https://mdm.contoso.com/" }, scan.Lines("select * from MdmEnrollments"));
            }
        }

        /// <summary>
        /// Each row replaces one fragment of Wmi and names the column and the text expected. 4660
        /// is 0x1234, so an unlisted DFStatus code is expected in hex. A manufacturer ID of
        /// 16909060 comes back as the number itself.
        /// </summary>
        [Theory]
        [InlineData("1229346816", "16909060", "TpmManufacturer", "16909060")]
        [InlineData("'IsEnabled_InitialValue': true", "'IsEnabled_InitialValue': false", "TpmState", "Disabled")]
        [InlineData("DFStatus': 1", "DFStatus': 33554433", "DFStatus", "Frozen and Locked")]
        [InlineData("DFStatus': 1", "DFStatus': 134217730", "DFStatus", "Thawed and Locked")]
        [InlineData("DFStatus': 1", "DFStatus': 4660", "DFStatus", "Unknown Status 0x1234")]
        [InlineData("SupportPolicy': 2", "SupportPolicy': 0", "DataExecutionPreventionPolicy", "AlwaysOff")]
        [InlineData("SupportPolicy': 2", "SupportPolicy': 1", "DataExecutionPreventionPolicy", "AlwaysOn")]
        [InlineData("SupportPolicy': 2", "SupportPolicy': 3", "DataExecutionPreventionPolicy", "OptOut")]
        [InlineData("SupportPolicy': 2", "SupportPolicy': 7", "DataExecutionPreventionPolicy", "Unknown")]
        public void TpmDeepFreezeAndDepCodesAreNamed(string from, string to, string column, string name)
        {
            // Replace changes nothing when the fragment is missing. Each fragment must therefore
            // match Wmi character for character, quotes and spacing included.
            Assert.Equal(name, Computer(Wmi.Replace(from, to))[column]);
        }

        [Fact]
        public void RebootReasonsSkipExcludedRenamesAndTellUpdateFlags()
        {
            // The RebootRequired key gets no values, and NeedsReboot stays 0, so the key alone is
            // not a reason.
            var keys = RebootKeys.Replace("{0}", "");
            // The spool .shd file, the logishrd path and the upgrade.exe path are all expected to
            // be skipped, leaving both reason columns empty. 0L is written as a long, since an int
            // 0 would not equal the row's value.
            var row = Computer(Wmi, keys + Renames(@"C:\Windows\System32\spool\a.shd", "", @"C:\x\logishrd\b.dll", "", @"C:\avast! Antivirus\x\upgrade.exe"));
            Assert.Equal(new object[] { 0L, "", "" }, new[] { row["NeedsReboot"], row["SimpleReasonForReboot"], row["DetailedReasonForReboot"] });

            // A hundred renames push the detail past 2000 characters, and UpdateExeVolatile Flags
            // 3 adds a second simple reason.
            row = Computer(Wmi, keys + Renames(Enumerable.Range(0, 100).Select(item => @"C:\Windows\Temp\file" + item + ".dll").ToArray()) + @"
[HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Updates\UpdateExeVolatile]
'Flags'=dword:00000003
");
            Assert.Equal("Updating core OS Files (pending reboot), Both an installation and a removal are pending a reboot", row["SimpleReasonForReboot"]);
            Assert.DoesNotContain("file99", (string)row["DetailedReasonForReboot"]);
            // file99 being absent shows the rename list is cut. The Flags line still follows the
            // last listed .dll, and the exceeded-2000 note closes the text.
            Assert.Matches(@"dll\s+HKLM.+UpdateExeVolatile\\Flags contains 3\s+Detailed Reason For Reboot exceeded 2000 characters", (string)row["DetailedReasonForReboot"]);
        }

        [Theory]
        [InlineData("ARM64", null)]
        [InlineData("x86", "ARM64")] // an x86 build, emulated
        public void OnArm64EveryProcessorIsArm64(string architecture, string nativeArchitecture)
        {
            // WMI reports Architecture 9 here. The environment alone is expected to make the
            // column 64-bit (ARM64), whether ARM64 sits in PROCESSOR_ARCHITECTURE or in
            // PROCESSOR_ARCHITEW6432.
            using (var scan = Machine("Computer"))
            {
                scan.Environment["PROCESSOR_ARCHITECTURE"] = architecture;
                if (nativeArchitecture != null)
                {
                    scan.Environment["PROCESSOR_ARCHITEW6432"] = nativeArchitecture;
                }
                scan.Run();
                Assert.Equal("64-bit (ARM64)", scan.Rows("select * from Processors").Single()["Architecture"]);
            }
        }

        [Fact]
        public void BootTimeWithoutBootEventIsLastBootUpTime()
        {
            // Computer empties the event log and sets no TZ. BootTime is therefore LastBootUpTime
            // 20240430220000 with offset +000, as written.
            Assert.Equal("2024-04-30 22:00:00", Computer(Wmi)["BootTime"]);
        }
    }
}
