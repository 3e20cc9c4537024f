/*
 * Lists the devices present in the current hardware profile through SetupAPI and stores those that
 * Device Manager would show in a HardwareDevices table. For each device it reads the instance id,
 * the description or friendly name and the class GUID, then looks up the class's display name and
 * key under the registry Class key. Driver provider, signer, date and version come from a WMI
 * Win32_PnPSignedDriver query, matched on the instance id. The scan runs only when the table does
 * not exist yet. One unmanaged buffer is reused for every string read and is freed with the device
 * list in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using QuabeNix.Data;
using QuabeNix.Data.SQLite;
using QuabeNix.Diagnostics;
using Microsoft.Win32;

namespace QuabeNix.GalmeVia
{
    [TargetScanner("HardwareDevices", "Hardware Devices")]
    internal sealed class HardwareDevicesTargetScanner : TargetScanner
    {
        private const int DIGCF_PRESENT = 0x2;
        private const int DIGCF_ALLCLASSES = 0x4;
        private const int DIGCF_PROFILE = 0x8;
        private const int DN_NO_SHOW_IN_DM = 0x40000000;

        public override void Scan()
        {
            using (SqliteConnection connection = DatabaseManager.Current.Connect()) {
                // An existing table means an earlier scan already filled it, so nothing is
                // enumerated again; this connection is disposed before enumeration starts.
                if (connection.Schema.TableExists("HardwareDevices")) return;

                connection.Schema.CreateTable("HardwareDevices", null, new string[]
                    {
                        "InstanceId",
                        "Name",
                        "ClassName",
                        "ClassKey",
                        "DriverProvider",
                        "DriverSigner",
                        "DriverDate",
                        "DriverVersion"
                    });
            }

            var devInfoData = new Win32.SP_DEVINFO_DATA();
            // SetupAPI rejects an SP_DEVINFO_DATA whose cbSize is not the struct size, so this
            // must be set before the first SetupDiEnumDeviceInfo call.
            devInfoData.cbSize = (UInt32)Marshal.SizeOf(devInfoData);
            // The flags ask for devices that are present, of every setup class, in the current
            // hardware profile; on failure the call returns INVALID_HANDLE_VALUE, checked next.
            var hardwareManager = Win32.SetupDiGetClassDevsExA(IntPtr.Zero, IntPtr.Zero, 0, DIGCF_PRESENT | DIGCF_ALLCLASSES | DIGCF_PROFILE, 0, null, IntPtr.Zero);

            if (hardwareManager == (IntPtr)(-1))
                throw new OpenHardwareDatabaseException(Marshal.GetLastWin32Error());

            var i = 0;
            // (7 + 1) * 512 - 1 = 4095 bytes; the same size is passed to every SetupAPI read so
            // none writes past the allocation.
            const int BUFFER_SIZE = (7 + 1) * 512 - 1;
            var buffer = Marshal.AllocHGlobal(BUFFER_SIZE);
            // Fetched once before the loop; if the WMI query fails this is an empty dictionary and
            // every driver column stays null.
            var driverDetails = GetDriverDetails();
            try {
                // i is the zero-based member index; enumeration ends when SetupDiEnumDeviceInfo
                // reports no device at that index.
                while (Win32.SetupDiEnumDeviceInfo(hardwareManager, i, ref devInfoData) == NativeMethods.TRUE) {
                    i += 1;
                    var propertyType = 0;
                    var bufferRequired = 0;
                    var hardwareDevice = new HardwareDevice();

                    // A device whose instance id cannot be read is skipped entirely, because every
                    // later lookup and the stored row depend on it.
                    if (Win32.SetupDiGetDeviceInstanceIdA(hardwareManager, ref devInfoData, buffer, BUFFER_SIZE, ref bufferRequired) != NativeMethods.FALSE) {
                        hardwareDevice.InstanceId = Marshal.PtrToStringAnsi(buffer);

                        // The description is read first so that a device without a friendly name
                        // still gets a Name.
                        var success =
                            Win32.SetupDiGetDeviceRegistryPropertyA(
                                hardwareManager,
                                ref devInfoData,
                                NativeMethods.SPDRP_DEVICEDESC,
                                ref propertyType,
                                buffer,
                                BUFFER_SIZE,
                                ref bufferRequired) != NativeMethods.FALSE;

                        if (success) {
                            hardwareDevice.Name = Utility.CleanSpecial(Marshal.PtrToStringAnsi(buffer));
                        }

                        // When a friendly name exists it overwrites the description read just
                        // before.
                        success = Win32.SetupDiGetDeviceRegistryPropertyA(
                                 hardwareManager,
                                 ref devInfoData,
                                 NativeMethods.SPDRP_FRIENDLYNAME,
                                 ref propertyType,
                                 buffer,
                                 BUFFER_SIZE,
                                 ref bufferRequired
                             ) != NativeMethods.FALSE;

                        if (success) {
                            hardwareDevice.Name = Utility.CleanSpecial(Marshal.PtrToStringAnsi(buffer));
                        }

                        success = Win32.SetupDiGetDeviceRegistryPropertyA(
                                 hardwareManager,
                                 ref devInfoData,
                                 NativeMethods.SPDRP_CLASSGUID,
                                 ref propertyType,
                                 buffer,
                                 BUFFER_SIZE,
                                 ref bufferRequired
                             ) != NativeMethods.FALSE;

                        if (success) {
                            var classId = Marshal.PtrToStringAnsi(buffer).AsString();

                            // Devices whose class GUID equals this value, compared
                            // case-insensitively, are not stored.
                            if (!classId.EqualsIgnoreCaseOrdinal("{8ECC055D-047F-11D1-A537-0000F8753ED1}")) {
                                // Set class info
                                var value = Registry.GetValue(String.Concat("HKEY_LOCAL_MACHINE\\SYSTEM\\CurrentControlSet\\Control\\Class\\", classId), "ClassDesc", string.Empty) as string;

                                // ClassDesc may be an indirect resource string; after environment
                                // variables are expanded, SHLoadIndirectString resolves it and
                                // returns 0 (S_OK) on success.
                                if (value.IsNotEmpty()) {
                                    value = Environment.ExpandEnvironmentVariables(value).AsString();

                                    StringBuilder sb = new StringBuilder(65535);

                                    if (Win32.SHLoadIndirectString(value, sb, sb.Capacity, IntPtr.Zero) == 0) {
                                        hardwareDevice.ClassName = sb.ToString();
                                    }
                                }

                                // First fallback: the default value of the class key.
                                if (hardwareDevice.ClassName.IsEmpty()) {
                                    hardwareDevice.ClassName = Registry.GetValue(String.Concat("HKEY_LOCAL_MACHINE\\SYSTEM\\CurrentControlSet\\Control\\Class\\", classId), string.Empty, string.Empty) as string;
                                }

                                // Last fallback: the text after the final ';' of ClassDesc, so
                                // "@x.dll,-5;Ports" gives "Ports"; a ';' at the very end gives an
                                // empty name.
                                if (hardwareDevice.ClassName.IsEmpty() && value.IsNotEmpty()) {
                                    value = Environment.ExpandEnvironmentVariables(value).AsString();
                                    var separatorIndex = value.LastIndexOf(";", StringComparison.Ordinal);

                                    if (separatorIndex > -1 && separatorIndex < value.Length) {
                                        hardwareDevice.ClassName = value.Substring(separatorIndex + 1);
                                    }
                                }

                                // Devices whose class key has no "Class" value are never inserted.
                                hardwareDevice.ClassKey = Registry.GetValue(String.Concat("HKEY_LOCAL_MACHINE\\SYSTEM\\CurrentControlSet\\Control\\Class\\", classId), "Class", string.Empty) as string;

                                if (!hardwareDevice.ClassKey.IsEmpty()) {
                                    var status = 0;
                                    var problemNumber = 0;

                                    // The device is stored only when its status can be read and
                                    // DN_NO_SHOW_IN_DM is clear, so failed status queries and
                                    // devices hidden from Device Manager are both dropped.
                                    if (Win32.CM_Get_DevNode_Status(ref status, ref problemNumber, (int)devInfoData.DevInst, 0) == NativeMethods.CR_SUCCESS &&
                                        (status & DN_NO_SHOW_IN_DM) != DN_NO_SHOW_IN_DM) {
                                        // driver details are looked up by the device instance id
                                        var driver = driverDetails.GetValue(hardwareDevice.InstanceId);

                                        // With no matching WMI row the four driver fields stay
                                        // null in the inserted row.
                                        if (driver != null) {
                                            hardwareDevice.DriverProvider = driver["Manufacturer"].AsString();
                                            hardwareDevice.DriverSigner = driver["Signer"].AsString();
                                            hardwareDevice.DriverDate = driver["DriverDate"].Reflect().AsDateTime0();
                                            hardwareDevice.DriverVersion = driver["DriverVersion"].Reflect().AsString();
                                        }

                                        hardwareDevice.Insert();
                                    }
                                }
                            }
                        }
                    }
                }
            } finally {
                // Runs even when a property read, a registry read or an insert throws, so the
                // buffer and the device list handle are always released.
                Marshal.FreeHGlobal(buffer);
                Win32.SetupDiDestroyDeviceInfoList(hardwareManager);
            }
        }

        /// <summary>
        /// ToDictionary throws on a duplicate or null DeviceId; that is caught like any WMI
        /// failure, and the empty result leaves driver details unset for all devices.
        /// </summary>
        private static Dictionary<string, DataRow> GetDriverDetails()
        {
            try {
                return Wmi.Query("select * from Win32_PnPSignedDriver").ToDictionary(item => item["DeviceId"].AsString(), item => item);
            } catch (Exception e) {
                QuabeNix.Diagnostics.Log.Current.Debug(e);
            }

            return new Dictionary<string, DataRow>();
        }

        /// <summary>
        /// Holds one device's values between the property reads and Insert; each Insert opens its
        /// own connection.
        /// </summary>
        private sealed class HardwareDevice
        {
            public string ClassKey;
            public string ClassName;
            public DateTime? DriverDate;
            public string DriverProvider;
            public string DriverSigner;
            public string DriverVersion;
            public string InstanceId;
            public string Name;

            public void Insert()
            {
                using (SqliteConnection connection = DatabaseManager.Current.Connect()) {
                    // The column list and the value arguments are matched by position, so their
                    // order must be kept in step.
                    connection.Insert("HardwareDevices", "InstanceId, ClassName, Name, ClassKey, DriverProvider, DriverSigner, DriverDate, DriverVersion",
                                      InstanceId, ClassName, Name, ClassKey, DriverProvider, DriverSigner, DriverDate, DriverVersion);
                }
            }
        }
    }
}
