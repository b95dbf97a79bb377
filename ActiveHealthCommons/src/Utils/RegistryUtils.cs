using IXVEVO.ActiveHealth.Commons.Objects;
using log4net;
using Microsoft.Win32;
using System;
using System.Diagnostics;


namespace IXVEVO.ActiveHealth.Commons.Utils
{
    /// <summary>
    /// Utility to read the registry.
    /// </summary>
    public class RegistryUtils
    {
        /// <summary>
        /// Private variable to hold the logger reference.
        /// </summary>
        private static readonly ILog LOG = LogManager.GetLogger(typeof(RegistryUtils));


        /// <summary>
        /// Reads a key/value pair from the registry.
        /// </summary>
        /// <param name="rootKey">Some RegistryKey value, like Registry.LocalMachine</param>
        /// <param name="subKey">Subkey to go under. This value cannot be null</param>
        /// <param name="keyName">Key name to read. This value cannot be null</param>
        /// <returns>Returns the value under the subkey named keyName</returns>
        public static string ReadValue(RegistryKey rootKey, string subKey, string keyName)
        {
            // Error checks
            if (subKey == null)
            {
                // A null subKey returns null without logging; a null keyName throws inside the try
                // and ends in the catch below.
                return null;
            }

            // Now attempt to get the value
            try
            {
                using (RegistryKey key = rootKey.OpenSubKey(subKey))
                {
                    // Registry value names match case-insensitively, so upper-casing still finds the
                    // value. A missing value gives null, and a non-string value such as a DWORD fails
                    // the cast and is logged.
                    return key == null ? null : (string)key.GetValue(keyName.ToUpper());
                }
            }
            catch (Exception e)
            {
                string err = string.Format("Error reading an entry from the registry {0}.{1}", subKey, keyName);
                LOG.Warn(err, e);
                EventLogUtils.WriteEntryInEvents(err, EventLogEntryType.Warning,WindowsEventCodes.RegistryRead);
                return null;
            }
        }

        /// <summary>
        /// Helper function to check if a subkey exists in the registry
        /// </summary>
        /// <param name="rootKey">A RegistryKey hive, like Registry.LocalMachine</param>
        /// <param name="subKey">The subkey to check</param>
        /// <returns>True if subkey exists.</returns>
        public static bool SubKeyExists(RegistryKey rootKey, string subKey)
        {
            // There is no catch here, so a null subKey or a denied access throws to the caller.
            using (RegistryKey key = rootKey.OpenSubKey(subKey))
            {
                return (key != null);
            }
        }
    }
}
