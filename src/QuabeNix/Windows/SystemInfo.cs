using System;
using System.Runtime.InteropServices;

namespace QuabeNix.Windows
{
    public static class SystemInfo
    {
        /// <summary>
        /// This is true also for a 32-bit process on 64-bit Windows.
        /// </summary>
        public static bool Is64Bit => Environment.Is64BitOperatingSystem;

        /// <summary>
        /// Whether Windows runs on ARM64, also for an emulated x64 or x86 build: the architecture of Windows itself, or as it names
        /// its processor architecture (to an emulated x86 process in PROCESSOR_ARCHITEW6432).
        /// </summary>
        public static bool IsArm64 => OperatingSystem.IsWindows() && RuntimeInformation.OSArchitecture == Architecture.Arm64 ||
            string.Equals(Environment.GetEnvironmentVariable("PROCESSOR_ARCHITEW6432") ?? Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE"), "ARM64", StringComparison.OrdinalIgnoreCase);
    }
}
