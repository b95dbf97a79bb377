/*
 * Parses the launch command line of the feedback tool into a PayloadVM and gathers machine facts
 * before any window is built. Application_Startup exits quietly in three cases: another instance
 * is running, fewer than six arguments follow the program path, or the first argument is not the
 * expected key. Otherwise it decodes the arguments, builds the target id string, and works out the
 * brand from WMI, falling back to a registry-and-INI lookup. It then decides whether this is a
 * prompted run. Region and version helpers feed the target id, and Application_Exit posts the
 * report when MainWindow has flagged one.
 */
using System;
using System.Windows;
using IXVEVO.SupportFramework.UI.Utilities;
using BririDex.Model;
using IXVEVO.SupportFramework.Common.Utilities;
using System.Security.Permissions;
using System.IO;
using System.Management;
using System.Windows.Forms;
using System.Diagnostics;
using Microsoft.Win32;
using Microsoft.JScript;
using mshtml;
using IXVEVO.SupportFramework.Common.SystemInformation;
using IXVEVO.SupportFramework.Common.AppProperties;
using System.Net.NetworkInformation;

namespace BririDex
{
    /// <summary>
    /// This app is started with feedback arguments on the command line. It exits if another instance is already running.
    /// The locale sent with the feedback is the UI language of the support application.
    /// </summary>
    public partial class App : System.Windows.Application
    {
        public string _localeId = String.Empty;
        /// <summary>
        /// Holds the same decoded value as saveData.FeedbackType and is read by
        /// MainWindow.SetFeedbackType.
        /// </summary>
        public string _cfFeedbackType2 = String.Empty;
        /// <summary>
        /// Stays at this default unless one of the brand checks in Application_Startup finds the
        /// substring it looks for.
        /// </summary>
        public string _pcBrand = "hp";//Default brand is HP
        public string _modelInfo = String.Empty;
        /// <summary>
        /// The fields from pcTargetId to gbu are building blocks of PcTargetId; each prefix carries
        /// its own ';' separator except osName, which starts the string.
        /// </summary>
        private string pcTargetId = String.Empty;
        private string osName = String.Empty;
        private string region = String.Empty;
        public string _version = String.Empty;
        private string locale = String.Empty;
        private string gbu = String.Empty;

        /// <summary>
        /// Created in Application_Startup only after the argument count and key checks pass.
        /// </summary>
        public Model.PayloadVM saveData;

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            // Logging is set up first so the command line is recorded even for runs that exit on
            // the checks below.
            DebugLog.Init(System.Windows.Forms.Application.ProductName);
            if (DebugLog.IsDebug)
            {
                DebugLog.LogDebugMessage("============Begin " + System.Windows.Forms.Application.ProductName + " v" +
                                     System.Windows.Forms.Application.ProductVersion + "============");
                DebugLog.LogDebugMessage(Environment.CommandLine);
            }

            // A second instance ends here with exit code 0, before any argument is read or any
            // window is shown.
            bool isGARBENO = SingleInstance.isTaskRunning();
            if (isGARBENO)
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("GARBENO is already running");
                }
                Environment.Exit(0);
            }

            string[] args = Environment.GetCommandLineArgs();

            // args[0] is the program path, so seven entries mean six real arguments: the key,
            // feedback type, source id, target id, context id and context revision, read as
            // args[1] to args[6].
            if (args.Length < 7)
            {
                Environment.Exit(0);
                return;
            }
            string sKey = args[1];//HPTCE
            if (sKey != "HPTCE")
            {
                Environment.Exit(0);
                return;
            }
            //Decode the command-line arguments
            saveData = new PayloadVM();
            // Each argument is trimmed and then URI-decoded, so an escape such as %20 in a value
            // becomes a space.
            saveData.FeedbackType = GlobalObject.decodeURI(args[2].Trim());
            _cfFeedbackType2 = GlobalObject.decodeURI(args[2].Trim());
            saveData.SourceId = GlobalObject.decodeURI(args[3].Trim());
            pcTargetId = GlobalObject.decodeURI(args[4].Trim());
            _version = ";Version=" + getHPSFVersion();
            // For SysConfig the target id is replaced by a composed string; e.g. with UI language
            // en-us it reads OS=<os>;Region=NA;Version=<version>;locale=en-us;GBU=<code>.
            if (pcTargetId == "SysConfig")
            {
                osName = "OS=" + getOSName();
                region = ";Region=" + getRegion();

                locale = ";locale=" + SupportAssistantCommon.UILanguage;
                // In this branch the locale id is the UI language itself, the same value that
                // getRegion maps to a region.
                _localeId = SupportAssistantCommon.UILanguage;

                gbu = ";GBU=" + SharedCommon.ProductLine2LetterCode;

                saveData.PcTargetId = osName + region + _version + locale + gbu;
            }
            else
            {
                // Any other target id is sent as given. It is read as "key=value" and the part
                // after the first '=' becomes the locale id; with no '=' the index throws and the
                // locale stays empty.
                saveData.PcTargetId = pcTargetId;
                String[] localeParts = pcTargetId.Split('=');
                try
                {
                    _localeId = localeParts[1];
                }
                catch
                {
                    //do nothing 
                }
            }
            // Read after the target-id branch; args[5] and args[6] become the context fields, and
            // args[6] equal to "-1" marks a prompted run further down.
            saveData.ContextId_newSourcePoint = GlobalObject.decodeURI(args[5].Trim());
            saveData.ContextRevision_newContext = GlobalObject.decodeURI(args[6].Trim());

            string strManufacturer = String.Empty;
            try
            {
                // The WMI Win32_ComputerSystem instance is keyed by the computer name; if the
                // query fails or a property is null, reading it throws, and the catch falls back
                // to the registry-and-INI lookup.
                ManagementObject cimObject = new ManagementObject("Win32_ComputerSystem.Name=\"" + SystemInformation.ComputerName + "\"");
                strManufacturer = cimObject["Manufacturer"].ToString();
                _modelInfo = cimObject["Model"].ToString();
            }
            catch (Exception)
            {
                strManufacturer = GetBrandForCPC();
            }
            // The brand is switched if the substring appears in the manufacturer, then in the
            // model. Only when neither has it is the registry-and-INI value checked, so that
            // lookup can run a second time after a WMI failure.
            if (strManufacturer.ToLower().Contains("presario"))//Compaq
            {
                _pcBrand = "compaq";
            }
            else if (_modelInfo.ToLower().Contains("presario"))
            {
                _pcBrand = "compaq";
            }
            else
            {
                strManufacturer = GetBrandForCPC();
                if (strManufacturer.ToLower().Contains("presario"))//Compaq
                {
                    _pcBrand = "compaq";
                }
            }

            // Both checks can only turn IsPromptedFeedback on, and any exception, such as one from
            // reading the parent process, is swallowed so startup still completes. MainWindow's
            // constructor reads this flag to choose between the hidden browser view and the
            // visible form.
            try
            {
                //handle the prompted feedback from RGC
                if (string.Compare(saveData.ContextRevision_newContext, "-1", true) == 0)
                {
                    // The comparison ignores case, and the whole value must be "-1".
                    Report.IsPromptedFeedback = true;
                }

                //handle self prompted feedback window
                if (!Report.IsPromptedFeedback)
                {
                    // Checked only when the argument did not already mark the run; a parent whose
                    // lowercased name contains the given text also makes the run prompted.
                    Process parent = ProcessExtensions.GetParentProcess(Process.GetCurrentProcess());
                    if (parent != null && parent.ProcessName.ToLowerInvariant().Contains("hpsfreport"))
                        Report.IsPromptedFeedback = true;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns the PCBRAND entry from a file whose path is stored under the default user's
        /// registry hive. The result is "" when the key, value, file or entry is missing, or on any
        /// error, and callers treat "" as no match.
        /// </summary>
        private string GetBrandForCPC()
        {
            string brand = "";
            try
            {
                RegistryKey HPQreg = Registry.Users.OpenSubKey(".DEFAULT\\Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Shell Folders\\HP\\HPQware", false);
                if (HPQreg != null)
                {
                    // GetValue's default of "" turns a missing value into an empty path, which
                    // GetINIValue rejects through File.Exists.
                    string RSFile = System.Convert.ToString(HPQreg.GetValue("RStonePost", ""));

                    brand = GetINIValue(RSFile, "PCBRAND=");
                }
            }
            catch
            {

            }
            return brand;
        }

        /// <summary>
        /// Finds the first case-insensitive occurrence of searchStr and returns the text after it
        /// up to the next carriage return. E.g. contents "PCBRAND=SEDNA\r\n" with searchStr
        /// "PCBRAND=" give position 0 and '\r' at 13, so Substring(8, 13 - 0 - 8) = "SEDNA".
        /// </summary>
        private string GetINIValue(string RSFile, string searchStr)
        {
            string value = "";
            try
            {

                if (File.Exists(RSFile))
                {
                    StreamReader reader = new StreamReader(RSFile);
                    string sContents = reader.ReadToEnd();
                    reader.Close();

                    // The position found in the lowered copy is applied to the original text, so
                    // the returned value keeps its own case; this relies on lowering not changing
                    // the length.
                    string lowerContents = sContents.ToLower();

                    //PCBRAND is defined as PCBRAND=[""|SEDNA|COMPAQ|...]We check for substring value first to avoid finding  pcbrandfilename
                    int pcBrandPos = lowerContents.IndexOf(searchStr.ToLower());

                    // A match at position 0, an entry on the file's first line, is read too.
                    if (pcBrandPos >= 0)
                    {
                        // An entry with no carriage return after it, such as a last line without a
                        // line break or a file using bare line feeds, gives "".
                        int iLinePos = sContents.IndexOf("\r", pcBrandPos);
                        if (iLinePos > 0)
                        {
                            value = sContents.Substring((pcBrandPos + searchStr.Length), iLinePos - pcBrandPos - searchStr.Length);
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            return value;
        }


        private static String getOSName()
        {
            return OSInformation.OSVersionString;
        }

        /// <summary>
        /// Takes the two characters at positions 9 and 10 of the product line; a null string or one
        /// shorter than 11 characters throws and yields "UN".
        /// </summary>
        internal static String getGBU()
        {
            try
            {
                String productLine = SharedCommon.ProductLine;
                return productLine.Substring(9, 2);
            }
            catch
            {
                return "UN";
            }

        }

        /// <summary>
        /// Runs a WQL query against root\&lt;nSpace&gt; on the local machine and returns the
        /// matching objects, or null if building the scope or running the query throws.
        /// </summary>
        private static ManagementObjectCollection wmiCall(String nSpace, String query)
        {
            try
            {
                ManagementScope scope = new ManagementScope("\\\\localhost\\root\\" + nSpace);
                ObjectQuery objectQuery = new ObjectQuery(query);
                ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, objectQuery);
                return searcher.Get();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// When the registry key is missing, OpenSubKey returns null and the call throws. The catch
        /// then builds a default under Program Files, using the 32-bit Program Files folder on
        /// 64-bit systems.
        /// </summary>
        internal static String getAppPath()
        {
            try
            {
                return (String)Registry.LocalMachine.OpenSubKey("Software\\" + SharedCommon.Set64BitPath() + "MellaDor\\HPActiveSupport\\HPSF\\Diags").GetValue("HPSFPath");
            }
            catch
            {
                String programFiles = Environment.GetEnvironmentVariable("programfiles");
                if (SharedCommon.Is64BitSystem)
                {
                    programFiles = Environment.GetEnvironmentVariable("ProgramFiles(x86)");
                }

                return programFiles + "\\MellaDor\\HP Support Framework\\Resources";
            }
        }

        internal static string getHPSFVersion()
        {
            try
            {
                return SupportAssistantCommon.ApplicationVersion;
            }
            catch
            {
                return "0.0.0.0";
            }
        }
        /// <summary>
        /// Maps the UI language to a region code by testing LA, AP, EMEA (returned as "EU") and NA
        /// in that order, and the first match wins. Unknown codes give "UN", and a null language
        /// throws inside the helpers and is caught, also giving "UN". E.g. "FR-CA" is lowered to
        /// "fr-ca" and returns "NA".
        /// </summary>
        internal static string getRegion()
        {
            try
            {
                string locale = SupportAssistantCommon.UILanguage;
                if (isLA(locale)) return "LA";
                if (isAP(locale)) return "AP";
                if (isEMEA(locale)) return "EU";
                if (isNA(locale)) return "NA";
                return "UN";
            }
            catch
            {
                return "UN";
            }
        }
        /// <summary>
        /// Matches whole lowercased language-region codes only, so a bare "es" or a code with
        /// surrounding spaces returns false.
        /// </summary>
        internal static bool isLA(string locale)
        {
            locale = locale.ToLower();
            if (locale=="es-ar"
                || locale == "es-bo"
                || locale == "es-cl"
                || locale == "es-co"
                || locale == "es-cr"
                || locale == "es-do"
                || locale == "es-ec"
                || locale == "es-sv"
                || locale == "es-gt"
                || locale == "es-hn"
                || locale == "es-mx"
                || locale == "es-ni"
                || locale == "es-pa"
                || locale == "es-py"
                || locale == "es-pe"
                || locale == "es-uy"
                || locale == "es-ve"
                || locale == "pt-br")
                return true;
            return false;
        }
        /// <summary>
        /// Uses the same exact-match test as isLA over its own list; getRegion returns "AP" when
        /// this is true.
        /// </summary>
        internal static bool isAP(string locale)
        {
            locale = locale.ToLower();
            if (locale == "en-au"
                || locale == "en-hk"
                || locale == "en-id"
                || locale == "en-my"
                || locale == "en-nz"
                || locale == "en-ph"
                || locale == "en-sg"
                || locale == "en-tw"
                || locale == "en-th"
                || locale == "zh-cn"
                || locale == "zh-hk"
                || locale == "en-in"
                || locale == "ko-kr"
                || locale == "zh-tw"
                || locale == "ja-jp"
                || locale == "ko-kr")
                return true;
            return false;
        }
        /// <summary>
        /// When this is true, getRegion returns "EU" rather than "EMEA".
        /// </summary>
        internal static bool isEMEA(string locale)
        {
            locale = locale.ToLower();
            if (locale == "de-at"
                || locale == "de-de"
                || locale == "de-ch"
                || locale == "da-dk"
                || locale == "es-es"
                || locale == "fi-fi"
                || locale == "fr-be"
                || locale == "fr-fr"
                || locale == "fr-ch"
                || locale == "en-eg"
                || locale == "en-kw"
                || locale == "en-sa"
                || locale == "en-se"
                || locale == "en-ae"
                || locale == "en-gb"
                || locale == "en-ie"
                || locale == "it-it"
                || locale == "it-ch"
                || locale == "ar-eg"
                || locale == "ar-kw"
                || locale == "ar-sa"
                || locale == "ar-ae"
                || locale == "nl-be"
                || locale == "nl-nl"
                || locale == "nb-no"
                || locale == "nn-no"
                || locale == "pt-pt"
                || locale == "sv-se"
                || locale == "tr-tr"
                || locale == "cs-cz"
                || locale == "el-gr"
                || locale == "he-il"
                || locale == "hr-hr"
                || locale == "hu-hu"
                || locale == "pl-pl"
                || locale == "ru-ru"
                || locale == "sk-sk"
                || locale == "sl-si"
                || locale == "sv-se"
                || locale == "tr-tr"
                || locale == "br-bg"
                || locale == "ca-es"
                || locale == "et-ee"
                || locale == "lt-lt"
                || locale == "lv-lv"
                || locale == "ro-ro"
                || locale == "sr-ba"
                || locale == "th-th"
                || locale == "uk-ua")
                return true;
            return false;
        }
        /// <summary>
        /// Checked last in getRegion, so it decides only codes that none of the earlier lists hold.
        /// </summary>
        internal static bool isNA(string locale)
        {
            locale = locale.ToLower();
            if (locale == "en-us"
                || locale == "en-ca"
                || locale == "en-aw"
                || locale == "en-bs"
                || locale == "en-bb"
                || locale == "en-gd"
                || locale == "en-jm"
                    || locale == "en-tt"
                    || locale == "fr-ca")

                return true;
            return false;
        }

        /// <summary>
        /// Posts the report on exit only when it was flagged, for example by MainWindow.OnCloseApp
        /// on the path without a browser view.
        /// </summary>
        private void Application_Exit(object sender, ExitEventArgs e)
        {
            if (Report.NeedToSendReport)
            {
                Report.PostIISLog();
            }
        }
    }
}
