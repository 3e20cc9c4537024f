/*
 * Removes registered and trademark marks from text, both the spelled-out "(R)" and "(TM)" forms
 * and the symbols.
 */
namespace QuabeNix.GalmeVia
{
    using System;

    internal static class Utility
    {
        public static string CleanSpecial(string text)
        {
            return RemoveSubstrings(text, new[] { "(R)", "(TM)", "®", "™" });
        }

        private static string RemoveSubstrings(string text, params string[] substrings)
        {
            foreach (var item in substrings)
            {
                text = text.Replace(item, string.Empty);
                // Replace is case-sensitive, so extra passes also remove forms such as "(r)" and
                // "(tm)".
                text = text.Replace(item.ToUpper(), string.Empty);
                text = text.Replace(item.ToLower(), string.Empty);
            }

            return text;
        }
    }
}
