/*
 * Builds and sends a one-shot GET report about a support session, using status values that other
 * code places in the static properties beforehand. SendCTSReport first checks for consent:
 * AcceptTermsAndConditions, a CIP.ini flag, or the LMIChatReboot session type.
 * GetCTSReportParameters then assembles the query string from those properties, HKLM registry
 * values and version strings. Building the query also clears the selected device's noCO registry
 * count through the service interface, so it has a side effect beyond reading.
 */
using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using IXVEVO.SupportAssistant.Engine.Contact;
using IXVEVO.SupportFramework.Common.AppProperties;
using IXVEVO.SupportFramework.Common.Utilities;
using IXVEVO.SupportFramework.ServiceManager.Interfaces;
using Microsoft.Win32;
using System.Text.RegularExpressions;

namespace ContactTechnicalSupport.Model
{
    public class IISReport
    {
        /// <summary>
        /// The static report fields below are set by other code before SendCTSReport runs; null or
        /// empty values are left out of the query.
        /// </summary>
        public static bool AcceptTermsAndConditions { get; set; }
        public static string CFStatus { get; set; }
        public static string CFPerf { get; set; }
        public static string ChatStatus { get; set; }
        public static string errMsg { get; set; }
        /// <summary>
        /// Sends a GET request with query parameters and closes the response unread. Any exception,
        /// including a timeout after 10 seconds, is swallowed.
        /// </summary>
        public static void SendCTSReport()
        {
            try
            {
                // GetCIP is evaluated only when AcceptTermsAndConditions is false, because of
                // short-circuiting.
                if (AcceptTermsAndConditions || GetCIP() || UIFeature.CTSType == CTSTypes.LMIChatReboot)
                {
                    string url = "http://reports.example/helpandsupport/cts.html";
                    var ctsParameters = GetCTSReportParameters();

                    if (DebugLog.IsDebug)
                    {
                        DebugLog.LogDebugMessage("[IISReport] [SendCTSReport] IIS report: " + url + ctsParameters, DebugLog.IndentType.None);
                    }
                    
                    WebRequest webRequest = WebRequest.Create(url + ctsParameters);
                    webRequest.Timeout = 10000;
                    // The body is never read. HTTP error statuses raise a WebException, which the
                    // catch below swallows.
                    webRequest.GetResponse().Close();
                }
                else
                {
                    if (DebugLog.IsDebug)
                    {
                        DebugLog.LogDebugMessage("[IISReport] [SendCTSReport] The report won't be sent.", DebugLog.IndentType.None);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Builds "?key=value&amp;...end". Every field is optional, and the trailing "end" absorbs
        /// the last "&amp;". The server's errMsg is URL-encoded.
        /// </summary>
        private static string GetCTSReportParameters()
        {
            StringBuilder ctsParameters = new StringBuilder();
            ctsParameters.Append("?");

            string type = UIFeature.OptionRealType;
            if (!string.IsNullOrEmpty(type))
            {
                ctsParameters.Append("Type=" + type + "&");
            }

            RegistryKey parentKey = Registry.LocalMachine.OpenSubKey(string.Format("Software\\{0}MellaDor\\HPActiveSupport\\HPSF", SharedCommon.Set64BitPath()));
            if (parentKey != null)
            {
                string cc = (string)parentKey.GetValue("Country", "");
                // Country is sent only when it is exactly two ASCII letters: "US" passes, while
                // "USA" or "U1" does not.
                if (!string.IsNullOrEmpty(cc) && cc.Length == 2 && Regex.IsMatch(cc, "^[A-Za-z]+$"))
                {
                    ctsParameters.Append("Cc=" + cc + "&");
                }
            }

            RegistryKey langKey = Registry.LocalMachine.OpenSubKey(string.Format("Software\\{0}MellaDor\\HPActiveSupport\\HPHC", SharedCommon.Set64BitPath()));
            if (langKey != null)
            {
                string lang = (string)langKey.GetValue("Lang", "");
                // Lang is appended as read, with no escaping or format check.
                if (!string.IsNullOrEmpty(lang))
                {
                    ctsParameters.Append("Ll=" + lang + "&");
                }
            }

            string dordalioVer = IXVEVO.SupportFramework.Common.AppProperties.SupportAssistantCommon.ApplicationVersion;
            if (!string.IsNullOrEmpty(dordalioVer))
            {
                ctsParameters.Append("DORDALIOVer=" + dordalioVer + "&");
            }

            // CTSVer is this assembly's four-part version, such as 1.2.3.4.
            string assemblyVer = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
            if (!string.IsNullOrEmpty(assemblyVer))
            {
                ctsParameters.Append("CTSVer=" + assemblyVer + "&");
            }

            if (!string.IsNullOrEmpty(CFStatus))
            {
                ctsParameters.Append("CFStatus=" + CFStatus + "&");
            }

            if (!string.IsNullOrEmpty(CFPerf))
            {
                ctsParameters.Append("CFPerf=" + CFPerf + "&");
            }

            if (!string.IsNullOrEmpty(ChatStatus))
            {
                ctsParameters.Append("ChatStatus=" + ChatStatus + "&");
            }

            if (!string.IsNullOrEmpty(errMsg))
            {
                ctsParameters.Append("errMsg=" + Uri.EscapeDataString(errMsg) + "&");
            }

            RegistryKey deviceKey = Registry.LocalMachine.OpenSubKey(string.Format("Software\\{0}MellaDor\\HPActiveSupport\\Devices\\{1}", SharedCommon.Set64BitPath(), RegistrationInfo.Instance.SelectDeviceSN));
            if (deviceKey != null)
            {
                // The (int) cast needs a DWORD value. Any other type throws into SendCTSReport's
                // catch, and then no report is sent at all.
                int noCO = (int)deviceKey.GetValue("noCO", 0);
                if (noCO > 0)
                {
                    ctsParameters.Append("noCO=" + noCO.ToString() + "&");
                    // The stored count is deleted while the query is being built, before the
                    // request is made, so a later send failure does not bring it back.
                    ServiceInterface.Instance.DeleteNoCO(RegistrationInfo.Instance.SelectDeviceSN);
                }
            }

            ctsParameters.Append("end");

            return ctsParameters.ToString();
        }

        /// <summary>
        /// Returns true only when CIP.ini parses as the integer 1; surrounding whitespace such as a
        /// trailing newline is accepted. A missing file or any read or parse error gives false.
        /// </summary>
        private static bool GetCIP()
        {
            try
            {
                string cipPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\MellaDor\HP Ceement\CIP.ini";
                if (File.Exists(cipPath))
                {
                    return Convert.ToInt32(File.ReadAllText(cipPath, Encoding.UTF8)) == 1;
                }
                return false;
            }
            catch
            {
                return false;
            }
        }
    }
}
