// Stand-in for GetFirmwareType (kernel32) that the scanners call through Win32, answering from the machine folder:
// the firmware type Windows records at boot in registry.reg, HKLM\SYSTEM\CurrentControlSet\Control value PEFirmwareType
// (dword: 1 BIOS, 2 UEFI); without it the type is FirmwareTypeUnknown (0).
using System;
using Microsoft.Win32;

namespace QuabeNix
{
    public static partial class Win32
    {
        // --- firmware (kernel32) ---
        public static bool GetFirmwareType(out int firmwareType)
        {
            firmwareType = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control", "PEFirmwareType", null) is int value ? value : 0;
            return true;
        }
    }
}
