/*
 * String helpers that tolerate null: most pass their input through AsString, so null acts as empty
 * text. The comparisons differ only in the culture they use.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;

namespace QuabeNix
{
    public static class StringExtensions
    {
        /// <summary>
        /// Whitespace-only text is not empty.
        /// </summary>
        public static bool IsEmpty(this string value) => string.IsNullOrEmpty(value);

        public static bool IsNotEmpty(this string value) => !string.IsNullOrEmpty(value);

        public static string IfEmpty(this string value, string alternative) => value.IsEmpty() ? alternative : value;

        /// <summary>
        /// This compares in the current culture, so results can depend on the user's region; the
        /// Ordinal and Invariant forms below don't.
        /// </summary>
        public static bool EqualsIgnoreCase(this string value, string other) => string.Equals(value, other, StringComparison.CurrentCultureIgnoreCase);

        public static bool EqualsIgnoreCaseOrdinal(this string value, string other) => string.Equals(value, other, StringComparison.OrdinalIgnoreCase);

        public static bool EqualsIgnoreCaseInvariant(this string value, string other) => string.Equals(value, other, StringComparison.InvariantCultureIgnoreCase);

        /// <summary>
        /// Null text contains nothing.
        /// </summary>
        public static bool ContainsIgnoreCase(this string value, string part) => value != null && value.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0;

        public static bool StartsWithIgnoreCase(this string value, string start) => value != null && value.StartsWith(start, StringComparison.OrdinalIgnoreCase);

        /// <summary>The text before the first <paramref name="separator"/>, or all of it.</summary>
        public static string SubstringBefore(this string value, char separator)
        {
            var index = value.AsString().IndexOf(separator);
            // "a=b=c" with '=' gives "a"; null gives "".
            return index < 0 ? value.AsString() : value.Substring(0, index);
        }

        /// <summary>The text after the first <paramref name="start"/>, or all of it.</summary>
        public static string SubstringAfter(this string value, string start) => SubstringAfter(value, start, StringComparison.Ordinal);

        public static string SubstringAfterIgnoreCase(this string value, string start) => SubstringAfter(value, start, StringComparison.OrdinalIgnoreCase);

        static string SubstringAfter(string value, string start, StringComparison comparison)
        {
            var index = value.AsString().IndexOf(start, comparison);
            // "Name: Value" after ": " gives "Value"; null gives "".
            return index < 0 ? value.AsString() : value.Substring(index + start.Length);
        }

        /// <summary>The lines of the text, without their line breaks; empty lines only when asked for.</summary>
        public static IEnumerable<string> SplitLines(this string value, bool includeEmptyLines = false) =>
            value.AsString().Replace("\r\n", "\n").Replace('\r', '\n').Split('\n').Where(item => includeEmptyLines || item.Length > 0);

        /// <summary>
        /// Null items become empty text between the separators.
        /// </summary>
        public static string JoinWith<T>(this IEnumerable<T> values, string separator) => string.Join(separator, values.Select(item => item.AsString()));

        public static string JoinLines<T>(this IEnumerable<T> values) => values.JoinWith(Environment.NewLine);

        public static string UrlEncode(this string value) => WebUtility.UrlEncode(value.AsString());

        /// <summary>
        /// Each byte becomes two upper-case hex digits, so 0x0A, 0xFF with '-' gives "0A-FF".
        /// </summary>
        public static string Base16Encode(this byte[] value, char separator) => value.Select(item => item.ToString("X2", CultureInfo.InvariantCulture)).JoinWith(separator.ToString());

        /// <summary>
        /// Null or empty text counts as ASCII.
        /// </summary>
        public static bool HasOnlyASCII(this string value) => value.AsString().All(item => item < 128);
    }
}
