using System;
using Microsoft.Win32;

namespace IxviVex
{
    /// <summary>
    /// Reads values from the Windows registry.
    /// </summary>
    public class clsRegistry
    {
        /// <summary>
        /// The text of a value under the key of the given hive, or null when the key or value is missing.
        /// </summary>
        public string GetStringValue(RegistryKey hive, string key, string valueName)
        {
            try
            {
                using (RegistryKey k = hive.OpenSubKey(key))
                    return k?.GetValue(valueName)?.ToString();
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
