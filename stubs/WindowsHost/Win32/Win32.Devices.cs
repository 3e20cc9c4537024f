// Stand-in for the Windows device installation functions (setupapi, cfgmgr32) and SHLoadIndirectString (shlwapi) that the scanners call through Win32, answering from the machine folder.
// devices.json lists the machine's devices: [ { "InstanceId": "PCI\\VEN_8086&DEV_15B8\\3&11583659&0&FE", "Description": "...",
// "FriendlyName": "...", "ClassGuid": "{4d36e972-e325-11ce-bfc1-08002be10318}", "Present": true, "Status": "0x0180200A", "Problem": 0 } ].
// A device is present unless "Present" is false; Status holds its devnode's DN_* flags (DN_NO_SHOW_IN_DM = 0x40000000), as a number
// or a hex string; its devnode (DevInst) is its place in the list, from 1. Every device is in the current hardware profile.
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using WindowsHost;

namespace QuabeNix
{
    public static partial class Win32
    {
        // --- devices (setupapi, cfgmgr32, shlwapi) ---
        [StructLayout(LayoutKind.Sequential)]
        public struct SP_DEVINFO_DATA
        {
            public uint cbSize;
            public Guid ClassGuid;
            public uint DevInst;
            public IntPtr Reserved;
        }

        public static IntPtr SetupDiGetClassDevsExA(IntPtr classGuid, IntPtr enumerator, int hwndParent, int flags, int deviceInfoSet, string machineName, IntPtr reserved)
        {
            var devices = Devices.All;
            var handle = new IntPtr(Interlocked.Increment(ref Devices.LastSet));
            // The class GUID, enumerator, machine name and every flag but DIGCF_PRESENT are
            // ignored, so a set holds devices of all classes. Windows keeps only the class asked
            // for unless DIGCF_ALLCLASSES is set.
            Devices.Sets[handle] = Enumerable.Range(1, devices.Length).Where(item => (flags & Devices.DIGCF_PRESENT) == 0 || Devices.IsPresent(devices[item - 1])).ToArray();
            return handle;
        }

        public static int SetupDiDestroyDeviceInfoList(IntPtr deviceInfoSet) =>
            Devices.Sets.TryRemove(deviceInfoSet, out _) ? NativeMethods.TRUE : Devices.Fail(ERROR_INVALID_HANDLE);

        public static int SetupDiEnumDeviceInfo(IntPtr deviceInfoSet, int memberIndex, ref SP_DEVINFO_DATA deviceInfoData)
        {
            if (!Devices.Sets.TryGetValue(deviceInfoSet, out var members))
            {
                return Devices.Fail(ERROR_INVALID_HANDLE);
            }
            if (deviceInfoData.cbSize != Marshal.SizeOf<SP_DEVINFO_DATA>())
            {
                return Devices.Fail(ERROR_INVALID_USER_BUFFER);
            }
            if (memberIndex < 0 || memberIndex >= members.Length)
            {
                return Devices.Fail(ERROR_NO_MORE_ITEMS);
            }
            deviceInfoData.DevInst = (uint)members[memberIndex];
            deviceInfoData.ClassGuid = Guid.TryParse(Devices.Text(Devices.Of(members[memberIndex]), "ClassGuid"), out var guid) ? guid : Guid.Empty;
            return NativeMethods.TRUE;
        }

        public static int SetupDiGetDeviceInstanceIdA(IntPtr deviceInfoSet, ref SP_DEVINFO_DATA deviceInfoData, IntPtr deviceInstanceId, int deviceInstanceIdSize, ref int requiredSize)
        {
            var device = Devices.Member(deviceInfoSet, deviceInfoData);
            return device == null ? NativeMethods.FALSE : Devices.Write(Devices.Text(device, "InstanceId"), deviceInstanceId, deviceInstanceIdSize, ref requiredSize);
        }

        public static int SetupDiGetDeviceRegistryPropertyA(IntPtr deviceInfoSet, ref SP_DEVINFO_DATA deviceInfoData, int property, ref int propertyRegDataType, IntPtr propertyBuffer, int propertyBufferSize, ref int requiredSize)
        {
            var device = Devices.Member(deviceInfoSet, deviceInfoData);
            if (device == null)
            {
                return NativeMethods.FALSE;
            }
            // Only these three properties are answered. Any other fails with ERROR_INVALID_DATA,
            // as Windows fails for a property the device does not have.
            var name = property == NativeMethods.SPDRP_DEVICEDESC ? "Description" : property == NativeMethods.SPDRP_CLASSGUID ? "ClassGuid" : property == NativeMethods.SPDRP_FRIENDLYNAME ? "FriendlyName" : null;
            var value = name == null ? null : Devices.Text(device, name);
            if (value == null)
            {
                return Devices.Fail(ERROR_INVALID_DATA);
            }
            propertyRegDataType = Devices.REG_SZ;
            return Devices.Write(value, propertyBuffer, propertyBufferSize, ref requiredSize);
        }

        public static int CM_Get_DevNode_Status(ref int status, ref int problemNumber, int devInst, int flags)
        {
            if (flags != 0)
            {
                return Devices.CR_INVALID_FLAG;
            }
            var device = Devices.Of(devInst);
            if (device == null || !Devices.IsPresent(device))
            {
                return device == null ? Devices.CR_INVALID_DEVNODE : Devices.CR_NO_SUCH_DEVINST;
            }
            status = Devices.Number(device, "Status");
            problemNumber = Devices.Number(device, "Problem");
            return NativeMethods.CR_SUCCESS;
        }

        /// <summary>
        /// A plain string is copied as it is. An indirect string ("@file,-id") names a string resource of a Windows module, and no
        /// module can be loaded on this host: Windows answers HRESULT_FROM_WIN32(ERROR_MOD_NOT_FOUND) when LoadLibraryEx fails so.
        /// </summary>
        public static int SHLoadIndirectString(string source, StringBuilder outBuffer, int outBufferSize, IntPtr reserved)
        {
            if (source.StartsWith("@", StringComparison.Ordinal))
            {
                return unchecked((int)0x8007007E);
            }
            outBuffer.Clear().Append(source, 0, Math.Min(source.Length, outBufferSize - 1));
            return 0;
        }

        static class Devices
        {
            public const int DIGCF_PRESENT = 0x2, REG_SZ = 1;
            public const int CR_INVALID_DEVNODE = 0x5, CR_INVALID_FLAG = 0xB, CR_NO_SUCH_DEVINST = 0xD;

            /// <summary>The devnodes of each device information set.</summary>
            public static readonly ConcurrentDictionary<IntPtr, int[]> Sets = new ConcurrentDictionary<IntPtr, int[]>();
            public static long LastSet = 0x4000;

            public static JsonObject[] All => Host.Objects("devices.json");

            public static JsonObject Of(int devInst) => devInst >= 1 && devInst <= All.Length ? All[devInst - 1] : null;

            public static bool IsPresent(JsonObject device) => device["Present"]?.GetValue<bool>() != false;

            public static string Text(JsonObject device, string name) => device[name]?.GetValue<string>();

            public static int Number(JsonObject device, string name)
            {
                var node = device[name];
                return node == null ? 0 : unchecked((int)(node.GetValueKind() == JsonValueKind.String ? Convert.ToUInt32(node.GetValue<string>(), 16) : node.GetValue<uint>()));
            }

            /// <summary>The device of an element of a device information set, or null with the error Windows sets.</summary>
            public static JsonObject Member(IntPtr set, SP_DEVINFO_DATA data)
            {
                var error = !Sets.TryGetValue(set, out var members) ? ERROR_INVALID_HANDLE
                    : data.cbSize != Marshal.SizeOf<SP_DEVINFO_DATA>() ? ERROR_INVALID_USER_BUFFER
                    : !members.Contains((int)data.DevInst) ? ERROR_INVALID_PARAMETER : 0;
                Fail(error);
                return error == 0 ? Of((int)data.DevInst) : null;
            }

            /// <summary>Writes the text with its terminating null into the caller's buffer (the ANSI code page of this host is UTF-8).</summary>
            public static int Write(string text, IntPtr buffer, int size, ref int requiredSize)
            {
                var bytes = Encoding.UTF8.GetBytes(text + "\0");
                requiredSize = bytes.Length;
                if (buffer == IntPtr.Zero || size < bytes.Length)
                {
                    return Fail(ERROR_INSUFFICIENT_BUFFER);
                }
                Marshal.Copy(bytes, 0, buffer, bytes.Length);
                return NativeMethods.TRUE;
            }

            public static int Fail(int error)
            {
                Win32.Fail(error);
                return NativeMethods.FALSE;
            }
        }
    }
}
