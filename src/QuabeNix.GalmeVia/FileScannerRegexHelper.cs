/*
 * Matches paths against a file system pattern. MatchesFile tests the whole pattern, while
 * MatchesDir tests only the leading part kept in Substring, or accepts every directory when that
 * part asks for subdirectories.
 */
using System;
using System.Text.RegularExpressions;

namespace QuabeNix.GalmeVia {
    internal class FileScannerRegexHelper {
        private readonly Regex OriginalRegex;
        private readonly Regex SubstringRegex;

        internal FileScannerRegexHelper(string pattern) {
            Original = pattern;
            LastIndex = 0;
            Substring = pattern;

            // This constructor keeps the whole pattern as Substring and looks for '@**' rather
            // than '**'.
            IncludeSubdirectories = Substring.Contains("@**");
            SubstringRegex = Substring.FileSystemPattern();
            OriginalRegex = Original.FileSystemPattern();
        }

        internal FileScannerRegexHelper(string pattern, int startIndex) {
            Original = pattern;
            // Substring runs through the first backslash at or after startIndex. For
            // 'C:\Logs\**\*.txt' with startIndex 3, the backslash is at index 7, so Substring is
            // 'C:\Logs\'. That part has no '**', so directories are tested against it. With no
            // backslash, the whole pattern is used.
            LastIndex = pattern.IndexOf("\\", startIndex, StringComparison.Ordinal);

            if (LastIndex == -1)
            {
                Substring = pattern;
            }
            else
            {
                Substring = pattern.Substring(0, LastIndex + 1);
            }

            IncludeSubdirectories = Substring.Contains("**");
            SubstringRegex = Substring.FileSystemPattern();
            OriginalRegex = Original.FileSystemPattern();
        }

        public bool IncludeSubdirectories { get; private set; }
        public int LastIndex { get; private set; }
        public string Original { get; private set; }
        public string Substring { get; private set; }

        public bool MatchesDir(string dir) {
            return IncludeSubdirectories || SubstringRegex.Match(dir).Success;
        }

        public bool MatchesFile(string fileName) {
            return OriginalRegex.Match(fileName).Success;
        }
    }
}
