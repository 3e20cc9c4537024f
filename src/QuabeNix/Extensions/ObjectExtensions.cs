/*
 * Converts loosely typed values to strings, numbers, booleans, dates, versions and enums. AsString
 * and AsLong are the base: AsInt narrows AsLong, AsBool falls back to it for numbers, and the
 * forms that take a default wrap the nullable ones. Null and DBNull are treated alike throughout,
 * giving empty text or null.
 */
using System;
using System.Globalization;
using System.Management;
using QuabeNix.Reflection;

namespace QuabeNix
{
    /// <summary>
    /// Conversions of loosely typed values (database cells, WMI properties, registry values): null where a value
    /// can't be converted. <see cref="Reflect"/> gives the same conversions with a default instead of null.
    /// </summary>
    public static class ObjectExtensions
    {
        public static Reflected Reflect(this object value) => new Reflected(value);

        public static string AsString(this object value)
        {
            switch (value)
            {
                case null:
                case DBNull _:
                    return string.Empty;
                case string text:
                    return text;
                case IFormattable formattable:
                    // Numbers and dates are written with the invariant culture, so 1.5 gives "1.5"
                    // in any region.
                    return formattable.ToString(null, CultureInfo.InvariantCulture);
                default:
                    return value.ToString();
            }
        }

        public static int? AsInt(this object value)
        {
            var number = value.AsLong();
            // Values outside int's range give null rather than being cut: 3000000000 gives null.
            return number.HasValue && number.Value >= int.MinValue && number.Value <= int.MaxValue ? (int?)number.Value : null;
        }

        public static int AsInt(this object value, int defaultValue) => value.AsInt() ?? defaultValue;

        /// <summary>The number in the text, or 0.</summary>
        public static int AsInt(this string value) => ((object)value).AsInt() ?? 0;

        /// <summary>
        /// The bits are kept, so uint.MaxValue gives -1.
        /// </summary>
        public static int AsInt(this uint value) => unchecked((int)value);

        public static long? AsLong(this object value)
        {
            switch (value)
            {
                case null:
                case DBNull _:
                    return null;
                case bool flag:
                    return flag ? 1 : 0;
                case ulong big:
                    // A ulong above long.MaxValue gives null.
                    return big <= long.MaxValue ? (long?)big : null;
                case string text:
                    text = text.Trim();
                    // Text is tried in order: a plain integer ("42"), hex with a 0x prefix ("0x1F"
                    // gives 31), then a decimal number truncated toward zero ("3.9" gives 3,
                    // "-3.9" gives -3, "1e3" gives 1000).
                    if (long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed))
                    {
                        return parsed;
                    }
                    if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase) &&
                        long.TryParse(text.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out parsed))
                    {
                        return parsed;
                    }
                    return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var real) && real >= long.MinValue && real <= long.MaxValue
                        ? (long?)Math.Truncate(real)
                        : null;
                case IConvertible convertible:
                    try
                    {
                        // Other numeric types go through IConvertible, which rounds rather than
                        // truncates (a double 3.9 gives 4, and 2.5 gives 2). Values that overflow
                        // or can't be converted, such as a DateTime, throw and give null.
                        return convertible.ToInt64(CultureInfo.InvariantCulture);
                    }
                    catch (Exception)
                    {
                        return null;
                    }
                default:
                    return null;
            }
        }

        public static bool? AsBool(this object value)
        {
            switch (value)
            {
                case null:
                case DBNull _:
                    return null;
                case bool flag:
                    return flag;
                case string text:
                    text = text.Trim();
                    // bool.TryParse accepts "true" and "false" in any case.
                    if (bool.TryParse(text, out var parsed))
                    {
                        return parsed;
                    }
                    if (text.EqualsIgnoreCaseInvariant("yes") || text.EqualsIgnoreCaseInvariant("on"))
                    {
                        return true;
                    }
                    if (text.EqualsIgnoreCaseInvariant("no") || text.EqualsIgnoreCaseInvariant("off"))
                    {
                        return false;
                    }
                    // Numeric text decides last: "0" gives false, "2" or "0x1" gives true, and
                    // "maybe" gives null.
                    return text.AsLong() is long number ? number != 0 : (bool?)null;
                default:
                    // Numbers and other convertible values are true when they are non-zero.
                    return value.AsLong() is long other ? other != 0 : (bool?)null;
            }
        }

        public static bool AsBool(this object value, bool defaultValue) => value.AsBool() ?? defaultValue;

        /// <summary>A date from a DateTime, a WMI (DMTF) date string or a plain date string (current culture first).</summary>
        public static DateTime? AsDateTime(this object value)
        {
            switch (value)
            {
                case DateTime date:
                    return date;
                case DateTimeOffset offset:
                    return offset.LocalDateTime;
                // This is a DMTF date from WMI: 25 characters made of 14 digits, a dot, six digits
                // of microseconds and a signed offset in minutes. A conversion error gives null.
                case string text when text.Length == 25 && text[14] == '.' && long.TryParse(text.Substring(0, 14), out _):
                    try
                    {
                        return ManagementDateTimeConverter.ToDateTime(text);
                    }
                    catch (Exception)
                    {
                        return null;
                    }
                case string text:
                    // Plain text comes from Windows' own programs (schtasks), in the user's regional format.
                    return DateTime.TryParse(text, CultureInfo.CurrentCulture, DateTimeStyles.None, out var parsed) ||
                           DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed)
                        ? (DateTime?)parsed
                        : null;
                default:
                    return null;
            }
        }

        /// <summary>Like <see cref="AsDateTime"/>, but a zero date (DateTime.MinValue) is no date either.</summary>
        public static DateTime? AsDateTime0(this object value)
        {
            var date = value.AsDateTime();
            // A zero date counts as missing, like an unset value.
            return date == DateTime.MinValue ? null : date;
        }

        public static DateTime? AsUniversalTime(this DateTime? value) => value?.AsUniversalTime();

        /// <summary>
        /// ToUniversalTime treats an Unspecified kind as local time.
        /// </summary>
        public static DateTime AsUniversalTime(this DateTime value) => value.Kind == DateTimeKind.Utc ? value : value.ToUniversalTime();

        /// <summary>The version in the text, or an empty <c>new Version()</c> when there is none.</summary>
        public static Version AsVersion(this object value)
        {
            // Only the leading digits and dots count. "10.0.19041 build 5" gives 10.0.19041. "7"
            // becomes "7.0", since Version needs two parts. "v2", empty text or more than four
            // parts give 0.0.
            var text = value.AsString().Trim();
            var end = 0;
            while (end < text.Length && (char.IsDigit(text[end]) || text[end] == '.'))
            {
                end++;
            }
            text = text.Substring(0, end).Trim('.');
            if (!text.Contains("."))
            {
                text += ".0";
            }
            return Version.TryParse(text, out var version) ? version : new Version();
        }

        /// <summary>
        /// A null on either side counts as 0.0.
        /// </summary>
        public static bool IsOlderThan(this Version value, Version other) => (value ?? new Version()).CompareTo(other ?? new Version()) < 0;

        /// <summary>
        /// Names match in any case. A number or a flags combination is accepted only when it equals
        /// a defined member, so "5" for a two-member enum gives null.
        /// </summary>
        [CanBeNull]
        public static T? AsEnum<T>(this string value) where T : struct, Enum =>
            Enum.TryParse(value.AsString().Trim(), true, out T result) && Enum.IsDefined(typeof(T), result) ? result : (T?)null;

        public static T AsEnum<T>(this string value, T defaultValue) where T : struct, Enum => value.AsEnum<T>() ?? defaultValue;

        /// <summary>
        /// Both bounds are inclusive.
        /// </summary>
        public static bool IsInRange(this int value, int minimum, int maximum) => value >= minimum && value <= maximum;
    }
}
