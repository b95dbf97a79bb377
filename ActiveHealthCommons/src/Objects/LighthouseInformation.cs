using IXVEVO.ActiveHealth.Commons.Properties;
using IXVEVO.ActiveHealth.Commons.Utils;
using Microsoft.Win32;

namespace IXVEVO.ActiveHealth.Commons.Objects
{
    /// <summary>
    /// Whether the Lighthouse (TPM) product is installed beside this one, and the account it is
    /// registered with, as its installer left them in the registry.
    /// </summary>
    public static class LighthouseInformation
    {
        private static string LighthouseRegistryPath => ActiveHealthConstants.MellaDorRegistryPath + @"\Lighthouse";

        public static bool Installed => RegistryUtils.SubKeyExists(Registry.LocalMachine, LighthouseRegistryPath);

        public static string AccountName => RegistryUtils.ReadValue(Registry.LocalMachine, LighthouseRegistryPath, "AccountName");
    }
}
