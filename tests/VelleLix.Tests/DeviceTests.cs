/*
 * Feeds a device list, class and Enum registry keys, an EDID, and WMI driver, adapter and monitor
 * data to the HardwareDevices, Displays and NetworkAdapters scans. It then checks which devices
 * are kept and how names, dates and EDID fields come out. Edid builds the 128-byte block the
 * Displays tests decode, and Machine supplies the three shared inputs. Single tests swap
 * devices.json or registry.reg through later With calls.
 */
using System.Linq;
using System.Text;
using Xunit;

namespace VelleLix.Tests
{
    public class DeviceTests
    {
        /// <summary>
        /// Cut off inside the class GUID: Class + "6e-e325-11ce-bfc1-08002be10318}]" completes the
        /// key for the GUID in Monitor.
        /// </summary>
        const string Class = @"[HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\Class\{4d36e9";
        const string Enum = @"[HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Enum\DISPLAY\";

        const string Monitor = "'ClassGuid': '{4d36e96e-e325-11ce-bfc1-08002be10318}'";

        /// <summary>
        /// Only the power button, the monitor and the PCI adapter are expected as hardware devices.
        /// The USB adapter has Present false, and the RDP bus differs from the power button only in
        /// the leading Status digit (4 versus 0). The beep and speaker devices are absent too.
        /// </summary>
        const string Devices = @"[
            { 'InstanceId': 'DISPLAY\\DEL4075\\5&1A2B&0&UID4352', 'Description': 'Generic PnP Monitor', " + Monitor + @" },
            { 'InstanceId': 'PCI\\VEN_8086&DEV_15B8\\3&1&0&FE', 'Description': 'Intel(R) I219-V', 'FriendlyName': 'Intel(R) I219-V #2', 'ClassGuid': '{4d36e972-e325-11ce-bfc1-08002be10318}' },
            { 'InstanceId': 'USB\\VID_0B95&PID_1790\\1', 'Description': 'ASIX AX88179', 'ClassGuid': '{4d36e972-e325-11ce-bfc1-08002be10318}', 'Present': false },
            { 'InstanceId': 'ROOT\\LEGACY_BEEP\\0000', 'Description': 'Beep', 'ClassGuid': '{8ECC055D-047F-11D1-A537-0000F8753ED1}' },
            { 'InstanceId': 'ACPI\\PNP0C0C\\1', 'Description': 'Power Button', 'ClassGuid': '{4d36e97d-e325-11ce-bfc1-08002be10318}', 'Status': '0x0180200A' },
            { 'InstanceId': 'ROOT\\RDPBUS\\0000', 'Description': 'RDP Bus', 'ClassGuid': '{4d36e97d-e325-11ce-bfc1-08002be10318}', 'Status': '0x4180200A' },
            { 'InstanceId': 'SWD\\MMDEVAPI\\1', 'Description': 'Speakers', 'ClassGuid': '{c166523c-fe0c-4a94-a586-f1a80cfbbf3e}' } ]";

        /// <summary>
        /// The two classes whose ClassDesc begins with '@' are expected under their default values,
        /// Monitors and System. The plain ClassDesc of Net is expected as written, Network
        /// adapters.
        /// </summary>
        static readonly string Registry = "Windows Registry Editor Version 5.00\n" +
            Class + @"6e-e325-11ce-bfc1-08002be10318}]
@='Monitors'
'Class'='Monitor'
'ClassDesc'='@%SystemRoot%\\System32\\setupapi.dll,-2001'
" + Class + @"72-e325-11ce-bfc1-08002be10318}]
'Class'='Net'
'ClassDesc'='Network adapters'
" + Class + @"7d-e325-11ce-bfc1-08002be10318}]
@='System'
'Class'='System'
'ClassDesc'='@%SystemRoot%\\System32\\setupapi.dll,-2008;System devices'
[HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\Class\{8ECC055D-047F-11D1-A537-0000F8753ED1}]
'Class'='LegacyDriver'
" + Enum + @"DEL4075\5&1A2B&0&UID4352]
'Mfg'='@monitor.inf,%generic%;(Standard monitor types)'
'DeviceDesc'='@monitor.inf,%pnpmonitor.devicedesc%;Generic PnP Monitor'
" + Enum + @"DEL4075\5&1A2B&0&UID4352\Device Parameters]
'EDID'=" + Edid(0x10AC, 0x4075, 12, 2020, "ABC123456789", "DELL P2419H") + "\n";

        /// <summary>
        /// The WmiMonitorId InstanceName differs from the device ID in case and by a trailing _0. A
        /// DriverDate with asterisks in its microsecond and offset fields is expected as 2006-06-21
        /// 00:00:00.
        /// </summary>
        const string Wmi = @"{ 'root\\cimv2': {
            'Win32_PnPSignedDriver': { 'instances': [
                { 'DeviceID': 'DISPLAY\\DEL4075\\5&1A2B&0&UID4352', 'Manufacturer': 'Microsoft', 'Signer': 'Microsoft Windows', 'DriverDate': '20060621000000.******+***', 'DriverVersion': '10.0.19041.1' },
                { 'DeviceID': 'PCI\\VEN_8086&DEV_15B8\\3&1&0&FE', 'Manufacturer': 'Intel', 'Signer': 'Microsoft Windows HCP', 'DriverDate': '20190423000000.******+***', 'DriverVersion': '12.18.9.10' } ] },
            'Win32_NetworkAdapter': { 'keys': ['DeviceID'], 'types': { 'Speed': 'uint64', 'NetConnectionStatus': 'uint16' }, 'instances': [
                { 'DeviceID': '1', 'Name': 'Intel(R) I219-V', 'AdapterType': 'Ethernet 802.3', 'MACAddress': '00:11:22:33:44:55', 'Manufacturer': 'Intel Corporation', 'NetConnectionID': 'Ethernet', 'NetConnectionStatus': 2, 'Speed': 1000000000, 'PNPDeviceID': 'PCI\\VEN_8086&DEV_15B8\\3&1&0&FE' },
                { 'DeviceID': '7', 'PNPDeviceID': 'USB\\VID_0B95&PID_1790\\1' } ] },
            'Win32_NetworkAdapterConfiguration': { 'keys': ['Index'], 'instances': [
                { 'Index': 1, 'MACAddress': '00:11:22:33:44:55', 'IPEnabled': true, 'IPAddress': ['192.168.1.10', 'fe80::1'], 'IPSubnet': ['255.255.255.0', '64'] } ] } },
            'root\\wmi': { 'WmiMonitorId': { 'types': { 'ManufacturerName': 'uint16[]', 'UserFriendlyName': 'uint16[]', 'SerialNumberId': 'uint16[]' }, 'instances': [
                { 'InstanceName': 'DISPLAY\\DEL4075\\5&1a2b&0&UID4352_0', 'ManufacturerName': [68, 69, 76, 0, 0] } ] } } }";

        static Scan Machine(string type) => new Scan(type).With("devices.json", Devices).With("registry.reg", Registry).With("wmi.json", Wmi);

        /// <summary>An EDID in regedit's format, with serial and model descriptors.</summary>
        static string Edid(int manufacturer, int product, int week, int year, string serial, string model)
        {
            var edid = new byte[128];
            // Bytes 0-7 are the EDID header. The manufacturer ID is stored high byte first and the
            // product low byte first. 0x10AC packs the 5-bit letters 4, 5 and 12, read as DEL, and
            // product 0x4075 is expected as 16501.
            new byte[] { 0, 255, 255, 255, 255, 255, 255, 0, (byte)(manufacturer >> 8), (byte)manufacturer, (byte)product, (byte)(product >> 8) }.CopyTo(edid, 0);
            // The expected date is 1 January plus seven days per week. Week 12 of 2020 gives
            // 2020-03-25, and week 1 of 2015 gives 2015-01-08.
            edid[16] = (byte)week;
            edid[17] = (byte)(year - 1990);
            // Bytes 18 and 19 are the EDID version, expected as 1.4.
            edid[18] = 1;
            edid[19] = 4;
            edid[54] = 0x3A;
            // Writes two 18-byte descriptors: the serial (tag 0xFF) at 72 and the name (tag 0xFC)
            // at 90. Each has its tag in byte 3 and its text from byte 5.
            foreach (var (offset, tag, text) in new[] { (72, 0xFF, serial), (90, 0xFC, model) })
            {
                edid[offset + 3] = (byte)tag;
                // A newline is added, then the text is padded or cut to 13 bytes. An 11-character
                // name plus newline takes 12 bytes and one space, while the 13-character serial
                // loses its newline.
                Encoding.ASCII.GetBytes((text + "\n").PadRight(13).Substring(0, 13)).CopyTo(edid, offset + 5);
            }
            return "hex:" + string.Join(",", edid.Select(item => item.ToString("x2")));
        }

        [Fact]
        public void HardwareDevicesArePresentShownDevicesWithClassAndDriver()
        {
            using (var scan = Machine("HardwareDevices"))
            {
                scan.Run();

                // FriendlyName is preferred over Description and loses its (R). The power button
                // has no signed-driver entry, so its four driver columns are empty.
                Assert.Equal(new[]
                {
                    @"ACPI\PNP0C0C\1|Power Button|System|System||||",
                    @"DISPLAY\DEL4075\5&1A2B&0&UID4352|Generic PnP Monitor|Monitors|Monitor|Microsoft|Microsoft Windows|2006-06-21 00:00:00|10.0.19041.1",
                    @"PCI\VEN_8086&DEV_15B8\3&1&0&FE|Intel I219-V #2|Network adapters|Net|Intel|Microsoft Windows HCP|2019-04-23 00:00:00|12.18.9.10"
                }, scan.Lines("select * from HardwareDevices order by InstanceId"));
            }
        }

        [Fact]
        public void DisplaysAreMonitorsWithEdidAndWmiMonitorIdNames()
        {
            using (var scan = Machine("Displays"))
            {
                scan.Run();

                // Though Mfg is an '@' string, the row carries DEL, and the EDID yields 16501, the
                // week-12 date, the serial, the name and 1.4.
                Assert.Equal(new[] { @"DISPLAY\DEL4075\5&1A2B&0&UID4352|DEL|Generic PnP Monitor|DEL|16501|2020-03-25 00:00:00|ABC123456789|DELL P2419H|1.4" },
                    scan.Lines("select * from Displays order by InstanceId"));
            }
        }

        [Fact]
        public void EdidIsDecodedAndMonitorsWithoutEdidOrEnumKeyKeepTheirNames()
        {
            using (var scan = Machine("Displays"))
            {
                // These later With calls replace the device list and the registry. GSM5B7F has a
                // full Enum key and EDID, SHORT has only a 10-byte EDID, and GONE has no Enum key.
                scan.With("devices.json", "[ { 'InstanceId': 'DISPLAY\\\\GSM5B7F\\\\1', " + Monitor + " }, { 'InstanceId': 'DISPLAY\\\\SHORT\\\\1', " + Monitor +
                    " }, { 'InstanceId': 'DISPLAY\\\\GONE\\\\1', 'Description': 'Generic Non-PnP Monitor', " + Monitor + " } ]");
                scan.With("registry.reg", Registry + Enum + @"GSM5B7F\1]
'Mfg'='LG'
'DeviceDesc'='@monitor.inf,%pnpmonitor.devicedesc%;Generic PnP Monitor'
" + Enum + @"GSM5B7F\1\Device Parameters]
'EDID'=" + Edid(0x1E6D, 0x5B7F, 1, 2015, "1234567890123", "LG ULTRAWIDE") + "\n" + Enum + @"SHORT\1\Device Parameters]
'EDID'=hex:00,ff,ff,ff,ff,ff,ff,00,1e,6d
");

                scan.Run();

                // GONE keeps the Description from the device list, and SHORT decodes to nothing.
                // GSM5B7F takes its plain Mfg and the text after ';' in DeviceDesc. 0x1E6D reads
                // GSM, and 0x5B7F is 23423.
                Assert.Equal(new[]
                {
                    @"DISPLAY\GONE\1||Generic Non-PnP Monitor||||||",
                    @"DISPLAY\GSM5B7F\1|LG|Generic PnP Monitor|GSM|23423|2015-01-08 00:00:00|1234567890123|LG ULTRAWIDE|1.4",
                    @"DISPLAY\SHORT\1||||||||"
                }, scan.Lines("select * from Displays order by InstanceId"));
            }
        }

        [Fact]
        public void NetworkAdaptersAreHardwareDevicesWithSpeedAndAddresses()
        {
            using (var scan = Machine("NetworkAdapters"))
            {
                scan.Run();

                // Speed 1000000000 is expected as 1000. Adapter 7, tied to the device with Present
                // false, gives no row.
                Assert.Equal(new[] { "1|Intel(R) I219-V|Ethernet 802.3|00:11:22:33:44:55|Intel Corporation|Ethernet|2|1000" },
                    scan.Lines("select * from NetworkAdapters"));
                // IPAddress and IPSubnet entries are paired by position and tied to adapter 1
                // through Index 1.
                Assert.Equal(new[] { "1|192.168.1.10|255.255.255.0", "1|fe80::1|64" },
                    scan.Lines("select * from NetworkAdapterIPAddresses order by Address"));
            }
        }
    }
}
