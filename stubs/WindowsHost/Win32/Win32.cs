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
