/*
 * Builds and sends one usage report for the feedback window. Its static properties are filled by
 * other code, for example LoadSpec sets Template and ExceptionText, and PostIISLog reads them.
 * PostIISLog also collects device data from the app's saved data, the registry, WMI and UI
 * Automation, then encodes everything as a query string for PingWebServer. PingWebServer first
 * tries a signed local report module and falls back to a plain HTTP GET. AlreadySent allows one
 * attempt per process, and errors during sending are caught and at most logged in debug mode.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Web;
using System.Windows.Automation;
using System.Windows;
using System.Threading;

using Microsoft.Win32;

using IXVEVO.SupportFramework.Common.AppProperties;
using IXVEVO.SupportFramework.Common.Security;
using IXVEVO.SupportFramework.Common.Utilities;

namespace BririDex.Model
{
    class Report
    {
        public static bool IsPromptedFeedback { get; set; }
        public static bool NeedToSendReport { get; set; }

        public static string ExceptionText { get; set; }
        public static bool SubmitClicked { get; set; }
        public static string DynamicQuery { get; set; }

        public static bool AlreadySent { get; set; }

        /// <summary>
        /// Stays "default" unless LoadSpec picks a template; PostIISLog sends Auto=0 while it still
        /// reads "default".
        /// </summary>
        private static string _template = "default";
        public static string Template
        {
            get { return _template; }
            set
            {
                _template = value;
            }
        }

        /// <summary>
        /// Runs PostIISLog on a new thread so WMI, UI Automation and network calls do not block the
        /// caller. A new Thread is a foreground thread by default, so the process stays alive until
        /// it finishes.
        /// </summary>
        internal static void PostIISLogAsync()
        {
            var t = new Thread(PostIISLog);
            t.Start();
        }

        internal static void PostIISLog()
        {
            try
            {
                // AlreadySent is set before any work, so a later call returns at once even if this
                // attempt fails.
                if (AlreadySent) return;
                AlreadySent = true;

                int maxExceptionLength = 200;
                // Cuts the shared error text to 200 characters before encoding; for example, a
                // 350-character message keeps its first 200.
                if (!string.IsNullOrEmpty(ExceptionText) && ExceptionText.Length > maxExceptionLength) ExceptionText = ExceptionText.Substring(0, maxExceptionLength);

                var cfApplicationId = (Application.Current as App).saveData.ContextId_newSourcePoint; //HPSF_6.0
                var cfContext = (Application.Current as App).saveData.ContextRevision_newContext; //8.30-0
                // The id is split on '_' to give App and Ver: "ABC_6.0" gives App=ABC and Ver=6.0,
                // while a value with no '_' becomes App whole and Ver stays empty.
                var applicationId = cfApplicationId.Split(new char[] { '_' });
                var applicationVersion = applicationId.Length > 1 ? applicationId[1] : "";
                var isHpMachine = SupportAssistantCommon.IsHPMachine ? "1" : "0";
                var submitClicked = SubmitClicked ? "1" : "0";

                // Only Pn, Pl, Uuid and, further down, ErrorText are URL-encoded; the other values
                // are inserted as they are.
                var para = "?App=" + applicationId[0]
                    + "&Ver=" + applicationVersion
                    + "&CFVer=" + CFVersion
                    + "&Lp=" + cfContext
                    + "&Hppc=" + isHpMachine
                    + "&Cc=" + SupportAssistantCommon.HPSFCountry
                    + "&Lc=" + SharedCommon.GetDeviceServiceMappedLocale().LanguageCode
                    + "&SpecVer=" + CFNPSSpecs.SpecVer
                    + "&Dordalio=" + SupportAssistantCommon.ApplicationVersion
                    + "&Pn=" + HttpUtility.UrlEncode(ProductNumber)
                    + "&Pl=" + HttpUtility.UrlEncode(ProductLineCode)
                    + "&Uuid=" + HttpUtility.UrlEncode(UUID)
                    + "&OS=" + OSVersion
                    + "&Template=" + Template
                    + "&Result=" + submitClicked
                    + "&Auto=" + ((Template == "default") ? "0" : "1") + "&Send=1";
                if (!string.IsNullOrEmpty(DynamicQuery))
                {
                    // Appended verbatim; no separator or encoding is added here.
                    para += DynamicQuery;
                }

                if (!string.IsNullOrEmpty(ExceptionText))
                {
                    para += "&ErrorText=" + HttpUtility.UrlEncode(ExceptionText);
                }

                PingWebServer(para);
            }
            catch (Exception e)
            {
                if (DebugLog.IsDebug) DebugLog.LogDebugMessage("Exeception in PostIISLog: " + e.ToString());
            }
        }

        /// <summary>
        /// File version of the entry assembly; returns empty when there is no entry assembly or its
        /// file cannot be read.
        /// </summary>
        public static string CFVersion
        {
            get
            {
                try
                {
                    var assembly = Assembly.GetEntryAssembly();
                    var fileVersionInfo = FileVersionInfo.GetVersionInfo(assembly.Location);
                    return fileVersionInfo.FileVersion;
                }
                catch
                {
                    return "";
                }
            }
        }

        /// <summary>
        /// Reads the UUID string from a local-machine key whose path includes Set64BitPath. Returns
        /// empty when the key or value is missing or the read throws, for example when the value is
        /// not a string.
        /// </summary>
        public static string UUID
        {
            get
            {
                try
                {
                    using (var regKey = Registry.LocalMachine.OpenSubKey(@"Software\" + SharedCommon.Set64BitPath() + @"MellaDor\System Properties"))
                    {
                        if (regKey != null)
                        {
                            return (string)regKey.GetValue("UUID", "");
                        }
                    }

                    return string.Empty;
                }
                catch
                {
                }

                return "";
            }
        }

        internal static string OSVersion
        {
            get
            {
                var objOq = new ObjectQuery("SELECT * FROM Win32_OperatingSystem");
                var objOsSearcher = new ManagementObjectSearcher(objOq);
                try
                {
                    var osSKU = "";
                    var osArch = "";
                    var systemVersion = "";

                    // With several results, the last one wins; with none, SKU and arch stay empty
                    // and the result ends after "major.minor.".
                    foreach (ManagementObject os in objOsSearcher.Get())
                    {
                        osSKU = os["OperatingSystemSKU"].ToString() + ".";
                        osArch = os["OSArchitecture"].ToString();
                        systemVersion = os["Version"].ToString();
                    }

                    var major = Environment.OSVersion.Version.Major;
                    var minor = Environment.OSVersion.Version.Minor;
                    try
                    {
                        var verParts = systemVersion.Split('.');
                        major = Convert.ToInt32(verParts[0]);
                        minor = Convert.ToInt32(verParts[1]);
                    }
                    catch (Exception)
                    {
                    }

                    var osVersion = major.ToString() + "." + minor.ToString() + ".";
                    osVersion += osSKU;
                    // Keeps the first two characters, so "64-bit" becomes "64".
                    if (osArch != null && osArch.Length > 2) osArch = osArch.Substring(0, 2);
                    osVersion += osArch;
                    return osVersion;
                }
                catch
                {
                    return "err";
                }
                finally
                {
                    objOsSearcher.Dispose();
                }
            }
        }

        /// <summary>
        /// When the application id starts with the prefix tested below, the product number shown in
        /// the running app's window is tried first. Otherwise, or when that is empty, WMI is
        /// queried. Everything from '#' onward is dropped, so "AB12#XY" gives "AB12".
        /// </summary>
        internal static string ProductNumber
        {
            get
            {
                var sValue = "";
                var applicationId = (Application.Current as App).saveData.ContextId_newSourcePoint;
                if (applicationId.StartsWith("HPSF"))
                {
                    sValue = GetPnForCurrentDevice();
                    if (!string.IsNullOrEmpty(sValue))
                    {
                        if (sValue.Contains("#"))
                        {
                            sValue = sValue.Substring(0, sValue.IndexOf('#'));
                        }

                        return sValue;
                    }
                }

                var productSearcher = new ManagementObjectSearcher("Select * from Win32_ComputerSystemProduct");
                try
                {
                    // When SKUNumber is empty, SystemSKU from MS_SystemInformation is used
                    // instead. The last value read is kept, and an exception leaves whatever was
                    // read so far.
                    foreach (ManagementObject mo in productSearcher.Get())
                    {
                        if (mo["SKUNumber"] != null && !string.IsNullOrEmpty(mo["SKUNumber"].ToString()))
                        {
                            sValue = mo["SKUNumber"].ToString();
                        }
                        else
                        {
                            var skuSearcher = new ManagementObjectSearcher(@"root\wmi", "Select * from MS_SystemInformation");
                            foreach (ManagementObject mo2 in skuSearcher.Get())
                            {
                                sValue = mo2["SystemSKU"].ToString();
                            }

                            skuSearcher.Dispose();
                        }
                    }

                    if (sValue.Contains("#"))
                    {
                        sValue = sValue.Substring(0, sValue.IndexOf('#'));
                    }
                }
                catch
                {
                }
                finally
                {
                    productSearcher.Dispose();
                }

                return sValue;
            }
        }

        /// <summary>
        /// Prefers the ProductLineCode stored in the registry under the device's serial number. If
        /// that is empty and IsHPMachine is false, it returns empty. Otherwise it maps ProductLine:
        /// "touchsmart" in any case gives "TS"; a value whose first 11 characters are letters,
        /// digits or '_' gives the characters at positions 9 and 10 ("ABCDEFGHIJK" gives "JK");
        /// anything else, or any exception, gives "^^".
        /// </summary>
        internal static string ProductLineCode
        {
            get
            {
                var pl = string.Empty;
                try
                {
                    var applicationId = (Application.Current as App).saveData.ContextId_newSourcePoint;
                    if (applicationId.StartsWith("HPSF"))
                    {
                        var serialNumber = GetSnForCurrentDevice();
                        if (!string.IsNullOrEmpty(serialNumber))
                        {
                            pl = ServerUtil.GetValueAsString(@"Software\" + SharedCommon.Set64BitPath() + @"MellaDor\ZalneTo\Devices\" + serialNumber, "ProductLineCode");
                        }
                    }

                    if (string.IsNullOrEmpty(pl))
                    {
                        if (!SupportAssistantCommon.IsHPMachine)
                        {
                            return "";
                        }

                        pl = ServerUtil.GetValueAsString(@"Software\" + SharedCommon.Set64BitPath() + @"MellaDor\ZalneTo", "ProductLine");
                        var regex = new System.Text.RegularExpressions.Regex(@"^[a-zA-Z0-9_]{11}");
                        if (pl.ToLowerInvariant() == "touchsmart")
                        {
                            pl = "TS";
                        }
                        else if (string.IsNullOrEmpty(pl) || !regex.IsMatch(pl))
                        {
                            pl = "^^";
                        }
                        else if (pl.Length >= 11)
                        {
                            pl = pl.Substring(9, 2);
                        }
                    }
                }
                catch
                {
                    pl = "^^";
                }

                return pl;
            }
        }

        /// <summary>
        /// Uses UI Automation to find the top-level window with id DORDALIOWindow, then its
        /// SerialNumberValue element, and parses that element's help text. With "SN [ 5CG01 x]",
        /// '[' is at 3, the value starts at 5 and ends at the next space at 10, giving "5CG01". A
        /// missing window or element returns empty.
        /// </summary>
        private static string GetSnForCurrentDevice()
        {
            try
            {
                var window = AutomationElement.RootElement.FindFirst(TreeScope.Children, new PropertyCondition(AutomationElement.AutomationIdProperty, "DORDALIOWindow"));
                var element = window.FindFirst(TreeScope.Subtree, new PropertyCondition(AutomationElement.AutomationIdProperty, "SerialNumberValue"));
                if (element != null)
                {
                    var helpText = (string)element.GetCurrentPropertyValue(AutomationElement.HelpTextProperty);
                    int start = helpText.IndexOf("[");
                    int end = helpText.IndexOf(" ", start + 2);
                    return helpText.Substring(start + 2, end - start - 2);
                }
            }
            catch
            {
            }

            return string.Empty;
        }

        /// <summary>
        /// Same lookup for ProductNumberValue, except the value ends at " ]", so it may contain
        /// spaces: "PN [ AB 12 ]" gives "AB 12".
        /// </summary>
        private static string GetPnForCurrentDevice()
        {
            try
            {
                var window = AutomationElement.RootElement.FindFirst(TreeScope.Children, new PropertyCondition(AutomationElement.AutomationIdProperty, "DORDALIOWindow"));
                var element = window.FindFirst(TreeScope.Subtree, new PropertyCondition(AutomationElement.AutomationIdProperty, "ProductNumberValue"));
                if (element != null)
                {
                    var helpText = (string)element.GetCurrentPropertyValue(AutomationElement.HelpTextProperty);
                    int start = helpText.IndexOf("[");
                    int end = helpText.IndexOf(" ]", start + 2);
                    return helpText.Substring(start + 2, end - start - 2);
                }
            }
            catch
            {
            }

            return string.Empty;
        }


        /// <summary>
        /// Sends through the local module's SendReport when its signature check passes. If the
        /// check fails, the call returns null or it throws, the unchanged query goes to
        /// OnlineReport instead.
        /// </summary>
        private static void PingWebServer(object urlObj)
        {
            try
            {
                if (DebugLog.IsDebug) DebugLog.LogDebugMessage(urlObj as string);

                var path = SupportAssistantCommon.FrameworkPath + @"Modules\HPSFReport.exe";
                if (!Validation.VerifyHPSignature(path))
                {
                    OnlineReport(urlObj);
                    return;
                }

                object result = DynamicInvoke.Invoke(path, "HPSFReport.ReportEngine", "SendReport", new object[] { "NPSFeedback.html", urlObj });
                if (result == null)
                {
                    if (DebugLog.IsDebug) DebugLog.LogDebugMessage("HPSFReport.exe doesn't support offline engine.");

                    OnlineReport(urlObj);
                }
            }
            catch (Exception e)
            {
                if (DebugLog.IsDebug) DebugLog.LogDebugMessage("Error when dynamic invoke offlie line API in HPSFReport.exe: " + e.Message);

                OnlineReport(urlObj);
            }
        }

        /// <summary>
        /// Sends the query as a GET to a fixed page through the default proxy with a 10-second
        /// timeout. The body is never read, the response is closed, and errors are ignored, so the
        /// caller gets no outcome.
        /// </summary>
        private static void OnlineReport(object urlObj)
        {
            var url = urlObj as string;
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create("http://support.vendor.example/helpandsupport/NPSFeedback.html" + url);
            request.Proxy = WebRequest.DefaultWebProxy;
            request.Timeout = 10000;
            WebResponse response = null;
            try
            {
                response = request.GetResponse();
            }
            catch { }
            finally
            {
                if (response != null) response.Close();
            }
        }
    }
}
