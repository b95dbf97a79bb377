using System;
using System.Resources;
using Microsoft.Win32;
using InstallDORDALIO.ActionLogConversion;

namespace InstallDORDALIO
{
    /// <summary>
    /// Paths, translations and checks the post-install work shares.
    /// </summary>
    class InstallUtils
    {
        /// <summary>
        /// The 32-bit program files folder, without a trailing backslash.
        /// </summary>
        internal static string progFilesPath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);

        private readonly ResourceManager translations = new ResourceManager("InstallDORDALIO.Translations", typeof(InstallUtils).Assembly);

        /// <summary>
        /// "Wow6432Node\" when the product is registered in the 32-bit view of a 64-bit system, else "".
        /// </summary>
        internal static string str64RegPath
        {
            get { return PatchSettings.Set64BitPath(); }
        }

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
            return ActionLogCommon.MainAppPath;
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
