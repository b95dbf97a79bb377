/*
 * Records which registry keys and common data folders used by the InstallDORDALIO tests are
 * missing at construction, and Dispose deletes exactly those, so anything that existed before is
 * left in place. Watch walks each key path upward and queues every missing level until it meets a
 * key that exists. Set and Get are static helpers that write values under the local machine hive
 * and read them from a given hive. Values written into keys that already existed stay after
 * Dispose, and only the keys themselves are removed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace ActiveHealth.Tests.InstallDORDALIO
{
    /// <summary>The helper's tests share Mono's registry, the common data folder and static state.</summary>
    [CollectionDefinition("InstallDORDALIO", DisableParallelization = true)]
    public class InstallDORDALIOCollection { }

    /// <summary>
    /// The places the helper writes on the machine (Mono's registry, CommonApplicationData): what a
    /// test creates there is removed afterwards, what was there before stays.
    /// </summary>
    public sealed class Machine : IDisposable
    {
        public static readonly string CommonData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        /// <summary>
        /// ActionLogTests writes its logs into this folder and reads Devices\ActionLog.xml from it.
        /// </summary>
        public static readonly string SupportFramework = Path.Combine(CommonData, "MellaDor", "IXVEVO Support Framework");

        /// <summary>
        /// Holds hive and subkey pairs to delete, with the deepest level of each watched key first.
        /// </summary>
        private readonly List<KeyValuePair<RegistryKey, string>> createdKeys = new List<KeyValuePair<RegistryKey, string>>();
        /// <summary>
        /// Holds the folders that were missing at construction; Dispose deletes them together with
        /// all their contents.
        /// </summary>
        private readonly List<string> createdFolders = new List<string>();

        public Machine()
        {
            foreach (string key in new[] { @"Software\MellaDor\HPActiveSupport", @"Software\MellaDor\DORDALIOTest", @"Software\Microsoft\Windows\CurrentVersion\OEMInformation",
                @"Software\Microsoft\Assistance", @"Software\Microsoft\Internet Explorer", @"HARDWARE\DESCRIPTION\System\BIOS", @"SYSTEM\CurrentControlSet\services\mssmbios" })
            {
                Watch(Registry.LocalMachine, key);
            }
            Watch(Registry.ClassesRoot, "DORDALIOLauncher");
            // Only a folder that is missing now is recorded, so an existing folder is never
            // deleted, even if a test writes into it.
            foreach (string folder in new[] { SupportFramework, Path.Combine(CommonData, "MellaDor", "Images"), Path.Combine(CommonData, "Microsoft") })
            {
                if (!Directory.Exists(folder))
                {
                    createdFolders.Add(folder);
                }
            }
        }

        /// <summary>Creates the key with the values given as name, value pairs.</summary>
        public static void Set(string key, params object[] values)
        {
            // CreateSubKey also opens an existing key, so Set can add values to keys that Dispose
            // will not remove.
            using (RegistryKey created = Registry.LocalMachine.CreateSubKey(key))
            {
                // The values alternate as name and value, so Set(key, "debug", "True") writes one
                // value named debug, and an odd count throws IndexOutOfRangeException on the last
                // name.
                for (int i = 0; i < values.Length; i += 2)
                {
                    created.SetValue((string)values[i], values[i + 1]);
                }
            }
        }

        public static object Get(RegistryKey root, string key, string name)
        {
            using (RegistryKey opened = root.OpenSubKey(key))
            {
                // Returns null when the key is missing as well as when the value is missing.
                return opened?.GetValue(name);
            }
        }

        /// <summary>
        /// For HARDWARE\DESCRIPTION\System\BIOS with nothing present, the full path and
        /// HARDWARE\DESCRIPTION\System are queued, and the walk stops at the two-level
        /// HARDWARE\DESCRIPTION. A one-level key such as DORDALIOLauncher is checked once, and its
        /// empty parent path ends the loop.
        /// </summary>
        private void Watch(RegistryKey root, string key)
        {
            // Every missing level below the shared ones (Software\MellaDor and the like) is removed
            // again, the deepest first.
            for (string path = key; path == key || path.Split('\\').Length > 2; path = path.Substring(0, Math.Max(path.LastIndexOf('\\'), 0)))
            {
                using (RegistryKey existing = root.OpenSubKey(path))
                {
                    if (existing != null)
                    {
                        // A key that exists has all of its parents, so the walk can stop here.
                        break;
                    }
                }
                // Deeper paths are queued first, so Dispose deletes children before their parents.
                createdKeys.Add(new KeyValuePair<RegistryKey, string>(root, path));
            }
        }

        public void Dispose()
        {
            foreach (var key in createdKeys)
            {
                // Passing false makes a key that is already gone raise no error.
                key.Key.DeleteSubKeyTree(key.Value, false);
            }
            foreach (string folder in createdFolders)
            {
                // A recorded folder that the test never created is skipped.
                if (Directory.Exists(folder))
                {
                    Directory.Delete(folder, true);
                }
            }
        }
    }
}
