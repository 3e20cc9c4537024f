// Stand-in for the Windows API functions, structs and constants that the scanners call through Win32 and
// NativeMethods; each part (registry, services, devices, firmware, sessions) is in its own file.
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;

namespace QuabeNix
{
    public static partial class Win32
    {
        const int ERROR_SUCCESS = 0, ERROR_INVALID_HANDLE = 6, ERROR_INVALID_DATA = 13, ERROR_INVALID_PARAMETER = 87, ERROR_INSUFFICIENT_BUFFER = 122,
            ERROR_INVALID_LEVEL = 124, ERROR_MORE_DATA = 234, ERROR_NO_MORE_ITEMS = 259, ERROR_SERVICE_DOES_NOT_EXIST = 1060,
            ERROR_INVALID_USER_BUFFER = 1784, ERROR_CTX_WINSTATION_NOT_FOUND = 7022;
        const int ERROR_FILE_NOT_FOUND = NativeMethods.ERROR_FILE_NOT_FOUND;

        /// <summary>Sets Windows' last error, and gives false.</summary>
        static bool Fail(int error)
        {
            Marshal.SetLastPInvokeError(error);
            return false;
        }

        /// <summary>Copies the text and its terminating null to <paramref name="end"/>, moves it past them, and gives where the text starts.</summary>
        static IntPtr Append(ref IntPtr end, string text)
        {
            var start = end;
            Marshal.Copy((text + "\0").ToCharArray(), 0, start, text.Length + 1);
            end += (text.Length + 1) * 2;
            return start;
        }

        public static Win32Exception NewWin32Exception(int error, string function) =>
            new Win32Exception(error, function + ": " + new Win32Exception(error).Message);
    }

    public static partial class NativeMethods
    {
        public const int TRUE = 1;
        public const int FALSE = 0;
        public const int CR_SUCCESS = 0;
        public const int ERROR_FILE_NOT_FOUND = 2;
        public const int SPDRP_DEVICEDESC = 0x0;
        public const int SPDRP_CLASSGUID = 0x8;
        public const int SPDRP_FRIENDLYNAME = 0xC;
    }
}
