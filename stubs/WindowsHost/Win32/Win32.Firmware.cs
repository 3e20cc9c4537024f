// Stand-in for GetFirmwareType (kernel32) that the scanners call through Win32, answering from the machine folder.
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace QuabeNix
{
    public static partial class Win32
    {
        // --- firmware (kernel32) ---
        public static bool GetFirmwareType(out int firmwareType) => throw new NotImplementedException();
    }
}
