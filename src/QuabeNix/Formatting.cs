/*
 * Formats a composite string with the invariant culture, so numbers and dates don't follow the
 * machine's locale.
 */
using System.Globalization;

namespace QuabeNix
{
    public static class Formatting
    {
        public static string FormatWith(this string format, params object[] args) => string.Format(CultureInfo.InvariantCulture, format, args);
    }
}
