// Stand-in for the Windows terminal services and LSA logon session functions (wtsapi32, secur32) that the scanners call through Win32, answering from the machine folder.
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace QuabeNix
{
    public static partial class Win32
    {
        // --- sessions (wtsapi32, secur32) ---
        public static readonly IntPtr WTS_CURRENT_SERVER_HANDLE = IntPtr.Zero;

        public enum WTS_INFO_CLASS
        {
            WTSInitialProgram, WTSApplicationName, WTSWorkingDirectory, WTSOEMId, WTSSessionId, WTSUserName, WTSWinStationName,
            WTSDomainName, WTSConnectState
        }

        public enum WTS_CONNECTSTATE_CLASS
        {
            WTSActive, WTSConnected, WTSConnectQuery, WTSShadow, WTSDisconnected, WTSIdle, WTSListen, WTSReset, WTSDown, WTSInit
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct WTS_SESSION_INFO
        {
            public uint SessionId;
            [MarshalAs(UnmanagedType.LPStr)] public string pWinStationName;
            public WTS_CONNECTSTATE_CLASS State;
        }

        public enum NtStatus : uint { Success = 0 }

        [StructLayout(LayoutKind.Sequential)]
        public struct LUID
        {
            public uint lowPart;
            public int highPart;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct LSA_UNICODE_STRING
        {
            public ushort Length;
            public ushort MaximumLength;
            [MarshalAs(UnmanagedType.LPWStr)] public string Buffer;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct SECURITY_LOGON_SESSION_DATA
        {
            public uint Size;
            public LUID LoginID;
            public LSA_UNICODE_STRING Username;
            public LSA_UNICODE_STRING LoginDomain;
            public LSA_UNICODE_STRING AuthenticationPackage;
            public uint LogonType;
            public uint Session;
            public IntPtr PSiD;
            public long LoginTime;
        }

        public static bool WTSEnumerateSessions(out IntPtr sessionInfo, out uint count) => throw new NotImplementedException();
        public static bool WTSQuerySessionInformation(IntPtr server, uint sessionId, WTS_INFO_CLASS infoClass, out IntPtr buffer, out uint bytesReturned) => throw new NotImplementedException();
        public static void WTSFreeMemory(IntPtr memory) => throw new NotImplementedException();
        public static NtStatus LsaEnumerateLogonSessions(out ulong logonSessionCount, out IntPtr logonSessionList) => throw new NotImplementedException();
        public static NtStatus LsaGetLogonSessionData(IntPtr luid, ref IntPtr sessionData) => throw new NotImplementedException();
        public static NtStatus LsaFreeReturnBuffer(IntPtr buffer) => throw new NotImplementedException();
    }
}
