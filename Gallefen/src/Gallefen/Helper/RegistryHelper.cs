/*
 * Reads and writes values under the current user's registry hive by full key path, and reports
 * when a key was last written. SetValue and GetLastWriteTime pass the path through SubKeyName,
 * which accepts only HKEY_CURRENT_USER paths and strips that prefix. GetValue hands the full path
 * straight to Registry.GetValue. On Mono the write time comes from the file Mono keeps for the
 * key; elsewhere it comes from the native RegQueryInfoKey call on the open key's handle.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace Gallefen.Helper
{
    /// <summary>
    /// 注册表帮助类，键名使用完整路径，如 HKEY_CURRENT_USER\Software\...。
    /// </summary>
    public static class RegistryHelper
    {
        private const string CurrentUser = "HKEY_CURRENT_USER";

        /// <summary>
        /// 读取注册表值，键或值不存在时返回null。
        /// </summary>
        /// <param name="keyName"></param>
        /// <param name="valueName"></param>
        /// <returns></returns>
        public static object GetValue(string keyName, string valueName)
        {
            return Registry.GetValue(keyName, valueName, null);
        }

        /// <summary>
        /// 写入注册表值，并立即保存该键。
        /// </summary>
        /// <param name="keyName"></param>
        /// <param name="valueName"></param>
        /// <param name="value"></param>
        public static void SetValue(string keyName, string valueName, object value)
        {
            // CreateSubKey opens the key, or creates it along with any missing parents, so a
            // missing key is made rather than reported.
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(SubKeyName(keyName)))
            {
                key.SetValue(valueName, value);
                key.Flush();
            }
        }

        /// <summary>
        /// 获取注册表键的最后写入时间。
        /// </summary>
        /// <param name="keyName"></param>
        /// <returns></returns>
        public static DateTime GetLastWriteTime(string keyName)
        {
            string subKeyName = SubKeyName(keyName);
            // Only Mono defines the type Mono.Runtime, so a non-null result means the code is
            // running on Mono.
            if (Type.GetType("Mono.Runtime") != null)
            {
                // Mono keeps each key as a folder holding values.xml, and has no key handle.
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), ".mono", "registry", "CurrentUser", subKeyName.ToLower().Replace('\\', Path.DirectorySeparatorChar));
                return File.GetLastWriteTime(Path.Combine(dir, "values.xml"));
            }
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(subKeyName))
            {
                if (key == null) throw new ArgumentException("注册表键不存在", "keyName");
                long fileTime;
                // Every out pointer except the last is passed as zero, so Windows fills in nothing
                // but the FILETIME of the last write.
                int error = RegQueryInfoKey(key.Handle, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, out fileTime);
                if (error != 0) throw new System.ComponentModel.Win32Exception(error);
                // FromFileTime turns the UTC FILETIME into local time, the same kind of time
                // File.GetLastWriteTime gives on Mono.
                return DateTime.FromFileTime(fileTime);
            }
        }

        private static string SubKeyName(string keyName)
        {
            if (!keyName.StartsWith(CurrentUser + "\\", StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("仅支持 " + CurrentUser, "keyName");
            // For HKEY_CURRENT_USER\Software\A, the 17-character prefix plus its backslash (18
            // characters) is cut, leaving Software\A.
            return keyName.Substring(CurrentUser.Length + 1);
        }

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        private static extern int RegQueryInfoKey(SafeRegistryHandle hKey, IntPtr lpClass, IntPtr lpcchClass, IntPtr lpReserved, IntPtr lpcSubKeys, IntPtr lpcbMaxSubKeyLen, IntPtr lpcbMaxClassLen, IntPtr lpcValues, IntPtr lpcbMaxValueNameLen, IntPtr lpcbMaxValueLen, IntPtr lpcbSecurityDescriptor, out long lpftLastWriteTime);
    }
}
