// SupportAssistantCommon: the support application's properties. MainAppPath, UILanguage and LogsPath
// are InstallDORDALIO's (ActionLogCommon), joined here; the other members stand in for the
// framework's and read what the support application keeps in the registry.
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.Threading;

namespace IXVEVO.SupportFramework.Common.AppProperties
{
    /// <summary>
    /// Path properties all end with a backslash so callers can append file or folder names
    /// directly.
    /// </summary>
    public static class SupportAssistantCommon
    {
        /// <summary>
        /// The 32-bit program files folder, without a trailing backslash.
        /// </summary>
        internal static string progFilesPath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);

        public static string MainAppPath
        {
            get
            {
                return (progFilesPath + "\\MellaDor\\IXVEVO Support Framework\\");
            }
        }
        /// <summary>
        /// Overwritten on every read of UILanguageFromThread; it holds the last culture name seen,
        /// not a cached result.
        /// </summary>
        private static string languageCultureName { get; set; }
        public static string UILanguage
        {
            get
            {
                try
                {
                    // The Set64BitPath() segment is inserted between Software and the vendor key, so
                    // the stored language is read from wherever that segment points.
                    string regpath = @"Software\" + SharedCommon.Set64BitPath() + "MellaDor\\ZalneTo\\BRARONIX";
                    // CreateSubKey opens the key with write access and creates it when absent, so
                    // this getter can fail without administrator rights; the catch then uses the
                    // display culture.
                    RegistryKey regKey = Registry.LocalMachine.CreateSubKey(regpath);
                    // A missing Lang value reads as an empty string, which falls back to the
                    // display culture below.
                    string language = regKey.GetValue("Lang", "").ToString();
                    if (String.IsNullOrEmpty(language))
                    {
                        language = SupportAssistantCommon.UILanguageFromThread;
                    }
                    return language;
                }
                catch
                {
                    return SupportAssistantCommon.UILanguageFromThread;
                }
            }
        }
        public static string UILanguageFromThread
        {
            get
            {
                // The name is lowercased before matching, so the comparisons below use "pt-br",
                // "zh-cn" and so on; an invariant culture gives an empty name and falls through to
                // en-US.
                languageCultureName = Thread.CurrentThread.CurrentUICulture.Name.ToLower();
                if (!String.IsNullOrEmpty(languageCultureName))
                {
                    // Only the two-letter prefix picks the language, so "de-AT" and "de-CH" both
                    // map to de-DE; a name shorter than two characters would throw here rather
                    // than fall back.
                    switch (languageCultureName.Substring(0, 2))
                    {
                        case "ar":
                            return "ar-SA";
                        case "bg":
                            return "bg-BG";
                        // Catalan, Galician and Basque have no own language here and are served
                        // Spanish.
                        case "ca":
                        case "gl":
                        case "eu":
                            return "es-ES";
                        case "pt":
                            // Any Portuguese culture other than Brazil, such as pt-ao, gets
                            // European Portuguese.
                            if (languageCultureName == "pt-br")
                            {
                                return "pt-BR";
                            }
                            return "pt-PT";
                        case "cs":
                            return "cs-CZ";
                        case "da":
                            return "da-DK";
                        case "et":
                            return "et-EE";
                        case "nl":
                            return "nl-NL";
                        case "en":
                            return "en-US";
                        case "fi":
                            return "fi-FI";
                        case "fr":
                            return "fr-FR";
                        case "de":
                            return "de-DE";
                        case "el":
                            return "el-GR";
                        case "he":
                            return "he-IL";
                        case "hr":
                            return "hr-HR";
                        case "hu":
                            return "hu-HU";
                        case "it":
                            return "it-IT";
                        case "ja":
                            return "ja-JP";
                        case "ko":
                            return "ko-KR";
                        case "lt":
                            return "lt-LT";
                        case "lv":
                            return "lv-LV";
                        // The Norwegian variants all collapse to Bokmål.
                        case "nb":
                        case "no":
                        case "nn":
                            return "nb-NO";
                        case "pl":
                            return "pl-PL";
                        case "ro":
                            return "ro-RO";
                        case "ru":
                            return "ru-RU";
                        case "sk":
                            return "sk-SK";
                        case "sl":
                            return "sl-SI";
                        case "sr":
                            return "sr-BA";
                        case "zh":
                            // Chinese cultures not listed, such as zh-sg or zh-mo, fall back to
                            // simplified Chinese.
                            if (languageCultureName == "zh-cn")
                            {
                                return "zh-CN";
                            }
                            if (languageCultureName == "zh-hk")
                            {
                                return "zh-HK";
                            }
                            if (languageCultureName == "zh-tw")
                            {
                                return "zh-TW";
                            }
                            return "zh-CN";
                        case "es":
                            return "es-ES";
                        case "sv":
                            return "sv-SE";
                        case "th":
                            return "th-TH";
                        case "tr":
                            return "tr-TR";
                        case "uk":
                            return "uk-UA";
                        default:
                            return "en-US";
                    }
                }
                return "en-US";
            }
        }
        public static string LogsPath
        {
            get
            {
                return (SupportAssistantCommon.MainAppPath + "Logs\\");
            }
        }

        /// <summary>
        /// The folder the support framework is installed in (its Modules sit below it).
        /// </summary>
        public static string FrameworkPath
        {
            get { return MainAppPath; }
        }

        /// <summary>
        /// The support application's version, as its installer registered it.
        /// </summary>
        public static string ApplicationVersion
        {
            get
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"Software\" + SharedCommon.Set64BitPath() + @"MellaDor\HPActiveSupport"))
                {
                    if (key == null)
                    {
                        throw new InvalidOperationException("The support application is not installed.");
                    }
                    return (string)key.GetValue("Version", "");
                }
            }
        }

        /// <summary>
        /// True for the right-to-left UI languages (Arabic, Hebrew).
        /// </summary>
        public static bool IsBidirectionalLanguage
        {
            get { return UILanguage.StartsWith("ar") || UILanguage.StartsWith("he"); }
        }

        /// <summary>
        /// True when the BIOS names the vendor as the system manufacturer.
        /// </summary>
        public static bool IsHPMachine
        {
            get
            {
                using (RegistryKey bios = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\BIOS"))
                {
                    string manufacturer = bios == null ? "" : Convert.ToString(bios.GetValue("SystemManufacturer", ""));
                    return manufacturer.IndexOf("MellaDor", StringComparison.OrdinalIgnoreCase) >= 0;
                }
            }
        }

        /// <summary>
        /// The country the user chose in the support application, empty when none.
        /// </summary>
        public static string HPSFCountry
        {
            get
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"Software\" + SharedCommon.Set64BitPath() + @"MellaDor\HPActiveSupport\HPSF"))
                {
                    return key == null ? "" : (string)key.GetValue("Country", "");
                }
            }
        }

        /// <summary>
        /// True when the support application runs against its test services (HPSF value TestMode "1").
        /// </summary>
        public static bool IsTestMode
        {
            get
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"Software\" + SharedCommon.Set64BitPath() + @"MellaDor\HPActiveSupport\HPSF"))
                {
                    return key != null && Convert.ToString(key.GetValue("TestMode", "")) == "1";
                }
            }
        }

        /// <summary>
        /// True while Windows' shared speech recognition (sapisvr) runs.
        /// </summary>
        public static bool IsSpeechRecognitionRunning
        {
            get { return Process.GetProcessesByName("sapisvr").Length > 0; }
        }

        /// <summary>
        /// The encrypted registration data the vendor's setup registration left on the machine.
        /// </summary>
        public static string HPSetupRegistrationFilePath
        {
            get { return Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\MellaDor\HP Setup Registration\RegistrationData.xml"; }
        }

        /// <summary>
        /// How the analysis installs updates (the health check's Install value), empty when unset.
        /// </summary>
        public static string AnalysisAutoInstall
        {
            get
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"Software\" + SharedCommon.Set64BitPath() + @"MellaDor\HPActiveSupport\HPHC"))
                {
                    return key == null ? "" : Convert.ToString(key.GetValue("Install", ""));
                }
            }
        }
    }
}
