using System;
using System.IO;
using System.Linq;
using System.Text;
using IXVEVO.ActiveHealth.Commons.Properties;
using IXVEVO.ActiveHealth.Commons.Security;

namespace ActiveHealth.Tests.Support
{
    /// <summary>The machine a test runs on: its WMI data, and the hashes the installer registered.</summary>
    public static class Machine
    {
        public const string DefaultWmi = @"{
  ""root\\cimv2"": {
    ""Win32_ComputerSystemProduct"": [ { ""IdentifyingNumber"": ""5CG1234XYZ"", ""UUID"": ""4C4C4544-0042-3510-8052-B4C04F4D3732"" } ],
    ""Win32_ComputerSystem"": [ { ""Model"": ""EliteBook 840"", ""Manufacturer"": ""IXVEVO"", ""TotalPhysicalMemory"": 17179869184 } ],
    ""Win32_BaseBoard"": [ { ""Product"": ""8079"", ""Manufacturer"": ""IXVEVO"" } ]
  },
  ""root\\wmi"": { ""MS_SystemInformation"": [ { ""SystemSKU"": ""3ZH04UT#ABA"" } ] }
}";

        /// <summary>Points the WMI stand-in at this JSON.</summary>
        public static void UseWmi(string json)
        {
            string file = Path.Combine(Path.GetTempPath(), "ah-tests", "wmi-" + Guid.NewGuid().ToString("N") + ".json");
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, json);
            Environment.SetEnvironmentVariable("WMI_STUB_DATA", file);
        }

        /// <summary>Removes what earlier runs left in the program data folder.</summary>
        public static void ClearProgramData()
        {
            foreach (string folder in new[] { ActiveHealthConstants.HistoryFolder, ActiveHealthConstants.AgentStateFolder, Path.Combine(ActiveHealthConstants.CommonDataFolderPath, "JSON Files") })
            {
                if (Directory.Exists(folder))
                {
                    Directory.Delete(folder, true);
                }
            }
        }

        /// <summary>
        /// Writes the hash file as the installer does, with the current hashes of these files, and
        /// has the store read it.
        /// </summary>
        public static void RegisterHashes(params string[] files)
        {
            string entries = string.Join("|", files.Select(f => new FileInfo(f).FullName + ";" + CryptoUtils.HashWithSha512(File.ReadAllBytes(f))));
            Directory.CreateDirectory(ActiveHealthConstants.CommonDataFolderPath);
            File.WriteAllBytes(Path.Combine(ActiveHealthConstants.CommonDataFolderPath, "ssfh.bin"), CryptoUtils.EncryptBytes(Encoding.Unicode.GetBytes(entries)));
            HashStore.Instance.LoadHashesFromFile();
        }
    }
}
