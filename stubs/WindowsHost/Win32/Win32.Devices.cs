// Stand-in for the Windows device installation functions (setupapi, cfgmgr32) and SHLoadIndirectString (shlwapi) that the scanners call through Win32, answering from the machine folder.
using System;
using System.Runtime.InteropServices;
using System.Text;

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

        public static IntPtr SetupDiGetClassDevsExA(IntPtr classGuid, IntPtr enumerator, int hwndParent, int flags, int deviceInfoSet, string machineName, IntPtr reserved) => throw new NotImplementedException();
        public static int SetupDiEnumDeviceInfo(IntPtr deviceInfoSet, int memberIndex, ref SP_DEVINFO_DATA deviceInfoData) => throw new NotImplementedException();
        public static int SetupDiGetDeviceInstanceIdA(IntPtr deviceInfoSet, ref SP_DEVINFO_DATA deviceInfoData, IntPtr deviceInstanceId, int deviceInstanceIdSize, ref int requiredSize) => throw new NotImplementedException();
        public static int SetupDiGetDeviceRegistryPropertyA(IntPtr deviceInfoSet, ref SP_DEVINFO_DATA deviceInfoData, int property, ref int propertyRegDataType, IntPtr propertyBuffer, int propertyBufferSize, ref int requiredSize) => throw new NotImplementedException();
        public static int CM_Get_DevNode_Status(ref int status, ref int problemNumber, int devInst, int flags) => throw new NotImplementedException();
        public static int SHLoadIndirectString(string source, StringBuilder outBuffer, int outBufferSize, IntPtr reserved) => throw new NotImplementedException();
    }
}
