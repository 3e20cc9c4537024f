/*
 * Builds a Displays table with one row per monitor listed in the HardwareDevices table, which Scan
 * fills first by running the hardware scanner. For each monitor, ScanDisplays reads the device's
 * registry key for manufacturer, description and raw EDID bytes, and decodes the EDID through
 * ParseEdid and its block helpers. It then lets WMI monitor data replace the manufacturer, model
 * and serial number. Each DisplayDevice writes its own row over a new connection, so Schema must
 * create the table before any insert.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace QuabeNix.GalmeVia {
    [TargetScanner("Displays", "Displays")]
    internal sealed class DisplayTargetScanner : TargetScanner {
        private static string CleanDisplayName(string name) {
            var match = Regex.Match(name, "@.+%.+;(.+)");
            return !match.Success ? name : match.Groups[1].Value;
        }

        #region Nested type: DisplayDevice

        /// <summary>
        /// Holds one display's values. The getters are private, so only Insert reads them, and a
        /// property that is never set stays null.
        /// </summary>
        private sealed class DisplayDevice {
            public DateTime? BuildDate { private get; set; }
            public string Description { private get; set; }
            public int? DeviceId { private get; set; }
            public string EdidVersion { private get; set; }
            public string InstanceId { private get; set; }
            public string Manufacturer { private get; set; }
            public string ManufacturerId { private get; set; }
            public string Model { private get; set; }
            public string SerialNumber { private get; set; }

            /// <summary>
            /// The values follow the order of the column list, so the list and the arguments must
            /// be changed together.
            /// </summary>
            public void Insert() {
                using (var connection = DatabaseManager.Current.Connect()) {
                    connection.Insert(
                        "Displays",
                        "InstanceId, Manufacturer, Description, ManufacturerId, DeviceId, BuildDate, SerialNumber, Model, EdidVersion",
                        InstanceId,
                        Manufacturer,
                        Description,
                        ManufacturerId.AsString(),
                        DeviceId,
                        BuildDate,
                        SerialNumber.AsString(),
                        Model.AsString(),
                        EdidVersion.AsString()
                    );
                }
            }
        }

        #endregion

        /// <summary>
        /// Skips the four-byte descriptor header, and the next byte too when it is zero. It then
        /// decodes the rest as ASCII and trims whitespace such as the newline and space padding
        /// that EDID text uses.
        /// </summary>
        private static string GetEdidBlockText(byte[] block) {
            var i = 4;

            if (block[i] == 0) {
                i++;
            }

            return Encoding.ASCII.GetString(block, i, block.Length - i).Trim();
        }

        private static byte[] GetEdidDataBlock(byte[] edid, int offset) {
            var buf = new byte[18];
            Array.Copy(edid, offset, buf, 0, buf.Length);
            return buf;
        }

        private static void ParseEdid(byte[] edid, DisplayDevice display) {
            // The fourth descriptor ends at byte 125, so shorter arrays are ignored and the
            // display keeps only its registry and WMI values.
            if (edid.Length < 126) {
                return;
            }

            var blocks = new List<byte[]>();
            blocks.Add(GetEdidDataBlock(edid, 54));
            blocks.Add(GetEdidDataBlock(edid, 72));
            blocks.Add(GetEdidDataBlock(edid, 90));
            blocks.Add(GetEdidDataBlock(edid, 108));

            foreach (var block in blocks) {
                // Display descriptors start with three zero bytes. Tag 0xFF holds the serial
                // number text and 0xFC the monitor name; other tags are skipped.
                if (block[0] == 0 && block[1] == 0 && block[2] == 0) {
                    switch (block[3]) {
                        case 0xFF:
                            display.SerialNumber = GetEdidBlockText(block);
                            break;
                        case 0xFC:
                            display.Model = GetEdidBlockText(block);
                            break;
                    }
                }
            }

            var week = edid[16];
            var yearsSince1990 = edid[17];
            // Byte 17 counts years since 1990 and byte 16 is a week number, so year byte 25 with
            // week 10 gives the start of year 2015 plus 70 days.
            display.BuildDate = new DateTime(1990 + yearsSince1990, 1, 1).AddDays(7 * week);

            display.EdidVersion = "{0}.{1}".FormatWith(edid[18], edid[19]);

            const string alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ";
            var manufacturerIdHigh = edid[8];
            var manufacturerIdLow = edid[9];
            // Bytes 8 and 9 pack three 5-bit letter codes, where 1 means 'A'. For example, 0x04
            // and 0x21 give codes 1, 1 and 1, which make 'AAA'. If any code fails the range check,
            // ManufacturerId stays null.
            var c1 = (manufacturerIdHigh & 0x7C) >> 2;
            var c2 = ((manufacturerIdHigh & 3) << 3) + ((manufacturerIdLow & 0xE0) >> 5);
            var c3 = manufacturerIdLow & 0x1F;
            if (c1.IsInRange(1, alphabet.Length) && c2.IsInRange(1, alphabet.Length) && c3.IsInRange(1, alphabet.Length)) {
                display.ManufacturerId = "{0}{1}{2}".FormatWith(alphabet[c1 - 1], alphabet[c2 - 1], alphabet[c3 - 1]);
            }

            // The product code is stored low byte first, so byte 10 = 0x34 and byte 11 = 0x12 give
            // 0x1234, which is 4660.
            display.DeviceId = (edid[11] << 8) + edid[10];
        }

        /// <summary>
        /// The hardware scanner must finish first because ScanDisplays reads the HardwareDevices
        /// table that it fills.
        /// </summary>
        public override void Scan() {
            var hardwareDevicesScanner = new HardwareDevicesTargetScanner();
            hardwareDevicesScanner.Scan();

            Schema();
            ScanDisplays();
        }

        private void ScanDisplays() {
            DataRow[] wmiMonitorId = null;
            // A failed WMI query is only logged. Monitors are still recorded from registry data,
            // just without the WMI values.
            try {
                wmiMonitorId = Wmi.Query(@"root\wmi", "select * from WmiMonitorId");
            }
            catch (Exception ex) {
                WriteLog(ex.Message);
            }

            using (var connection = DatabaseManager.Current.Connect()) {
                var displays = connection.Query("select * from HardwareDevices").Where(item => item["ClassKey"].AsString().ContainsIgnoreCase("Monitor"));
                foreach (var device in displays) {
                    var instanceId = device["InstanceId"].AsString();
                    DataRow wmiMonitor = null;

                    if (wmiMonitorId != null) {
                        WriteLog(instanceId + " searching...");
                        // The underscore suffix is cut from each InstanceName before it is
                        // compared with the device instance ID. The loop does not stop at a match,
                        // so the last matching row wins.
                        foreach (var monitor in wmiMonitorId) {
                            var name = monitor["InstanceName"].AsString();
                            var index = name.LastIndexOf("_", StringComparison.Ordinal);
                            name = name.Substring(0, index);
                            WriteLog(name);
                            if (name.Equals(instanceId, StringComparison.OrdinalIgnoreCase)) {
                                wmiMonitor = monitor;
                            }
                        }
                    }

                    var defaultDescription = device["Name"].AsString();
                    var display = new DisplayDevice {InstanceId = instanceId};

                    // If the registry key is missing, the HardwareDevices name becomes the
                    // description and no EDID is read.
                    using (var instanceKey = Registry.LocalMachine.OpenSubKey(@"System\CurrentControlSet\Enum\" + instanceId)) {
                        if (instanceKey == null) {
                            display.Description = defaultDescription;
                        }
                        else {
                            display.Manufacturer = CleanDisplayName(instanceKey.GetValue("Mfg").AsString());
                            display.Description = CleanDisplayName(instanceKey.GetValue("DeviceDesc").AsString());

                            using (var parametersKey = instanceKey.OpenSubKey("Device Parameters")) {
                                var edid = parametersKey?.GetValue("EDID") as byte[];

                                if (edid != null) {
                                    ParseEdid(edid, display);
                                }
                            }
                        }

                        // WMI values are applied after the EDID, so they replace the EDID serial
                        // number and model. Each value is an array of UInt16 character codes, and
                        // its trailing NUL padding is removed.
                        if (wmiMonitor != null) {
                            if (wmiMonitor["ManufacturerName"] is ushort[] manufacturer) {
                                display.Manufacturer = string.Concat(manufacturer.Select(Convert.ToChar)).TrimEnd('\0');
                            }
                            if (wmiMonitor["UserFriendlyName"] is ushort[] userFriendlyName) {
                                display.Model = string.Concat(userFriendlyName.Select(Convert.ToChar)).TrimEnd('\0');
                            }
                            if (wmiMonitor["SerialNumberId"] is ushort[] serialNumber) {
                                display.SerialNumber = string.Concat(serialNumber.Select(Convert.ToChar)).TrimEnd('\0');
                            }
                        }

                        // A row is written even when no registry or WMI data was found, so every
                        // matching monitor appears in the table.
                        display.Insert();
                    }
                }
            }
        }

        private void Schema() {
            using (var connection = DatabaseManager.Current.Connect()) {
                // The column names must match the list in DisplayDevice.Insert.
                connection.Schema.CreateTable("Displays", null,
                    "InstanceId",
                    "Manufacturer",
                    "Description",
                    "ManufacturerId",
                    "DeviceId",
                    "BuildDate",
                    "SerialNumber",
                    "Model",
                    "EdidVersion"
                );
            }
        }
    }
}
