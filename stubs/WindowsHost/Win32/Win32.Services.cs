// Stand-in for the Windows service control manager functions (advapi32) that the scanners call through Win32, over
// the services of the machine folder (see ServiceDatabase): handles, configurations written into the caller's buffer
// as Windows writes them, and Windows' error codes as the last error.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using WindowsHost;

namespace QuabeNix
{
    public static partial class Win32
    {
        // --- services (advapi32) ---
        public enum SERVICE_ACCESS : uint { SERVICE_QUERY_CONFIG = 0x1 }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct QUERY_SERVICE_CONFIG
        {
            public uint dwServiceType;
            public uint dwStartType;
            public uint dwErrorControl;
            public string lpBinaryPathName;
            public string lpLoadOrderGroup;
            public uint dwTagId;
            public string lpDependencies;
            public string lpServiceStartName;
            public string lpDisplayName;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct _SERVICE_DELAYED_AUTO_START_INFO
        {
            [MarshalAs(UnmanagedType.Bool)] public bool fDelayedAutostart;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct _SERVICE_TRIGGER_INFO
        {
            public uint cTriggers;
            public IntPtr pTriggers;
            public IntPtr pReserved;
        }

        const uint SERVICE_WIN32_OWN_PROCESS = 0x10, SERVICE_ERROR_NORMAL = 1;
        static readonly string[] StartTypes = { "Boot", "System", "Automatic", "Manual", "Disabled" };

        // A handle of the service control manager stands for its services, a service handle for one service.
        static readonly ConcurrentDictionary<IntPtr, object> ServiceHandles = new ConcurrentDictionary<IntPtr, object>();
        static long _lastServiceHandle = 0x2000;

        static IntPtr NewServiceHandle(object target)
        {
            var handle = new IntPtr(Interlocked.Increment(ref _lastServiceHandle));
            ServiceHandles[handle] = target;
            return handle;
        }

        static JsonObject ServiceOf(IntPtr handle) => ServiceHandles.TryGetValue(handle, out var target) ? target as JsonObject : null;

        /// <summary>
        /// The machine name, database name and access are ignored here, so a handle is returned for
        /// every call, unlike Windows, which can fail with ERROR_ACCESS_DENIED or RPC errors.
        /// </summary>
        public static IntPtr OpenSCManager(string machineName, string databaseName, uint desiredAccess) => NewServiceHandle(ServiceDatabase.All);

        public static IntPtr OpenService(IntPtr scManager, string serviceName, SERVICE_ACCESS desiredAccess)
        {
            if (!ServiceHandles.TryGetValue(scManager, out var manager) || !(manager is JsonObject[]))
            {
                Fail(ERROR_INVALID_HANDLE);
                return IntPtr.Zero;
            }
            var service = ServiceDatabase.Find(serviceName);
            var error = service == null ? ERROR_SERVICE_DOES_NOT_EXIST : ServiceDatabase.Value<int>(service, "OpenError");
            if (error != 0)
            {
                Fail(error);
                return IntPtr.Zero;
            }
            return NewServiceHandle(service);
        }

        /// <summary>Writes QUERY_SERVICE_CONFIG with its strings after it into the buffer, or fails with 122 and the size needed.</summary>
        public static bool QueryServiceConfig(IntPtr service, IntPtr buffer, uint bufferSize, out uint bytesNeeded)
        {
            bytesNeeded = 0;
            var entry = ServiceOf(service);
            if (entry == null)
            {
                return Fail(ERROR_INVALID_HANDLE);
            }
            var error = ServiceDatabase.Value<int>(entry, "ConfigError");
            if (error != 0)
            {
                return Fail(error);
            }
            var strings = new[]
            {
                (Field: nameof(QUERY_SERVICE_CONFIG.lpBinaryPathName), Text: Host.Text(entry, "BinaryPath")),
                (Field: nameof(QUERY_SERVICE_CONFIG.lpLoadOrderGroup), Text: string.Empty),
                (Field: nameof(QUERY_SERVICE_CONFIG.lpDependencies), Text: "\0"),
                (Field: nameof(QUERY_SERVICE_CONFIG.lpServiceStartName), Text: Host.Text(entry, "Account")),
                (Field: nameof(QUERY_SERVICE_CONFIG.lpDisplayName), Text: Host.Text(entry, "DisplayName"))
            };
            var size = Marshal.SizeOf<QUERY_SERVICE_CONFIG>();
            bytesNeeded = (uint)(size + strings.Sum(item => (item.Text.Length + 1) * 2));
            if (bytesNeeded > bufferSize)
            {
                return Fail(ERROR_INSUFFICIENT_BUFFER);
            }
            // Service type and error control are fixed and dwTagId stays 0 here, and the load
            // order group and dependencies are always empty, while Windows reads each from the
            // service's own configuration.
            Marshal.StructureToPtr(new QUERY_SERVICE_CONFIG
            {
                dwServiceType = SERVICE_WIN32_OWN_PROCESS,
                dwStartType = (uint)Array.IndexOf(StartTypes, Host.Text(entry, "StartType")),
                dwErrorControl = SERVICE_ERROR_NORMAL
            }, buffer, false);
            var end = buffer + size;
            foreach (var item in strings)
            {
                Marshal.WriteIntPtr(buffer + (int)Marshal.OffsetOf<QUERY_SERVICE_CONFIG>(item.Field), Append(ref end, item.Text));
            }
            return true;
        }

        /// <summary>
        /// Writes SERVICE_DELAYED_AUTO_START_INFO (level 3) or SERVICE_TRIGGER_INFO (level 8) into the buffer. The
        /// description counts a service's triggers without describing them, so no SERVICE_TRIGGER array follows.
        /// </summary>
        public static bool QueryServiceConfig2(IntPtr service, uint infoLevel, IntPtr buffer, uint bufferSize, ref uint bytesNeeded)
        {
            var entry = ServiceOf(service);
            if (entry == null)
            {
                return Fail(ERROR_INVALID_HANDLE);
            }
            // Levels other than 3 and 8 fail here with ERROR_INVALID_LEVEL, unlike Windows, which
            // also answers levels such as 1 for the description.
            if (infoLevel != 3 && infoLevel != 8)
            {
                return Fail(ERROR_INVALID_LEVEL);
            }
            bytesNeeded = (uint)(infoLevel == 3 ? Marshal.SizeOf<_SERVICE_DELAYED_AUTO_START_INFO>() : Marshal.SizeOf<_SERVICE_TRIGGER_INFO>());
            if (bytesNeeded > bufferSize)
            {
                return Fail(ERROR_INSUFFICIENT_BUFFER);
            }
            if (infoLevel == 3)
            {
                Marshal.WriteInt32(buffer, ServiceDatabase.Value<bool>(entry, "DelayedAutoStart") ? 1 : 0);
            }
            else
            {
                Marshal.StructureToPtr(new _SERVICE_TRIGGER_INFO { cTriggers = ServiceDatabase.Value<uint>(entry, "Triggers") }, buffer, false);
            }
            return true;
        }

        public static bool CloseServiceHandle(IntPtr handle) => ServiceHandles.TryRemove(handle, out _) || Fail(ERROR_INVALID_HANDLE);
    }
}
