/*
 * Reads the registry through Win32 calls on raw handles. OpenSubKey opens a key for reading, and
 * GetSubkeyNames enumerates its children by index until the API reports no more items. GetValue
 * opens a sub key, asks once for the value's size and again for its bytes, converts them by
 * registry type, and closes the sub key in finally. Failures to open or enumerate throw
 * Win32Exception, while a value that can't be queried gives the caller's default.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text;

namespace QuabeNix
{
    /// <summary>Registry reads through the Windows API with raw key handles, so that any hive and view can be read.</summary>
    public static class RegistrySettings
    {
        const int KEY_READ = 0x20019;
        const int ERROR_NO_MORE_ITEMS = 259;
        const int REG_SZ = 1, REG_EXPAND_SZ = 2, REG_BINARY = 3, REG_DWORD = 4, REG_MULTI_SZ = 7, REG_QWORD = 11;

        /// <exception cref="Win32Exception">Error 2 when the key does not exist.</exception>
        public static UIntPtr OpenSubKey(UIntPtr key, string path)
        {
            var result = Win32.RegOpenKeyEx(key, path, 0, KEY_READ, out var subKey);
            if (result != 0)
            {
                throw new Win32Exception(result);
            }
            return subKey;
        }

        public static void CloseKey(UIntPtr key, string hive, string path)
        {
            // Predefined hive handles and a zero handle are skipped, so a hive passed where an
            // opened key is expected stays open for later calls.
            if (key != Win32.HKEY_LOCAL_MACHINE && key != Win32.HKEY_USERS && key != UIntPtr.Zero)
            {
                Win32.RegCloseKey(key);
            }
        }

        public static string[] GetSubkeyNames(UIntPtr key)
        {
            var names = new List<string>();
            for (uint index = 0; ; index++)
            {
                // Each index gets a fresh 256-character buffer. Registry key names are at most 255
                // characters, so it holds any name plus its terminating null. length goes in as
                // the capacity and comes back as the name's length.
                var name = new StringBuilder(256);
                var length = (uint)name.Capacity;
                var result = Win32.RegEnumKeyEx(key, index, name, ref length, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, out _);
                // The index runs from 0 until ERROR_NO_MORE_ITEMS, so a key with no sub keys gives
                // an empty array. Any other nonzero code throws.
                if (result == ERROR_NO_MORE_ITEMS)
                {
                    return names.ToArray();
                }
                if (result != 0)
                {
                    throw new Win32Exception(result);
                }
                names.Add(name.ToString());
            }
        }

        /// <summary>A value of a sub key, or <paramref name="defaultValue"/> when the key has no such value.</summary>
        public static object GetValue(UIntPtr key, string subKeyName, string valueName, object defaultValue)
        {
            // A missing sub key throws here. Only a missing or unreadable value falls back to
            // defaultValue.
            var subKey = OpenSubKey(key, subKeyName);
            try
            {
                uint size = 0;
                // The first call, with null data, only asks for the size in bytes, and the second
                // fills a buffer of that size. If the value grows between the two calls, the
                // second call fails and the default is returned.
                if (Win32.RegQueryValueEx(subKey, valueName, IntPtr.Zero, out var type, null, ref size) != 0)
                {
                    return defaultValue;
                }
                var data = new byte[size];
                if (Win32.RegQueryValueEx(subKey, valueName, IntPtr.Zero, out type, data, ref size) != 0)
                {
                    return defaultValue;
                }
                switch (type)
                {
                    case REG_SZ:
                        // REG_SZ data are UTF-16 with a trailing null, which Text trims.
                        // REG_EXPAND_SZ also has its %VAR% references expanded.
                        return Text(data);
                    case REG_EXPAND_SZ:
                        return Environment.ExpandEnvironmentVariables(Text(data));
                    case REG_MULTI_SZ:
                        // The strings are separated by nulls and ended by an extra null. Dropping
                        // empty entries removes those ends, but also any empty string inside the
                        // list.
                        return Encoding.Unicode.GetString(data).Split('\0', StringSplitOptions.RemoveEmptyEntries);
                    case REG_DWORD:
                        // DWORD and QWORD are read as signed numbers in the machine's byte order,
                        // so a DWORD of all one bits gives -1. Binary and any other type come back
                        // as the raw bytes.
                        return BitConverter.ToInt32(data, 0);
                    case REG_QWORD:
                        return BitConverter.ToInt64(data, 0);
                    default:
                        return data;
                }
            }
            finally
            {
                // Closing in finally releases the handle on every return and when a conversion
                // throws.
                CloseKey(subKey, string.Empty, subKeyName);
            }
        }

        static string Text(byte[] data) => Encoding.Unicode.GetString(data).TrimEnd('\0');
    }
}
