/*
 * Bit masks for testing Win32_Printer.Attributes with a bitwise AND.
 */
namespace QuabeNix.GalmeVia
{
    /// <summary>Flags of Win32_Printer.Attributes.</summary>
    public static class PrinterAttributes
    {
        public const int Shared = 0x8;
        public const int Local = 0x40;
    }
}
