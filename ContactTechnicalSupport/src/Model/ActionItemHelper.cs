/*
 * Counts distinct alert and warning titles among active-check issues, leaving out any issue the
 * user has postponed, deleted or installed, or that has failed or is still pending.
 * GetActiveCheckCount loads the issue list and the persistence file once, then asks IsIgnoredIssue
 * about each issue GUID. IsIgnoredIssue in turn uses the retry-limit, failed-file and pending-file
 * helpers, and each of those reloads its XML file on every call. The only shared state is the
 * fixed logs folder path, so each call reflects the files as they are at that moment.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using IXVEVO.SupportFramework.Common.AppProperties;

namespace ContactTechnicalSupport.Model
{
    internal class ActionItemHelper
    {
        /// <summary>
        /// Folder under CommonApplicationData that holds the persistence, failed and pending XML
        /// files; the issue list itself is read from SupportAssistantCommon.LogsPath instead. The
        /// trailing backslash lets file names be appended directly.
        /// </summary>
        private static string _LogsPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\MellaDor\\HP Support Framework\\";

        /// <summary>
        /// Returns "alerts-warnings" as counts of distinct issue titles. For example, two Alert
        /// issues titled A, one Alert titled B and one Warning titled C give "2-1". When
        /// HealthCheckAC.xml does not exist, the result is "0-0".
        /// </summary>
        internal static string GetActiveCheckCount()
        {
            var alertTitles = new System.Collections.Generic.List<string>();
            var warningTitles = new System.Collections.Generic.List<string>();
            if (File.Exists(SupportAssistantCommon.LogsPath + "HealthCheckAC.xml"))
            {
                var activeCheck = new XmlDocument();
                activeCheck.Load(SupportAssistantCommon.LogsPath + "HealthCheckAC.xml");

                XmlDocument persistence = null;
                if (File.Exists(_LogsPath + "HC_Persistance.xml"))
                {
                    persistence = new XmlDocument();
                    persistence.Load(_LogsPath + "HC_Persistance.xml");
                }

                XmlDocument solutions = null;
                if (File.Exists(_LogsPath + "hc_solutions.xml"))
                {
                    solutions = new XmlDocument();
                    solutions.Load(_LogsPath + "hc_solutions.xml");
                }

                // Each ISSUE needs a GUID attribute and a STATUS child, because both are read
                // before any filtering.
                XmlNodeList issues = activeCheck.SelectNodes("HC_ACheck/ISSUE");
                for (int i = 0; i < issues.Count; i++)
                {
                    string guid = issues[i].Attributes["GUID"].Value;

                    string detectionStatus = issues[i].SelectSingleNode("STATUS").InnerText;

                    //ignored or installed or remind me later items are not counted in Active check count.
                    if (!IsIgnoredIssue(guid, persistence, false))
                    {
                        // Only issues with FREEINFO/TYPE reach a list; a Detected issue without it
                        // passes the outer check but adds nothing. FREEINFO/SEVERITY must be
                        // exactly Alert or Warning, and any other or missing severity is dropped.
                        bool isHPA = issues[i].SelectSingleNode("FREEINFO/TYPE") != null;
                        if (detectionStatus == "Detected" || isHPA)
                        {
                            if (isHPA)
                            {
                                if (issues[i].SelectSingleNode("FREEINFO/SEVERITY") != null && issues[i].SelectSingleNode("FREEINFO/SEVERITY").InnerText == "Alert")
                                {
                                    alertTitles.Add(issues[i].SelectSingleNode("FREEINFO/TITLE").InnerText);
                                }
                                else if (issues[i].SelectSingleNode("FREEINFO/SEVERITY") != null && issues[i].SelectSingleNode("FREEINFO/SEVERITY").InnerText == "Warning")
                                {
                                    warningTitles.Add(issues[i].SelectSingleNode("FREEINFO/TITLE").InnerText);
                                }
                            }
                        }
                    }
                }
            }

            // Distinct uses the default ordinal string equality, so titles that differ only in
            // case count separately.
            var distinctAlerts = alertTitles.Distinct();
            var distinctWarnings = warningTitles.Distinct();
            return distinctAlerts.Count() + "-" + distinctWarnings.Count();
        }

        /// <summary>
        /// Returns true when the issue is failed (listed in HPSF_Failed.xml, or retried at least
        /// the retry limit), pending (checked only when includePending is false), or has a
        /// persistence entry that is postponed past today, deleted, or marked
        /// installed-in-postponed-list. When persistanceFile is null, only the failed and pending
        /// checks apply.
        /// </summary>
        private static bool IsIgnoredIssue(string guid, XmlDocument persistanceFile, bool includePending)
        {
            bool isIgnored = false;
            bool isFailed = false;
            bool isProcessing = false;

            // The retry limit comes from the configuration resource, and GetRetryTimes falls back
            // to 3 when that cannot be read.
            var retryTimes = GetRetryTimes();
            var retryLimit = 2;
            if (retryTimes != null)
            {
                retryLimit = retryTimes.Value;
            }
            isFailed = IsFailedIssue(guid) || (GetFailedIssueRetryCount(guid) >= retryLimit);
            if (!includePending)
            {
                isProcessing = IsPendingIssue(guid);
            }


            if (persistanceFile != null)
            {
                if (persistanceFile.DocumentElement.SelectSingleNode("GUID[@Value='" + guid + "']") != null)
                {
                    XmlNode xmlPersNode = persistanceFile.DocumentElement.SelectSingleNode("GUID[@Value='" + guid + "']");

                    DateTimeFormatInfo dateTimeFormat = new System.Globalization.CultureInfo("en-US").DateTimeFormat;
                    // today is midnight of the current local date.
                    DateTime today = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, dateTimeFormat.Calendar);

                    // The Date attribute is parsed with the invariant culture. A missing Date
                    // attribute or an unparsable value throws out through GetActiveCheckCount to
                    // its caller.
                    DateTime storedDate = DateTime.Parse(xmlPersNode.Attributes["Date"].Value, System.Globalization.CultureInfo.InvariantCulture);
                    // Activity is lower-cased so the comparisons below ignore case; a missing or
                    // empty Activity becomes an empty string.
                    var xmlState = (xmlPersNode.Attributes["Activity"] == null || string.IsNullOrEmpty(xmlPersNode.Attributes["Activity"].Value)) ? "" : xmlPersNode.Attributes["Activity"].Value.ToLowerInvariant();
                    if (xmlPersNode.Attributes["Activity"] == null)
                    {
                        // Without an Activity attribute, a date more than five years after today
                        // marks the entry as deleted.
                        if (storedDate > today.AddYears(5))
                        {
                            xmlState = "deleted";
                        }
                    }
                    if (xmlState == "installedinpostponedList".ToLowerInvariant())
                    {
                        if (IsFailedIssue(guid))
                        {
                            isFailed = true;
                        }
                    }

                    // Only the calendar day is compared. A stored date of today, at any hour, is
                    // not ignored, while tomorrow's date keeps the issue hidden until that day
                    // arrives.
                    DateTime storedDay = new DateTime(storedDate.Year, storedDate.Month, storedDate.Day);
                    isIgnored = (storedDay > today || xmlState == "deleted" || xmlState == "installedinpostponedList".ToLowerInvariant());
                }
            }

            return (isIgnored || isFailed) || isProcessing;
        }

        /// <summary>
        /// Reads HPSFRetry from an XML resource embedded in the configuration assembly. Any failure
        /// (no assembly, no resource, a missing MAINTAIN, Analysis or HPSFRetry element, or a
        /// non-numeric value) is caught and gives 3.
        /// </summary>
        private static int? GetRetryTimes()
        {
            try
            {
                string path = "";
                string appPath = IXVEVO.SupportFramework.Common.AppProperties.SupportAssistantCommon.MainAppPath;
                if (!string.IsNullOrEmpty(appPath))
                {
                    path = Path.Combine(appPath, "Resources\\HPSF_Config.dll");
                }
                // When MainAppPath is empty, the assembly is looked for under Program Files (x86),
                // or under Program Files when SharedCommon.Set64BitPath() returns an empty string.
                if (string.IsNullOrEmpty(path))
                {
                    var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
                    if (string.IsNullOrEmpty(SharedCommon.Set64BitPath()))
                    {
                        programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
                    }

                    path = Path.Combine(programFiles, "MellaDor\\HP Support Framework\\Resources\\HPSF_Config.dll");
                }
                // Assembly.LoadFile needs an absolute path, and the loaded assembly stays in the
                // process for the rest of its lifetime.
                var assembly = System.Reflection.Assembly.LoadFile(path);
                Stream stream = assembly.GetManifestResourceStream("HPSF_Config.HPSF_CONFIG.xml");

                StreamReader reader = new StreamReader(stream);
                XmlDocument xmlDocument = new XmlDocument();
                xmlDocument.LoadXml(reader.ReadToEnd());
                reader.Close();
                reader.Dispose();
                stream.Close();
                stream.Dispose();

                XmlNodeList rootNode = xmlDocument.SelectNodes("/HPSF_CONFIG/MAINTAIN");
                // Only the first MAINTAIN element is used. If there is none, the indexer gives
                // null and the next lookup throws into the catch.
                XmlNode rootElement = rootNode[0];
                XmlNode analysisNode = rootElement["Analysis"];

                return Convert.ToInt32(analysisNode["HPSFRetry"].InnerText);
            }
            catch
            { }
            return 3;
        }

        /// <summary>
        /// Returns true when HPSF_Failed.xml exists and its root has a GUID child whose Value
        /// attribute equals strGuid. The file is reloaded on every call.
        /// </summary>
        private static bool IsFailedIssue(string strGuid)
        {
            if (File.Exists(_LogsPath + "HPSF_Failed.xml"))
            {
                XmlDocument failedItemPersistanceFile = new XmlDocument();
                failedItemPersistanceFile.Load(_LogsPath + "HPSF_Failed.xml");

                if (failedItemPersistanceFile.DocumentElement.SelectSingleNode("GUID[@Value='" + strGuid + "']") != null)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the Retry attribute of the GUID's entry in HPSF_Failed.xml. It gives 0 when the
        /// file, the entry or the attribute is missing, or when the value is not an integer.
        /// </summary>
        private static int GetFailedIssueRetryCount(string strGuid)
        {
            try
            {
                if (File.Exists(_LogsPath + "HPSF_Failed.xml"))
                {
                    XmlDocument failedItemPersistanceFile = new XmlDocument();
                    failedItemPersistanceFile.Load(_LogsPath + "HPSF_Failed.xml");

                    if (failedItemPersistanceFile.DocumentElement.SelectSingleNode("GUID[@Value='" + strGuid + "']") != null)
                    {
                        return Convert.ToInt32(failedItemPersistanceFile.DocumentElement.SelectSingleNode("GUID[@Value='" + strGuid + "']").Attributes["Retry"].Value);
                    }
                }
                return 0;
            }
            catch { return 0; }
        }

        /// <summary>
        /// Same lookup as IsFailedIssue, but against HPSF_Pending.xml; a listed GUID counts as
        /// still processing.
        /// </summary>
        private static bool IsPendingIssue(string strGuid)
        {
            if (File.Exists(_LogsPath + "HPSF_Pending.xml"))
            {
                XmlDocument pendingItemPersistanceFile = new XmlDocument();
                pendingItemPersistanceFile.Load(_LogsPath + "HPSF_Pending.xml");

                if (pendingItemPersistanceFile.DocumentElement.SelectSingleNode("GUID[@Value='" + strGuid + "']") != null)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
