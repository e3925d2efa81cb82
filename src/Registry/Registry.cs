/*
 * Implements the registry interface over RegistryKey. Each method opens the hive's base key in the
 * default view, then opens or creates the subkey, does one operation and disposes the subkey. A
 * missing key gives false, an empty array, null or nothing done, so SetValue is the only method
 * that creates keys.
 */
using System;
using Microsoft.Win32;

namespace Melmeto.CloudSignatureUpdateAgent.Registry
{
    /// <summary>
    /// The registry of this machine, through <see cref="RegistryKey"/>.
    /// </summary>
    internal sealed class Registry : IRegistry
    {
        /// <summary>
        /// RegistryView.Default follows the process's bitness, so a 32-bit process on 64-bit
        /// Windows reads and writes the redirected 32-bit view.
        /// </summary>
        private static RegistryKey OpenBaseKey(RegistryHive hive) => RegistryKey.OpenBaseKey(hive, RegistryView.Default);

        public bool KeyExists(RegistryHive hive, string keyPath)
        {
            using (var key = OpenBaseKey(hive).OpenSubKey(keyPath))
            {
                return key != null;
            }
        }

        public string[] GetSubKeyNames(RegistryHive hive, string keyPath)
        {
            using (var key = OpenBaseKey(hive).OpenSubKey(keyPath))
            {
                return key?.GetSubKeyNames() ?? Array.Empty<string>();
            }
        }

        public object GetValue(RegistryHive hive, string keyPath, string valueName)
        {
            using (var key = OpenBaseKey(hive).OpenSubKey(keyPath))
            {
                return key?.GetValue(valueName);
            }
        }

        public void SetValue(RegistryHive hive, string keyPath, string valueName, object value, RegistryValueKind kind)
        {
            // CreateSubKey opens an existing key for writing or creates every missing level of the
            // path, so the returned key is not null here.
            using (var key = OpenBaseKey(hive).CreateSubKey(keyPath))
            {
                key.SetValue(valueName, value, kind);
            }
        }

        public void DeleteValue(RegistryHive hive, string keyPath, string valueName)
        {
            // The key has to be opened writable, because deleting a value from a read-only key
            // throws.
            using (var key = OpenBaseKey(hive).OpenSubKey(keyPath, writable: true))
            {
                // A missing key is skipped through the null check, and a missing value is ignored
                // because throwOnMissingValue is false.
                key?.DeleteValue(valueName, throwOnMissingValue: false);
            }
        }
    }
}
