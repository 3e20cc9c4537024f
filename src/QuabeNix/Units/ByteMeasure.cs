/*
 * Defines binary byte measures and formats a byte count with the largest measure it reaches.
 */
using System.Globalization;

namespace QuabeNix.Units
{
    public sealed class ByteMeasure
    {
        public static readonly ByteMeasure Byte = new ByteMeasure("bytes", 1);
        public static readonly ByteMeasure Kilobyte = new ByteMeasure("KB", 1024);
        public static readonly ByteMeasure Megabyte = new ByteMeasure("MB", 1024 * 1024);
        public static readonly ByteMeasure Gigabyte = new ByteMeasure("GB", 1024 * 1024 * 1024);

        ByteMeasure(string symbol, long size)
        {
            Symbol = symbol;
            Size = size;
        }

        public string Symbol { get; }

        public long Size { get; }

        /// <summary>The size in the largest measure it fills at least once, such as "1.5 MB".</summary>
        public static string Format(long bytes)
        {
            // Measures are tried from the largest down. Example: 1,572,864 bytes first reaches
            // Megabyte, and 1572864 / 1048576 = 1.5, giving "1.5 MB". Counts below 1024, including
            // negative ones, are written as plain bytes.
            foreach (var measure in new[] { Gigabyte, Megabyte, Kilobyte })
            {
                if (bytes >= measure.Size)
                {
                    // The format 0.# keeps at most one rounded decimal, so 1,100 bytes gives
                    // 1.074, shown as "1.1 KB".
                    return ((double)bytes / measure.Size).ToString("0.#", CultureInfo.InvariantCulture) + " " + measure.Symbol;
                }
            }
            return bytes.ToString(CultureInfo.InvariantCulture) + " " + Byte.Symbol;
        }
    }
}
