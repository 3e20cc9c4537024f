/*
 * Turns a wildcard path pattern into an anchored, case-insensitive regular expression, one
 * character at a time.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace QuabeNix
{
    public static class RegexExtensions
    {
        /// <summary>
        /// A whole-path, case-insensitive pattern: <c>*</c> matches within one folder or key, <c>**</c> across any depth,
        /// <c>?</c> one character.
        /// </summary>
        public static Regex FileSystemPattern(this string pattern)
        {
            var text = new StringBuilder("^");
            for (var i = 0; i < pattern.Length; i++)
            {
                // A pair of stars is tested before a single star: it becomes .* and i skips the
                // second star. Example: HKLM\**\Run gives ^HKLM\\.*\\Run$.
                if (pattern[i] == '*' && i + 1 < pattern.Length && pattern[i + 1] == '*')
                {
                    text.Append(".*");
                    i++;
                }
                else if (pattern[i] == '*')
                {
                    // A single * and ? exclude only a backslash, so they never cross a folder or
                    // key boundary. A forward slash is matched like any other character.
                    text.Append(@"[^\\]*");
                }
                else if (pattern[i] == '?')
                {
                    text.Append(@"[^\\]");
                }
                else
                {
                    text.Append(Regex.Escape(pattern[i].ToString()));
                }
            }
            return new Regex(text.Append('$').ToString(), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        }
    }
}
