using System;
using System.Resources;
using Microsoft.Win32;
using IXVEVO.SupportFramework.Common.AppProperties;
using IXVEVO.SupportFramework.Common.Security;

namespace InstallDORDALIO
{
    /// <summary>
    /// Paths, translations and checks the post-install work shares.
    /// </summary>
    class InstallUtils
    {
        private readonly ResourceManager translations = new ResourceManager("InstallDORDALIO.Translations", typeof(InstallUtils).Assembly);

        internal static bool IsWin10()
        {
            return HelpAndSupport.IsWin10();
        }

        internal static bool verifyHPSignature(string path)
        {
            return Validation.VerifyHPSignature(path);
        }

        internal string getResourceTranslation(string key)
        {
            return translations.GetString(key);
        }

        /// <summary>
        /// The support framework's folder, ending with a backslash.
        /// </summary>
        internal string getMainAppPath()
        {
            return SupportAssistantCommon.MainAppPath;
        }

        /// <summary>
        /// The system manufacturer the BIOS reports.
        /// </summary>
        internal string GetManufacturer()
        {
            using (RegistryKey bios = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\BIOS"))
            {
                return bios == null ? "" : Convert.ToString(bios.GetValue("SystemManufacturer", ""));
            }
        }
    }
}
