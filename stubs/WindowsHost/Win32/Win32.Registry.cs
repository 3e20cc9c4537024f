// Stand-in for the Windows API registry functions (advapi32 RegOpenKeyEx, RegEnumKeyEx, RegQueryValueEx,
// RegQueryInfoKey, RegCloseKey) that the scanners call through Win32, over the registry of the machine folder.
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Text;
using System.Threading;
using WindowsHost;

namespace QuabeNix
{
    public static partial class Win32
    {
        public static readonly UIntPtr HKEY_LOCAL_MACHINE = new UIntPtr(0x80000002u);
        public static readonly UIntPtr HKEY_USERS = new UIntPtr(0x80000003u);

        static readonly ConcurrentDictionary<UIntPtr, RegistryNode> OpenKeys = new ConcurrentDictionary<UIntPtr, RegistryNode>();
        static long _lastKey = 0x1000;

        static RegistryNode KeyOf(UIntPtr key)
        {
            if (key == HKEY_LOCAL_MACHINE) return RegistryStore.Hive("HKEY_LOCAL_MACHINE");
            if (key == HKEY_USERS) return RegistryStore.Hive("HKEY_USERS");
            return OpenKeys.TryGetValue(key, out var node) ? node : null;
        }

        /// <summary>
        /// ulOptions and samDesired are ignored here, so no access check is made, unlike Windows,
        /// which can refuse a key with ERROR_ACCESS_DENIED.
        /// </summary>
        public static int RegOpenKeyEx(UIntPtr hKey, string subKey, int ulOptions, int samDesired, out UIntPtr phkResult)
        {
            phkResult = UIntPtr.Zero;
            var parent = KeyOf(hKey);
            if (parent == null)
            {
                return ERROR_INVALID_HANDLE;
            }
            var node = parent.Find(subKey);
            if (node == null)
            {
                return ERROR_FILE_NOT_FOUND;
            }
            phkResult = new UIntPtr((ulong)Interlocked.Increment(ref _lastKey));
            OpenKeys[phkResult] = node;
            return ERROR_SUCCESS;
        }

        public static int RegCloseKey(UIntPtr hKey) => OpenKeys.TryRemove(hKey, out _) ? ERROR_SUCCESS : ERROR_INVALID_HANDLE;

        public static int RegEnumKeyEx(UIntPtr hKey, uint dwIndex, StringBuilder lpName, ref uint lpcchName, IntPtr lpReserved, IntPtr lpClass, IntPtr lpcchClass, out long lpftLastWriteTime)
        {
            lpftLastWriteTime = 0;
            var node = KeyOf(hKey);
            if (node == null)
            {
                return ERROR_INVALID_HANDLE;
            }
            if (dwIndex >= node.Children.Count)
            {
                return ERROR_NO_MORE_ITEMS;
            }
            var child = node.Children[(int)dwIndex];
            if (child.Name.Length >= lpcchName)
            {
                return ERROR_MORE_DATA;
            }
            lpName.Clear().Append(child.Name);
            lpcchName = (uint)child.Name.Length;
            lpftLastWriteTime = child.LastWriteTime.ToFileTimeUtc();
            return ERROR_SUCCESS;
        }

        public static int RegQueryValueEx(UIntPtr hKey, string lpValueName, IntPtr lpReserved, out uint lpType, byte[] lpData, ref uint lpcbData)
        {
            lpType = 0;
            var node = KeyOf(hKey);
            if (node == null)
            {
                return ERROR_INVALID_HANDLE;
            }
            var value = node.Value(lpValueName);
            if (value == null)
            {
                return ERROR_FILE_NOT_FOUND;
            }
            lpType = (uint)Math.Max(0, (int)value.Value.Kind);
            var data = value.Value.Data;
            var room = lpcbData;
            lpcbData = (uint)data.Length;
            if (lpData == null)
            {
                return ERROR_SUCCESS;
            }
            if (room < data.Length)
            {
                return ERROR_MORE_DATA;
            }
            Array.Copy(data, lpData, data.Length);
            return ERROR_SUCCESS;
        }

        public static int RegQueryInfoKey(UIntPtr hKey, StringBuilder lpClass, ref uint lpcClass, IntPtr lpReserved, IntPtr lpcSubKeys, IntPtr lpcMaxSubKeyLen,
            IntPtr lpcMaxClassLen, IntPtr lpcValues, IntPtr lpcMaxValueNameLen, IntPtr lpcMaxValueLen, IntPtr lpcbSecurityDescriptor, ref long lpftLastWriteTime)
        {
            var node = KeyOf(hKey);
            if (node == null)
            {
                return ERROR_INVALID_HANDLE;
            }
            // Only the class and last write time are written here; the subkey, value and length
            // counts that Windows' RegQueryInfoKey returns through the other pointers are left
            // unset.
            lpClass?.Clear();
            lpcClass = 0;
            lpftLastWriteTime = node.LastWriteTime.ToFileTimeUtc();
            return ERROR_SUCCESS;
        }
    }
}
