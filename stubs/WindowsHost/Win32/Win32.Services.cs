// Stand-in for the Windows service control manager functions (advapi32) that the scanners call through Win32, answering from the machine folder.
using System;
using System.Runtime.InteropServices;
using System.Text;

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

        public static IntPtr OpenSCManager(string machineName, string databaseName, uint desiredAccess) => throw new NotImplementedException();
        public static IntPtr OpenService(IntPtr scManager, string serviceName, SERVICE_ACCESS desiredAccess) => throw new NotImplementedException();
        public static bool QueryServiceConfig(IntPtr service, IntPtr buffer, uint bufferSize, out uint bytesNeeded) => throw new NotImplementedException();
        public static bool QueryServiceConfig2(IntPtr service, uint infoLevel, IntPtr buffer, uint bufferSize, ref uint bytesNeeded) => throw new NotImplementedException();
        public static bool CloseServiceHandle(IntPtr handle) => throw new NotImplementedException();
    }
}
