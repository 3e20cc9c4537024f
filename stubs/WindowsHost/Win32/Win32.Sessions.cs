// Stand-in for the Windows terminal services and LSA logon session functions (wtsapi32, secur32) that the scanners call
// through Win32, answering from sessions.json in the machine folder, one entry a logon session:
// [ { "SessionId": %SESSIONID%, "LogonId": 1001, "UserName": "alice", "Domain": "CONTOSO", "State": "Active",
//     "Sid": "S-1-5-21-1-2-3-1001" } ]
// The first entry of a SessionId gives its terminal services session's user, domain and connect state (a
// WTS_CONNECTSTATE_CLASS name without "WTS"); a logon without "Sid" has none. A logon's type and start time are those of
// its Win32_LogonSession in wmi.json (LogonId key). As Windows does, each answer is one block of unmanaged memory holding
// the structs and the strings they point to, freed by WTSFreeMemory or LsaFreeReturnBuffer.
using System;
using System.Globalization;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using WindowsHost;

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

        public enum NtStatus : uint { Success = 0, NoSuchLogonSession = 0xC000005F }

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

        static JsonObject[] Logons => Host.Objects("sessions.json");

        static uint SessionIdOf(JsonObject logon) => logon["SessionId"].GetValue<uint>();

        static JsonObject[] WtsSessions => Logons.GroupBy(SessionIdOf).Select(item => item.First()).ToArray();

        /// <summary>
        /// Unlike the Windows function, this takes no server handle, reserved value or version, and
        /// it always reports success.
        /// </summary>
        public static bool WTSEnumerateSessions(out IntPtr sessionInfo, out uint count)
        {
            var sessions = WtsSessions;
            var size = Marshal.SizeOf<WTS_SESSION_INFO>();
            // The sessions, then one empty window station name for them all (a session's station is not described).
            sessionInfo = Marshal.AllocHGlobal(sessions.Length * size + 1);
            var stationName = sessionInfo + sessions.Length * size;
            Marshal.WriteByte(stationName, 0);
            for (var i = 0; i < sessions.Length; i++)
            {
                Marshal.StructureToPtr(new WTS_SESSION_INFO { SessionId = SessionIdOf(sessions[i]), State = StateOf(sessions[i]) }, sessionInfo + i * size, false);
                Marshal.WriteIntPtr(sessionInfo + i * size + (int)Marshal.OffsetOf<WTS_SESSION_INFO>(nameof(WTS_SESSION_INFO.pWinStationName)), stationName);
            }
            count = (uint)sessions.Length;
            return true;
        }

        static WTS_CONNECTSTATE_CLASS StateOf(JsonObject session) => Enum.Parse<WTS_CONNECTSTATE_CLASS>("WTS" + Host.Text(session, "State"));

        /// <summary>
        /// The server handle is ignored, so every query answers from sessions.json, whereas Windows
        /// queries the server that the handle names.
        /// </summary>
        public static bool WTSQuerySessionInformation(IntPtr server, uint sessionId, WTS_INFO_CLASS infoClass, out IntPtr buffer, out uint bytesReturned)
        {
            buffer = IntPtr.Zero;
            bytesReturned = 0;
            var session = WtsSessions.FirstOrDefault(item => SessionIdOf(item) == sessionId);
            if (session == null)
            {
                return Fail(ERROR_CTX_WINSTATION_NOT_FOUND);
            }
            switch (infoClass)
            {
                case WTS_INFO_CLASS.WTSUserName:
                case WTS_INFO_CLASS.WTSDomainName:
                    var text = Host.Text(session, infoClass == WTS_INFO_CLASS.WTSUserName ? "UserName" : "Domain");
                    buffer = Marshal.StringToHGlobalUni(text);
                    bytesReturned = (uint)(text.Length + 1) * 2;
                    return true;
                case WTS_INFO_CLASS.WTSConnectState:
                    buffer = Marshal.AllocHGlobal(4);
                    Marshal.WriteInt32(buffer, (int)StateOf(session));
                    bytesReturned = 4;
                    return true;
                // Info classes other than user name, domain name and connect state throw here,
                // whereas Windows answers others such as WTSSessionId or WTSWinStationName.
                default:
                    throw new NotImplementedException(infoClass.ToString());
            }
        }

        public static void WTSFreeMemory(IntPtr memory) => Marshal.FreeHGlobal(memory);

        public static NtStatus LsaEnumerateLogonSessions(out ulong logonSessionCount, out IntPtr logonSessionList)
        {
            var logons = Logons;
            logonSessionList = Marshal.AllocHGlobal(Math.Max(1, logons.Length) * Marshal.SizeOf<LUID>());
            for (var i = 0; i < logons.Length; i++)
            {
                Marshal.WriteInt64(logonSessionList, i * Marshal.SizeOf<LUID>(), logons[i]["LogonId"].GetValue<long>());
            }
            logonSessionCount = (ulong)logons.Length;
            return NtStatus.Success;
        }

        public static NtStatus LsaGetLogonSessionData(IntPtr luid, ref IntPtr sessionData)
        {
            var logonId = Marshal.ReadInt64(luid);
            var logon = Logons.FirstOrDefault(item => item["LogonId"].GetValue<long>() == logonId);
            if (logon == null)
            {
                return NtStatus.NoSuchLogonSession;
            }
            // A logon with no matching Win32_LogonSession gets logon type 0, login time 0 and an
            // empty authentication package in this stub, where Windows reports the session's own
            // values.
            var wmi = new ManagementObjectSearcher(@"root\cimv2", "select LogonType, StartTime, AuthenticationPackage from Win32_LogonSession where LogonId = '" + logonId + "'").Get().FirstOrDefault();
            var strings = new[]
            {
                (nameof(SECURITY_LOGON_SESSION_DATA.Username), Host.Text(logon, "UserName")),
                (nameof(SECURITY_LOGON_SESSION_DATA.LoginDomain), Host.Text(logon, "Domain")),
                (nameof(SECURITY_LOGON_SESSION_DATA.AuthenticationPackage), wmi?["AuthenticationPackage"] as string ?? string.Empty)
            };
            var sid = BinarySid(logon["Sid"]?.GetValue<string>());

            // The struct, then its SID, then its strings (each with a terminating null) that the LSA_UNICODE_STRINGs point to.
            var size = Marshal.SizeOf<SECURITY_LOGON_SESSION_DATA>();
            var block = Marshal.AllocHGlobal(size + sid.Length + strings.Sum(item => (item.Item2.Length + 1) * 2));
            Marshal.StructureToPtr(new SECURITY_LOGON_SESSION_DATA
            {
                Size = (uint)size,
                LoginID = new LUID { lowPart = (uint)logonId, highPart = (int)(logonId >> 32) },
                LogonType = Convert.ToUInt32(wmi?["LogonType"] ?? 0u),
                Session = SessionIdOf(logon),
                PSiD = sid.Length == 0 ? IntPtr.Zero : block + size,
                LoginTime = wmi?["StartTime"] is string start ? ManagementDateTimeConverter.ToDateTime(start).ToFileTime() : 0
            }, block, false);
            Marshal.Copy(sid, 0, block + size, sid.Length);
            var end = block + size + sid.Length;
            foreach (var (field, text) in strings)
            {
                var target = block + (int)Marshal.OffsetOf<SECURITY_LOGON_SESSION_DATA>(field);
                Marshal.WriteInt16(target, (short)(text.Length * 2));
                Marshal.WriteInt16(target + 2, (short)(text.Length * 2 + 2));
                Marshal.WriteIntPtr(target + (int)Marshal.OffsetOf<LSA_UNICODE_STRING>(nameof(LSA_UNICODE_STRING.Buffer)), Append(ref end, text));
            }
            sessionData = block;
            return NtStatus.Success;
        }

        /// <summary>A SID such as S-1-5-21-1-2-3-1001 in its binary form: revision, count, authority, sub-authorities.</summary>
        static byte[] BinarySid(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return new byte[0];
            }
            var parts = text.Split('-').Skip(1).Select(item => ulong.Parse(item, CultureInfo.InvariantCulture)).ToArray();
            var sid = new byte[8 + 4 * (parts.Length - 2)];
            sid[0] = (byte)parts[0];
            sid[1] = (byte)(parts.Length - 2);
            for (var i = 0; i < 6; i++)
            {
                sid[2 + i] = (byte)(parts[1] >> (8 * (5 - i)));
            }
            for (var i = 2; i < parts.Length; i++)
            {
                BitConverter.TryWriteBytes(sid.AsSpan(8 + 4 * (i - 2)), (uint)parts[i]);
            }
            return sid;
        }

        public static NtStatus LsaFreeReturnBuffer(IntPtr buffer)
        {
            Marshal.FreeHGlobal(buffer);
            return NtStatus.Success;
        }
    }
}
