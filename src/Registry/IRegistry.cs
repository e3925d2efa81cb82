using Microsoft.Win32;

namespace Melmeto.CloudSignatureUpdateAgent.Registry
{
    /// <summary>
    /// Reads and writes the Windows registry, in the registry view of this process.
    /// </summary>
    internal interface IRegistry
    {
        bool KeyExists(RegistryHive hive, string keyPath);

        /// <summary>
        /// The names of the key's subkeys; empty when the key does not exist.
        /// </summary>
        string[] GetSubKeyNames(RegistryHive hive, string keyPath);

        /// <summary>
        /// The value, or null when the key or the value does not exist.
        /// </summary>
        object GetValue(RegistryHive hive, string keyPath, string valueName);

        /// <summary>
        /// Sets the value, creating the key where it is missing.
        /// </summary>
        void SetValue(RegistryHive hive, string keyPath, string valueName, object value, RegistryValueKind kind);

        /// <summary>
        /// Deletes the value; a missing key or value is left as it is.
        /// </summary>
        void DeleteValue(RegistryHive hive, string keyPath, string valueName);
    }
}
