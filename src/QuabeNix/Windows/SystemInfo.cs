using System;

namespace QuabeNix.Windows
{
    public static class SystemInfo
    {
        public static bool Is64Bit => Environment.Is64BitOperatingSystem;

        /// <summary>Whether Windows runs on ARM64, as it names its processor architecture.</summary>
        public static bool IsArm64 => string.Equals(Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE"), "ARM64", StringComparison.OrdinalIgnoreCase);
    }
}
