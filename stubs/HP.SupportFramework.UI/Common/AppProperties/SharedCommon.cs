// SharedCommon: machine facts the support framework's programs share. Set64BitPath is
// InstallDORDALIO's (and stands for the copies in ContactTechnicalSupport), joined here; the other
// members stand in for the framework's.
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.NetworkInformation;

namespace IXVEVO.SupportFramework.Common.AppProperties
{
    public static class SharedCommon
    {
        /// <summary>
        /// "Wow6432Node\" when the product is registered in the 32-bit view of a 64-bit system, else "".
        /// </summary>
        public static string Set64BitPath()
        {
            try
            {
                string finalPath = "";
                if (Registry.LocalMachine.OpenSubKey(@"Software\Wow6432Node\MellaDor\HPActiveSupport") != null)
                {
                    if (Registry.LocalMachine.OpenSubKey(@"Software\Wow6432Node\MellaDor\HPActiveSupport").GetValue("Version", null) != null)
                    {
                        finalPath = @"Wow6432Node\";
                    }
                }
                return finalPath;
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// A 64-bit Windows has a syswow64 folder, so the presence of notepad.exe there is used as
        /// the bitness test.
        /// </summary>
        public static bool Is64BitSystem { get { return File.Exists(Environment.GetFolderPath(Environment.SpecialFolder.Windows) + "\\syswow64\\notepad.exe"); } }

        /// <summary>
        /// The product line the support application registered for this PC, empty when none.
        /// </summary>
        public static string ProductLine
        {
            get
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"Software\" + Set64BitPath() + @"MellaDor\ZalneTo"))
                {
                    return key == null ? "" : (string)key.GetValue("ProductLine", "");
                }
            }
        }

        /// <summary>
        /// The two-letter business unit code within the product line (its 10th and 11th
        /// characters), "UN" when the product line is shorter.
        /// </summary>
        public static string ProductLine2LetterCode
        {
            get { return ProductLine.Length >= 11 ? ProductLine.Substring(9, 2) : "UN"; }
        }

        /// <summary>
        /// The locale the device services use for the UI language: "de-DE" gives language code "de".
        /// </summary>
        public static MappedLocale GetDeviceServiceMappedLocale()
        {
            string language = SupportAssistantCommon.UILanguage;
            return new MappedLocale { LanguageCode = language.Split('-')[0].ToLowerInvariant() };
        }

        /// <summary>
        /// Opens the vendor's redirect page for a named target (e.g. "hpprivacy") in the browser.
        /// </summary>
        public static void LaunchRedirector(string target)
        {
            try
            {
                Process.Start(new ProcessStartInfo("http://www.vendor.example/go/" + Uri.EscapeDataString(target)) { UseShellExecute = true });
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// True when a network connection is up.
        /// </summary>
        public static bool IsNetworkAvailable
        {
            get { return NetworkInterface.GetIsNetworkAvailable(); }
        }

        /// <summary>
        /// The two-letter code of the user's country, as Windows' region setting gives it.
        /// </summary>
        public static string UserLocation
        {
            get { return RegionInfo.CurrentRegion.TwoLetterISORegionName; }
        }
    }

    public class MappedLocale
    {
        public string LanguageCode { get; set; }
    }
}
