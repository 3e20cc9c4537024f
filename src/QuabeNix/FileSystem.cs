using System;
using System.IO;
using QuabeNix.Units;

namespace QuabeNix
{
    public static class FileSystem
    {
        public static bool SafeFileExists(string fileName)
        {
            try
            {
                return File.Exists(fileName);
            }
            catch (Exception)
            {
                // Any failure, such as a malformed path or denied access, reads as a missing file.
                return false;
            }
        }

        /// <summary>The file's size such as "1.5 MB", or the error that kept it from being read.</summary>
        public static string SafeGetFileSizeFormatted(string fileName)
        {
            try
            {
                return ByteMeasure.Format(new FileInfo(fileName).Length);
            }
            catch (Exception e)
            {
                // The message stands in place of the size, so callers can show it as it is.
                return e.Message;
            }
        }

        public static bool TryDeleteFile(string fileName)
        {
            try
            {
                // File.Delete does not throw for a missing file, so true also means there was
                // nothing to delete.
                File.Delete(fileName);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>Quotes the program of a command line when its path holds spaces, such as C:\Program Files\A\b.exe /S; a line without .exe stays as it is.</summary>
        public static string AddQuotesToCommandLine(string commandLine)
        {
            var value = commandLine.AsString().Trim();
            // A leading quote means the line is already quoted.
            if (value.IsEmpty() || value.StartsWith("\"", StringComparison.Ordinal))
            {
                return value;
            }
            // The first ".exe" ends the program, so a folder such as "a.exe dir" ends it too
            // early.
            var end = value.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
            var program = end < 0 ? string.Empty : value.Substring(0, end + 4);
            return program.Contains(" ") ? "\"" + program + "\"" + value.Substring(program.Length) : value;
        }
    }
}
