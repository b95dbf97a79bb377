/*
 * Builds lists of ActionItem objects from XML logs: update history from hc_softpaqs.xml, message
 * history from hc_solutions.xml, deleted entries from HC_Persistance.xml, and the current scan
 * from HealthCheckAC.xml. History entries get their details by looking up their GUID in two
 * issuelist.xml files and then in HealthCheckAC.xml through GetActionDetailFromIssueList. The scan
 * loader drops issues in GARRIRA_Failed.xml that have reached the retry limit and, while
 * LoadPending is false, issues in GARRIRA_Pending.xml. It then keeps one item per Symptom. Every
 * call rereads its files from disk, and the only values an instance changes are the three issue
 * counters.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.IO;
using System.Xml;
using System.Net.NetworkInformation;
using System.Management;
using System.Diagnostics;
using Microsoft.Win32;
using System.ServiceProcess;
using IXVEVO.SupportFramework.Common.AppProperties;
using System.Runtime.InteropServices;
using System.Windows.Forms;


namespace InstallDORDALIO.ActionLogConversion
{
    /// <summary>
    /// Only reads files; no method here writes to disk. LoadPending must be set before
    /// loadActiveCheckResult is called for it to have any effect.
    /// </summary>
    class ActionsLoader
    {
        /// <summary>
        /// Retry limit read by both GetAppliedUpdates and loadActiveCheckResult. Both fall back to
        /// 2 when it is null, so as written the limit is 3.
        /// </summary>
        private int? _garriraRetryTimes = 3;
        /// <summary>
        /// Raised by one for each Critical item that loadActiveCheckResult builds, and never reset
        /// in this class, so calling that method twice on one instance doubles the count. The count
        /// is taken before duplicate symptoms are filtered out, so it can exceed the number of
        /// Critical items returned.
        /// </summary>
        public int TotalCriticalIssuesCount
        {
            get;
            set;
        }

        /// <summary>
        /// Follows the same rules as TotalCriticalIssuesCount, for items that get Recommended
        /// importance from a SEVERITY of Warning.
        /// </summary>
        public int TotalRecommendedIssuesCount
        {
            get;
            set;
        }

        /// <summary>
        /// Counts Tip items from loadActiveCheckResult. This includes SoftPaq issues with a missing
        /// or unrecognized SEVERITY, which are labeled Tip there. SoftPaq issues with SEVERITY Info
        /// become Optional and are not counted in any total.
        /// </summary>
        public int TotalTipIssuesCount
        {
            get;
            set;
        }

        /// <summary>
        /// While false, loadActiveCheckResult skips any GUID listed in GARRIRA_Pending.xml. While
        /// true, the pending file is never read and pending issues are listed like any others.
        /// </summary>
        public bool LoadPending
        {
            get;
            set;
        }

        /// <summary>
        /// Returns the update history to show, with the kept entries grouped by GUID. It reads at
        /// most the last 51 entries of hc_softpaqs.xml and fills each from the catalog lookup. For
        /// each GUID it then either cuts entries older than the HC_Persistance.xml date or trims
        /// leading attempts by the retry limit. A missing file, or one of five characters or fewer,
        /// gives an empty list.
        /// </summary>
        public List<ActionItem> GetAppliedUpdates()
        {
            List<ActionItem> appliedUpdates = new List<ActionItem>();
            List<ActionItem> updateCollection = new List<ActionItem>();
            // Path of the history read below; the per-GUID cut-off dates and Activity values come
            // from xmlFailedUpdates instead.
            string strFileFailedUpdates = ActionLogCommon.CommonLogPath + "hc_softpaqs.xml"; //Rest instance of log file for failed updates
            XmlDocument xmlFailedUpdates = new XmlDocument();
            xmlFailedUpdates.XmlResolver = null;
            // When HC_Persistance.xml is absent, xmlFailedUpdates stays empty and its
            // DocumentElement is null; the checks below test for that to skip all persistence
            // handling.
            if (File.Exists(ActionLogCommon.CommonLogPath + "HC_Persistance.xml"))
            {
                xmlFailedUpdates.Load(ActionLogCommon.CommonLogPath + "HC_Persistance.xml"); //Load file for failed updates
            }
            // The length test treats a file of five characters or fewer, such as an empty or
            // whitespace-only one, as having no history, so Load is never called on it.
            if (File.Exists(strFileFailedUpdates) && File.ReadAllText(strFileFailedUpdates).Length>5)
            {
                XmlDocument xmlDocument = new XmlDocument();
                xmlDocument.XmlResolver = null;
                xmlDocument.Load(strFileFailedUpdates);
                int updateCount = xmlDocument.DocumentElement.ChildNodes.Count;
                // With _garriraRetryTimes at 3, retryTimes is 3.
                int retryTimes = _garriraRetryTimes == null ? 2 : (int)_garriraRetryTimes;
                for (int i = 0; i < updateCount; i++)
                {
                    // Each child of the root is one install attempt. TITLE, START, RETURNCODE and
                    // the GUID attribute are required, and a missing one throws
                    // NullReferenceException; SIZE is optional and becomes an empty string.
                    string title = xmlDocument.DocumentElement.ChildNodes[i].SelectSingleNode("TITLE").InnerText;
                    string persistanceTime = xmlDocument.DocumentElement.ChildNodes[i].SelectSingleNode("START").InnerText;
                    string returnCode = xmlDocument.DocumentElement.ChildNodes[i].SelectSingleNode("RETURNCODE").InnerText;
                    string guid = xmlDocument.DocumentElement.ChildNodes[i].Attributes["GUID"].Value;
                    string size = xmlDocument.DocumentElement.ChildNodes[i].SelectSingleNode("SIZE") == null ? "" : xmlDocument.DocumentElement.ChildNodes[i].SelectSingleNode("SIZE").InnerText;
                    // Starts from the catalog details for this GUID; the values read from the
                    // history entry then overwrite Symptom, Guid, PersistantTime and SPSize.
                    ActionItem actionItem = GetActionDetailFromIssueList(guid);
                    if (xmlFailedUpdates.DocumentElement != null)
                    {
                        // An Activity stored in HC_Persistance.xml for this GUID is copied onto
                        // the item. GUIDs with no entry keep whatever GetActionDetailFromIssueList
                        // set.
                        XmlNode persistanceNode = xmlFailedUpdates.DocumentElement.SelectSingleNode("GUID[@Value='" + guid + "']");
                        if (persistanceNode != null)
                        {
                            actionItem.Activity = persistanceNode.Attributes["Activity"] == null ? "" : persistanceNode.Attributes["Activity"].Value;
                        }
                    }
                    actionItem.Symptom = title;
                    actionItem.Guid = guid;
                    actionItem.PersistantTime = persistanceTime;
                    actionItem.SPSize = size;
                    // RETURNCODE must be an IssueResult member name or a number; any other text
                    // makes Enum.Parse throw and the whole method fails.
                    ActionItem.IssueResult issueResult = (ActionItem.IssueResult)Enum.Parse(typeof(ActionItem.IssueResult), returnCode);
                    actionItem.Result = issueResult;
                    // Keeps a sliding window: once 51 items are held, the oldest is dropped before
                    // each add, so only the last 51 entries of the file survive. Example: with 60
                    // entries, entries 10 through 60 remain.
                    if (appliedUpdates.Count > 50) 
                    { 
                        appliedUpdates.RemoveAt(0); 
                    }
                    appliedUpdates.Add(actionItem);
                }
                //Read the failed updates and SoftPaqs
                List<String> uniqueUpdates = (from item in appliedUpdates select item.Guid).Distinct().ToList();
                // Each GUID is handled on its own list of attempts, in file order, and whatever is
                // left is appended to the result.
                foreach (string guid in uniqueUpdates)
                {
                    // FindAll returns a new list, so the removals below leave appliedUpdates
                    // untouched.
                    List<ActionItem> updateItems = appliedUpdates.FindAll(o => o.Guid == guid);
                    //GARRIRA Failed Retry
                    if (xmlFailedUpdates.DocumentElement != null && xmlFailedUpdates.DocumentElement.SelectSingleNode("GUID[@Value='" + guid + "']") != null)
                    {
                        // The Date attribute is parsed with the invariant culture. A value that
                        // culture cannot read throws FormatException.
                        string persistanceTime = xmlFailedUpdates.DocumentElement.SelectSingleNode("GUID[@Value='" + guid + "']").Attributes["Date"].Value;
                        DateTime persistanceDate = DateTime.Parse(persistanceTime, CultureInfo.InvariantCulture);
                        // Attempts that started before the persistence Date are dropped and later
                        // ones are kept. Example: a Date at noon with attempts at 09:00 and 15:00
                        // that day leaves only the 15:00 one. ToList copies the matches first,
                        // because removing from updateItems while enumerating it would throw.
                        // Retry trimming is not applied to these GUIDs.
                        updateItems.Where(o => DateTime.Parse(o.PersistantTime, CultureInfo.InvariantCulture) < persistanceDate).
                            ToList().ForEach(o => { updateItems.Remove(o); });
                    }
                    //Collect current SoftPaq information only
                    else
                    {
                        // FindIndex returns the position of the first success, which equals the
                        // number of attempts before it; -1 means no attempt succeeded.
                        int successItemCount = updateItems.FindIndex(0, o => o.Result == ActionItem.IssueResult.SuccessReboot || o.Result == ActionItem.IssueResult.SuccessNoReboot);
                        if (successItemCount >= 0)
                        {
                            // Example with retryTimes 3: attempts F,F,F,F,F,S give index 5, so the
                            // first three are removed and F,F,S remain. Attempts F,F,S give index
                            // 2, so both failures are removed and the list starts at the success.
                            if (successItemCount > retryTimes)
                            {
                                updateItems.RemoveRange(0, retryTimes);
                            }
                            else
                            {
                                updateItems.RemoveRange(0, successItemCount);
                            }
                        }
                        else
                        {
                            // With no success at all, more than retryTimes failures lose only the
                            // first retryTimes. For example, five failures with limit 3 leave two.
                            if (updateItems.Count > retryTimes)
                            {
                                updateItems.RemoveRange(0, retryTimes);
                            }
                            else
                            {
                                // With no success and retryTimes or fewer failures, all of the
                                // GUID's attempts are dropped unless the first is marked
                                // InstalledInPostponedList. This branch runs only when
                                // HC_Persistance.xml has no entry for the GUID, so Activity holds
                                // the value GetActionDetailFromIssueList left. The list cannot be
                                // empty here, because the GUID came from appliedUpdates.
                                if (updateItems.FirstOrDefault().Activity != "InstalledInPostponedList")
                                {
                                    updateItems.RemoveRange(0, updateItems.Count);
                                }
                            }
                        }
                    }
                    updateCollection.AddRange(updateItems);
                }

               
            }
            return updateCollection;
        }

        /// <summary>
        /// Returns message history from hc_solutions.xml, with at most one item per GUID per
        /// calendar day; the first entry found for that day is kept. A missing file gives an empty
        /// list, and an entry without TITLE, START, RETURNCODE or GUID throws.
        /// </summary>
        public List<ActionItem> GetAppliedMessages()
        {
            List<ActionItem> appliedMessages = new List<ActionItem>();
            string strFilename = ActionLogCommon.CommonLogPath + "hc_solutions.xml";
            if (File.Exists(strFilename))
            {
                XmlDocument xmlDocument = new XmlDocument();
                xmlDocument.XmlResolver = null;
                xmlDocument.Load(strFilename);
                int messageCount = xmlDocument.DocumentElement.ChildNodes.Count;
                for (int i = 0; i < messageCount; i++)
                {
                    string title = xmlDocument.DocumentElement.ChildNodes[i].SelectSingleNode("TITLE").InnerText;
                    string persistanceTime = xmlDocument.DocumentElement.ChildNodes[i].SelectSingleNode("START").InnerText;
                    string returnCode = xmlDocument.DocumentElement.ChildNodes[i].SelectSingleNode("RETURNCODE").InnerText;
                    string guid = xmlDocument.DocumentElement.ChildNodes[i].Attributes["GUID"].Value;
                    ActionItem actionItem = GetActionDetailFromIssueList(guid);
                    actionItem.Symptom = title;
                    actionItem.Guid = guid;
                    actionItem.PersistantTime = persistanceTime;
                    // Overrides whatever type GetActionDetailFromIssueList chose, so every item
                    // from this file is a Message.
                    actionItem.ActionType = ActionItem.ActionTypeEnum.Message;
                    // Only the exact text 0 counts as success; any other text, including 00 or an
                    // empty value, is recorded as FailUnknownReturnCode.
                    if (returnCode == "0")
                    {
                        actionItem.Result = ActionItem.IssueResult.SuccessNoReboot;
                    }
                    else
                    {
                        actionItem.Result = ActionItem.IssueResult.FailUnknownReturnCode;
                    }
                    // START must parse under the invariant culture, or the method throws.
                    DateTime messageDate = DateTime.Parse(persistanceTime, CultureInfo.InvariantCulture);
                    //if the message item has been added before, it will not be added again
                    List<ActionItem> sameDayMessages = appliedMessages.FindAll(o => o.Guid == guid).FindAll(o => DateTime.Parse(o.PersistantTime, CultureInfo.InvariantCulture).Date == messageDate.Date);
                    if (sameDayMessages.Count == 0)
                    {
                        appliedMessages.Add(actionItem);
                    }
                }
            }
            return appliedMessages;
        }

        /// <summary>
        /// Returns the HC_Persistance.xml entries whose Activity is deleted in any letter case,
        /// each filled from the catalog lookup. Every entry needs Date and Value attributes even
        /// when it is not kept; Activity, Title and Size are optional.
        /// </summary>
        public List<ActionItem> GetDeletedActions()
        {
            List<ActionItem> deletedActions = new List<ActionItem>();
            string strFileFalseAlert = ActionLogCommon.CommonLogPath + "HC_Persistance.xml";

            if (File.Exists(strFileFalseAlert))
            {
                XmlDocument xmlDocument = new XmlDocument();
                xmlDocument.XmlResolver = null;
                xmlDocument.Load(strFileFalseAlert);
                int deletedActionsCount = xmlDocument.DocumentElement.ChildNodes.Count;

                for (int i = 0; i < deletedActionsCount; i++)
                {
                    string actionTime = xmlDocument.DocumentElement.ChildNodes[i].Attributes["Date"].Value;
                    string guid = xmlDocument.DocumentElement.ChildNodes[i].Attributes["Value"].Value;
                    string activity = xmlDocument.DocumentElement.ChildNodes[i].Attributes["Activity"] == null ? "" : xmlDocument.DocumentElement.ChildNodes[i].Attributes["Activity"].Value;
                    string title = xmlDocument.DocumentElement.ChildNodes[i].Attributes["Title"] == null ? string.Empty : xmlDocument.DocumentElement.ChildNodes[i].Attributes["Title"].Value;
                    string size = xmlDocument.DocumentElement.ChildNodes[i].Attributes["Size"] == null ? string.Empty : xmlDocument.DocumentElement.ChildNodes[i].Attributes["Size"].Value;

                    ActionItem actionItem = GetActionDetailFromIssueList(guid);
                    actionItem.Guid = guid;
                    actionItem.PersistantTime = actionTime;
                    actionItem.Activity = activity;
                    actionItem.SPSize = size;
                    // A Title in the persistence entry replaces the catalog symptom; an empty or
                    // missing Title leaves the catalog value.
                    if (!string.IsNullOrEmpty(title))
                    {
                        actionItem.Symptom = title;
                    }

                    DateTime actionDate = DateTime.Parse(actionTime, CultureInfo.InvariantCulture);

                    // ToLower makes the test case-insensitive, so Deleted and DELETED both match.
                    // Entries with any other Activity, such as Postponed, are skipped.
                    if (activity.ToLower() == "deleted")
                    {
                        deletedActions.Add(actionItem);
                    }
                }
            }
            return deletedActions;
        }

        /// <summary>
        /// Looks up the GUID in objects\issuelist.xml first. It falls back to
        /// product_line\issuelist.xml only when the first file is absent or has no match, and
        /// returns null when neither has an ISSUELIST/ISSUE with that GUID attribute. Both files
        /// are reloaded on each call.
        /// </summary>
        private XmlNode GetNodeFromIssueList(string guid)
        {
            // ActiveCheckPath is joined by plain concatenation, so it must already end with a path
            // separator.
            string strIssueListObjFilename = ActionLogCommon.ActiveCheckPath + "objects\\issuelist.xml";
            string strIssueListPlFilename = ActionLogCommon.ActiveCheckPath + "product_line\\issuelist.xml";

            XmlNode node = null;
            if (File.Exists(strIssueListObjFilename))
            {
                XmlDocument xmlDocument = new XmlDocument();
                xmlDocument.XmlResolver = null;
                xmlDocument.Load(strIssueListObjFilename);
                node = xmlDocument.SelectSingleNode("ISSUELIST/ISSUE[@GUID='" + guid + "']");
            }
            if (File.Exists(strIssueListPlFilename) && node == null)
            {
                XmlDocument xmlDocument = new XmlDocument();
                xmlDocument.XmlResolver = null;
                xmlDocument.Load(strIssueListPlFilename);
                node = xmlDocument.SelectSingleNode("ISSUELIST/ISSUE[@GUID='" + guid + "']");
            }
            return node;
        }

        /// <summary>
        /// Searches the direct ISSUE children of the HealthCheckAC.xml root for the GUID, and
        /// returns null when the file or the entry is missing.
        /// </summary>
        private XmlNode GetNodeFromHealthCheckAC(string guid)
        {
            XmlNode node = null;
            if (File.Exists(SupportAssistantCommon.LogsPath + "HealthCheckAC.xml"))
            {
                XmlDocument xmlDocument = new XmlDocument();
                xmlDocument.XmlResolver = null;
                xmlDocument.Load(SupportAssistantCommon.LogsPath + "HealthCheckAC.xml");
                if (xmlDocument.DocumentElement != null && xmlDocument.DocumentElement.SelectSingleNode("ISSUE[@GUID='" + guid + "']") != null)
                {
                    node = xmlDocument.DocumentElement.SelectSingleNode("ISSUE[@GUID='" + guid + "']");
                }
            }
            return node;
        }

        /// <summary>
        /// Returns a new ActionItem described by the catalog entry for the GUID, trying the issue
        /// lists first and HealthCheckAC.xml second. If no entry is found, the item keeps the
        /// values a new ActionItem starts with, and callers fill in the rest. The mapping follows
        /// the per-issue part of loadActiveCheckResult, with the differences noted below.
        /// </summary>
        private ActionItem GetActionDetailFromIssueList(string guid)
        {
            ActionItem actionItem = new ActionItem();
            XmlNode node = GetNodeFromIssueList(guid) ?? GetNodeFromHealthCheckAC(guid);
            if (node != null)
            {
                // AC_Server from the HealthCheckAC.xml root is the host for relative URLRESULT
                // values. Casting a missing attribute to string gives null, which adds nothing
                // when concatenated.
                string strSP = File.Exists(SupportAssistantCommon.LogsPath + "HealthCheckAC.xml") ? (string)System.Xml.Linq.XElement.Load(SupportAssistantCommon.LogsPath + "HealthCheckAC.xml").Attribute("AC_Server") : string.Empty;
                string symptom = string.Empty;
                string additionalinfo = string.Empty;
                string hprelFtpLocation = string.Empty;
                string autoSolution = string.Empty;
                string silentInstallString = string.Empty;
                string actionTime = string.Empty;
                string activity = string.Empty;

                // An issue counts as a SoftPaq when FREEINFO has a TYPE child. This one test
                // decides the extra fields, the Optional importance and the Update type below.
                bool IsSoftpaqIssue = node.SelectSingleNode("FREEINFO/TYPE") != null;

                if (node.SelectSingleNode("FREEINFO/TITLE") != null)
                {
                    symptom = node.SelectSingleNode("FREEINFO/TITLE").InnerText;
                }
                // For SoftPaqs, additional info takes the first non-empty value of DESCRIPTION,
                // ALERT, ADVICE and the title, in that order; non-SoftPaq issues keep it empty.
                if (IsSoftpaqIssue)
                {
                    if (node.SelectSingleNode("FREEINFO/SILENT") != null)
                    {
                        if (node.SelectSingleNode("FREEINFO/SILENT").InnerText != "")
                        {
                            silentInstallString = node.SelectSingleNode("FREEINFO/SILENT").InnerText;
                        }
                        if (autoSolution == "")
                        {
                            autoSolution = node.SelectSingleNode("FREEINFO/SILENT").InnerText;
                        }
                    }
                    if (node.SelectSingleNode("FREEINFO/DESCRIPTION") != null)
                    {
                        additionalinfo = node.SelectSingleNode("FREEINFO/DESCRIPTION").InnerText;
                    }
                    if (string.IsNullOrEmpty(additionalinfo) && node.SelectSingleNode("FREEINFO/ALERT") != null)
                    {
                        additionalinfo = node.SelectSingleNode("FREEINFO/ALERT").InnerText;
                    }
                    if (string.IsNullOrEmpty(additionalinfo) && node.SelectSingleNode("FREEINFO/ADVICE") != null)
                    {
                        additionalinfo = node.SelectSingleNode("FREEINFO/ADVICE").InnerText;
                    }
                    if (string.IsNullOrEmpty(additionalinfo))
                    {
                        additionalinfo = symptom;
                    }
                    // Both markers are set to _UPDATE_ for every SoftPaq, so AutoSolution ends as
                    // _UPDATE_ and the SILENT text remains only in SilentInstallString.
                    // GetActionType reads APInfoUrl to pick Update.
                    hprelFtpLocation = "_UPDATE_";
                    autoSolution = "_UPDATE_";
                }

                actionItem.Guid = guid;
                // actionTime and activity are still empty here, so found issues start with empty
                // PersistantTime and Activity; the history readers set those afterwards.
                actionItem.PersistantTime = actionTime;
                actionItem.Activity = activity;
                actionItem.Symptom = symptom;
                actionItem.AdditionalInfo = additionalinfo;
                actionItem.APInfoUrl = hprelFtpLocation;
                actionItem.AutoSolution = autoSolution;
                actionItem.SilentInstallString = silentInstallString;
                // GetActionType runs before ActionImportance is assigned below, so its Tip test
                // sees the importance a new ActionItem starts with. If that starting value is Tip,
                // both SoftPaqs and other issues get Tip; otherwise SoftPaqs get Update and other
                // issues get Message.
                actionItem.ActionType = GetActionType(actionItem);
                actionItem.ActionSource = ActionItem.ActionSourceEnum.ActiveCheck;

                // Maps SEVERITY Alert to Critical and Warning to Recommended; any other value is
                // Optional for SoftPaqs and Tip otherwise. Matching is exact and case-sensitive.
                // Unlike loadActiveCheckResult, no counters change here.
                if (node.SelectSingleNode("FREEINFO/SEVERITY") != null && node.SelectSingleNode("FREEINFO/SEVERITY").InnerText == "Alert")
                {
                    actionItem.ActionImportance = ActionItem.ActionImportanceEnum.Critical;
                }
                else if (node.SelectSingleNode("FREEINFO/SEVERITY") != null && node.SelectSingleNode("FREEINFO/SEVERITY").InnerText == "Warning")
                {
                    actionItem.ActionImportance = ActionItem.ActionImportanceEnum.Recommended;
                }
                else if (IsSoftpaqIssue)
                {
                    actionItem.ActionImportance = ActionItem.ActionImportanceEnum.Optional;
                }
                else
                {
                    actionItem.ActionImportance = ActionItem.ActionImportanceEnum.Tip;
                }

                // A CAlert element overrides the computed type with CustomAction, and its text is
                // kept as the custom type.
                if (node.SelectSingleNode("FREEINFO/CAlert") != null && node.SelectSingleNode("FREEINFO/CAlert").InnerText != null)
                {
                    actionItem.ActionType = ActionItem.ActionTypeEnum.CustomAction;
                    actionItem.CustomActionType = node.SelectSingleNode("FREEINFO/CAlert").InnerText;
                }

                if (node.SelectSingleNode("FREEINFO/CAlertIcon") != null && node.SelectSingleNode("FREEINFO/CAlertIcon").InnerText != null)
                {
                    actionItem.CustomActionIcon = node.SelectSingleNode("FREEINFO/CAlertIcon").InnerText;
                }

                if (node.SelectSingleNode("FREEINFO/CResource") != null && node.SelectSingleNode("FREEINFO/CResource").InnerText != null)
                {
                    actionItem.CustomActionResource = node.SelectSingleNode("FREEINFO/CResource").InnerText;
                }

                if (node.SelectSingleNode("FREEINFO/URLRESULT") != null && node.SelectSingleNode("FREEINFO/URLRESULT").InnerText != null)
                {
                    if (node.SelectSingleNode("FREEINFO/SYMPTOM") == null)
                    {
                        actionItem.UrlResult = "http://" + strSP + node.SelectSingleNode("FREEINFO/URLRESULT").InnerText;
                    }
                    else
                    {
                        actionItem.UrlResult = node.SelectSingleNode("FREEINFO/URLRESULT").InnerText;
                    }
                }
                else
                {
                    actionItem.UrlResult = "";
                }

                // For SoftPaqs, the download location replaces any URLRESULT value: the first
                // non-empty of WinPackFtpLocation and FloppyPackFtpLocation, else
                // SSMPackFtpLocation. The id, spname, type and version attributes must exist, as
                // must SSMPackFtpLocation when it is reached, or this throws
                // NullReferenceException.
                if (node.SelectSingleNode("FREEINFO/TYPE") != null)
                {
                    actionItem.SPId = node.SelectSingleNode("FREEINFO/TYPE").Attributes["id"].Value;
                    if (node.SelectSingleNode("FREEINFO/TYPE").Attributes["WinPackFtpLocation"] != null && node.SelectSingleNode("FREEINFO/TYPE").Attributes["WinPackFtpLocation"].Value != "")
                    {
                        actionItem.UrlResult = node.SelectSingleNode("FREEINFO/TYPE").Attributes["WinPackFtpLocation"].Value;
                    }
                    else if (node.SelectSingleNode("FREEINFO/TYPE").Attributes["FloppyPackFtpLocation"] != null && node.SelectSingleNode("FREEINFO/TYPE").Attributes["FloppyPackFtpLocation"].Value != "")
                    {
                        actionItem.UrlResult = node.SelectSingleNode("FREEINFO/TYPE").Attributes["FloppyPackFtpLocation"].Value;
                    }
                    else
                    {
                        actionItem.UrlResult = node.SelectSingleNode("FREEINFO/TYPE").Attributes["SSMPackFtpLocation"].Value;
                    }
                    actionItem.SPName = node.SelectSingleNode("FREEINFO/TYPE").Attributes["spname"].Value;
                    actionItem.SPType = node.SelectSingleNode("FREEINFO/TYPE").Attributes["type"].Value;
                    actionItem.SPVersion = node.SelectSingleNode("FREEINFO/TYPE").Attributes["version"].Value;
                    if (node.SelectSingleNode("FREEINFO/EXCEPTION") != null && node.SelectSingleNode("FREEINFO/EXCEPTION").InnerText.ToLower() == "true")
                    {
                        actionItem.ExceptionSP = true;
                    }
                    // Each RETURN child whose text contains one of the four outcome tags adds the
                    // text before its first colon to that tag's list, prefixed with a semicolon.
                    // Example: children 0:SUCCESS:NOREBOOT and 5:SUCCESS:NOREBOOT give ;0;5. Texts
                    // with none of the tags are ignored, and the first tag checked in the order
                    // shown wins.
                    if (node.SelectSingleNode("FREEINFO/RETURN") != null)
                    {
                        string noRebootSuccessCode = "";
                        string rebootSuccessCode = "";
                        string noRebootFailureCode = "";
                        string noRebootCancelReturnCode = "";

                        foreach (XmlNode childNode in node.SelectSingleNode("FREEINFO/RETURN").ChildNodes)
                        {
                            string returndata = childNode.InnerText;
                            if (returndata.Contains("SUCCESS:NOREBOOT"))
                            {
                                noRebootSuccessCode = noRebootSuccessCode + ";" + returndata.Substring(0, returndata.IndexOf(":"));
                            }
                            else if (returndata.Contains("SUCCESS:REBOOT"))
                            {
                                rebootSuccessCode = rebootSuccessCode + ";" + returndata.Substring(0, returndata.IndexOf(":"));
                            }
                            else if (returndata.Contains("FAILURE:NOREBOOT"))
                            {
                                noRebootFailureCode = noRebootFailureCode + ";" + returndata.Substring(0, returndata.IndexOf(":"));
                            }
                            else if (returndata.Contains("CANCEL:NOREBOOT"))
                            {
                                noRebootCancelReturnCode = noRebootCancelReturnCode + ";" + returndata.Substring(0, returndata.IndexOf(":"));
                            }
                        }
                        actionItem.NoRebootSuccessReturnCode = noRebootSuccessCode;
                        actionItem.RebootSuccessReturnCode = rebootSuccessCode;
                        actionItem.NoRebootFailureReturnCode = noRebootFailureCode;
                        actionItem.NoRebootCancelReturnCode = noRebootCancelReturnCode;
                    }
                }
                else
                {
                    // Non-SoftPaq items get empty SoftPaq fields instead of leaving them unset.
                    actionItem.SPId = string.Empty;
                    actionItem.SPName = string.Empty;
                    actionItem.SPType = string.Empty;
                    actionItem.SPVersion = string.Empty;
                }
                // SymptomUS holds the catalog title. Callers such as GetAppliedUpdates later
                // replace Symptom but not SymptomUS.
                if (node.SelectSingleNode("FREEINFO/TITLE") != null)
                {
                    actionItem.SymptomUS = node.SelectSingleNode("FREEINFO/TITLE").InnerText;
                }
            }
            return actionItem;
        }

        /// <summary>
        /// Builds the current issue list from HealthCheckAC.xml, skipping failed issues that
        /// reached the retry limit and, while LoadPending is false, pending ones.
        /// HC_Persistance.xml supplies each issue's Activity and time. Each kept issue adds to a
        /// Total counter by severity, then the list is cut to one item per Symptom. A missing
        /// HealthCheckAC.xml gives an empty list.
        /// </summary>
        public List<ActionItem> loadActiveCheckResult()
        {
            List<ActionItem> activeCheckResultCollection = new List<ActionItem>();
            if (File.Exists(SupportAssistantCommon.LogsPath + "HealthCheckAC.xml"))
            {
                string guid = string.Empty;
                string server = string.Empty;
                string additionalinfo = string.Empty;
                string symptom = string.Empty;
                string hprelFtpLocation = string.Empty;
                string Status = string.Empty;
                string autoSolution = string.Empty;
                string silentInstallString = string.Empty;
                string actionTime = string.Empty;
                string activity = string.Empty;
                XmlDocument healthCheckAC = new XmlDocument();
                healthCheckAC.XmlResolver = null;
                healthCheckAC.Load(SupportAssistantCommon.LogsPath + "HealthCheckAC.xml");
                // The root must be HC_ACheck with an AC_Server attribute, or this throws
                // NullReferenceException. The server is the host used for relative URLRESULT
                // links.
                server = healthCheckAC.SelectSingleNode("HC_ACheck").Attributes["AC_Server"].Value;

                // Uses the same fallback as GetAppliedUpdates: 2 when the field is null, otherwise
                // its value, which is 3 as written.
                int retryCount = 2;
                if (this._garriraRetryTimes != null)
                {
                    retryCount = (int)this._garriraRetryTimes;
                }

                XmlNodeList AConeList = healthCheckAC.SelectNodes("HC_ACheck/ISSUE");
                int acEventNumPerScan = AConeList.Count;

                XmlDocument commitTimeStampXmlDocument = null;
                if (File.Exists(ActionLogCommon.CommonLogPath + "HC_Persistance.xml"))
                {
                    commitTimeStampXmlDocument = new XmlDocument();
                    commitTimeStampXmlDocument.XmlResolver = null;
                    commitTimeStampXmlDocument.Load(ActionLogCommon.CommonLogPath + "HC_Persistance.xml");
                }
                XmlDocument dordalioAppliedDocument = null;
                if (File.Exists(ActionLogCommon.CommonLogPath + "hc_solutions.xml"))
                {
                    dordalioAppliedDocument = new XmlDocument();
                    dordalioAppliedDocument.XmlResolver = null;
                    dordalioAppliedDocument.Load(ActionLogCommon.CommonLogPath + "hc_solutions.xml");
                }
                // IsPending is set only while LoadPending is false. When LoadPending is true, it
                // stays false for every issue, so nothing is skipped as pending.
                bool IsFailed = false;
                bool IsPending = false;
                for (int i = 0; i < acEventNumPerScan; i++)
                {
                    // Every per-issue value is reset so nothing carries over from the previous
                    // issue.
                    guid = string.Empty;
                    additionalinfo = string.Empty;
                    symptom = string.Empty;
                    hprelFtpLocation = string.Empty;
                    Status = string.Empty;
                    silentInstallString = string.Empty;
                    actionTime = string.Empty;
                    activity = string.Empty;
                    autoSolution = string.Empty;

                    guid = AConeList[i].Attributes["GUID"].Value;

                    if (AConeList[i].SelectSingleNode("FREEINFO/TITLE") != null)
                    {
                        symptom = AConeList[i].SelectSingleNode("FREEINFO/TITLE").InnerText;
                    }

                    // A GUID in GARRIRA_Failed.xml is skipped only once its Retry count reaches
                    // the limit. Example with limit 3: Retry 1 or 2 leaves the issue listed for
                    // another attempt, while Retry 3 or more hides it. A missing or unreadable
                    // Retry counts as 0.
                    IsFailed = IsFailedIssue(guid);
                    if (IsFailed && GetFailedIssueRetryCount(guid) < retryCount)
                    {
                        IsFailed = false;
                    }

                    if (!LoadPending)
                    {
                        IsPending = IsPendingIssue(guid);
                    }

                    // Only issues with an entry in HC_Persistance.xml get an Activity and a
                    // PersistantTime; other issues keep both empty.
                    if (commitTimeStampXmlDocument != null && commitTimeStampXmlDocument.DocumentElement.SelectSingleNode("GUID[@Value='" + guid + "']") != null)
                    {
                        XmlNode node = commitTimeStampXmlDocument.DocumentElement.SelectSingleNode("GUID[@Value='" + guid + "']");
                        DateTimeFormatInfo dtfi = new CultureInfo("en-US").DateTimeFormat;
                        // currentdate is midnight at the start of today, built on the calendar of
                        // en-US, so the comparisons below measure against that moment.
                        DateTime currentdate = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, dtfi.Calendar);
                        DateTime timeStamp = DateTime.Parse(node.Attributes["Date"].Value, CultureInfo.InvariantCulture);
                        // Without an Activity attribute, the Date decides. More than five years
                        // after today's midnight is Deleted; any later time than today's midnight,
                        // even later today, is Postponed; anything else is empty. Example: a date
                        // one week ahead gives Postponed, and one ten years ahead gives Deleted.
                        // Activity only labels the item; nothing here drops Deleted or Postponed
                        // issues.
                        if (node.Attributes["Activity"] == null)
                        {
                            if (timeStamp > currentdate.AddYears(5))
                            {
                                activity = "Deleted";
                            }
                            else if (timeStamp > currentdate)
                            {
                                activity = "Postponed";
                            }
                            else
                            {
                                activity = "";
                            }
                        }
                        else
                        {
                            activity = node.Attributes["Activity"].Value;
                        }

                        // An issue whose Activity is InstalledInPostponedList, in any case, and
                        // that appears in GARRIRA_Failed.xml is hidden whatever its Retry count.
                        // This overrides the retry allowance above.
                        if (activity.ToLower() == "installedinpostponedlist" && IsFailedIssue(guid))
                        {
                            IsFailed = true;
                        }
                        // Stored in the invariant sortable pattern yyyy-MM-ddTHH:mm:ss, so it
                        // parses back under the invariant culture.
                        actionTime = timeStamp.ToString(CultureInfo.InvariantCulture.DateTimeFormat.SortableDateTimePattern, CultureInfo.InvariantCulture);
                    }

                    /// only read issues from HealthCheckAC.xml when they are not installed failed.
                    /// when it falied to install an issue, its status will be detected again.
                    if (!IsFailed && !IsPending)
                    {
                        // STATUS is required for every issue that reaches this point. It only
                        // decides inclusion and is not stored on the item.
                        Status = AConeList[i].SelectSingleNode("STATUS").InnerText;
                        bool IsSoftpaqIssue = false;

                        if (AConeList[i].SelectSingleNode("FREEINFO/TYPE") != null)
                        {
                            IsSoftpaqIssue = true;
                            // A SoftPaq with an empty or missing SILENT command is marked Fail,
                            // yet it is still listed because of the IsSoftpaqIssue condition below.
                            if (AConeList[i].SelectSingleNode("FREEINFO/SILENT") == null || AConeList[i].SelectSingleNode("FREEINFO/SILENT").InnerText == "")
                            {
                                Status = "Fail";
                            }
                        }

                        try
                        {
                            if (this.GetFailedIssueRetryCount(guid) >= retryCount)
                            {
                                Status = "Fail";
                            }
                        }
                        catch
                        {
                        }

                        // Non-SoftPaq issues are listed only when STATUS is exactly Detected;
                        // SoftPaqs are listed whatever their status.
                        if (Status == "Detected" | IsSoftpaqIssue)
                        {
                            // Derives SoftPaq fields as GetActionDetailFromIssueList does: info
                            // falls back through DESCRIPTION, ALERT, ADVICE and the title, and
                            // both markers become _UPDATE_.
                            if (IsSoftpaqIssue)
                            {
                                if (AConeList[i].SelectSingleNode("FREEINFO/SILENT") != null)
                                {
                                    if (AConeList[i].SelectSingleNode("FREEINFO/SILENT").InnerText != "")
                                    {
                                        silentInstallString = AConeList[i].SelectSingleNode("FREEINFO/SILENT").InnerText;
                                    }
                                    if (autoSolution == "")
                                    {
                                        autoSolution = AConeList[i].SelectSingleNode("FREEINFO/SILENT").InnerText;
                                    }
                                }
                                if (AConeList[i].SelectSingleNode("FREEINFO/DESCRIPTION") != null)
                                {
                                    additionalinfo = AConeList[i].SelectSingleNode("FREEINFO/DESCRIPTION").InnerText;
                                }
                                if (string.IsNullOrEmpty(additionalinfo) && AConeList[i].SelectSingleNode("FREEINFO/ALERT") != null)
                                {
                                    additionalinfo = AConeList[i].SelectSingleNode("FREEINFO/ALERT").InnerText;
                                }
                                if (string.IsNullOrEmpty(additionalinfo) && AConeList[i].SelectSingleNode("FREEINFO/ADVICE") != null)
                                {
                                    additionalinfo = AConeList[i].SelectSingleNode("FREEINFO/ADVICE").InnerText;
                                }
                                if (string.IsNullOrEmpty(additionalinfo))
                                {
                                    additionalinfo = symptom;
                                }
                                hprelFtpLocation = "_UPDATE_";
                                autoSolution = "_UPDATE_";
                            }

                            // Every issue reaching this line needs a FREEINFO element; without one
                            // it throws NullReferenceException.
                            XmlNodeList Issue_FreeInfoList = AConeList[i].SelectSingleNode("FREEINFO").ChildNodes;

                            ActionItem activeCheckResult = new ActionItem();
                            activeCheckResult.Guid = guid;
                            activeCheckResult.PersistantTime = actionTime;
                            activeCheckResult.Activity = activity;
                            activeCheckResult.Symptom = symptom;
                            activeCheckResult.AdditionalInfo = additionalinfo;
                            activeCheckResult.APInfoUrl = hprelFtpLocation;
                            activeCheckResult.AutoSolution = autoSolution;
                            activeCheckResult.SilentInstallString = silentInstallString;
                            // As in GetActionDetailFromIssueList, the type is computed before
                            // ActionImportance is set. It therefore depends on the importance a
                            // new ActionItem starts with, not on the severity below.
                            activeCheckResult.ActionType = GetActionType(activeCheckResult);
                            activeCheckResult.ActionSource = ActionItem.ActionSourceEnum.ActiveCheck;
                            // Counters rise as items are built, before the Symptom filter, so
                            // duplicates removed later still count. SoftPaqs with severity Info
                            // become Optional and are not counted. A SoftPaq with a missing or
                            // unrecognized severity falls to the last branch and counts as a Tip.
                            if (AConeList[i].SelectSingleNode("FREEINFO/SEVERITY") != null && AConeList[i].SelectSingleNode("FREEINFO/SEVERITY").InnerText == "Alert")
                            {
                                activeCheckResult.ActionImportance = ActionItem.ActionImportanceEnum.Critical;
                                this.TotalCriticalIssuesCount +=1;
                            }
                            else if (AConeList[i].SelectSingleNode("FREEINFO/SEVERITY") != null && AConeList[i].SelectSingleNode("FREEINFO/SEVERITY").InnerText == "Warning")
                            {
                                activeCheckResult.ActionImportance = ActionItem.ActionImportanceEnum.Recommended;
                                this.TotalRecommendedIssuesCount += 1;
                            }
                            else if (AConeList[i].SelectSingleNode("FREEINFO/SEVERITY") != null && AConeList[i].SelectSingleNode("FREEINFO/SEVERITY").InnerText == "Info")
                            {
                                if (IsSoftpaqIssue)
                                {
                                    activeCheckResult.ActionImportance = ActionItem.ActionImportanceEnum.Optional;
                                }
                                else
                                {
                                    activeCheckResult.ActionImportance = ActionItem.ActionImportanceEnum.Tip;
                                    this.TotalTipIssuesCount += 1;
                                }
                            }
                            else
                            {
                                activeCheckResult.ActionImportance = ActionItem.ActionImportanceEnum.Tip;
                                this.TotalTipIssuesCount += 1;
                            }

                            if (AConeList[i].SelectSingleNode("FREEINFO/CAlert") != null && AConeList[i].SelectSingleNode("FREEINFO/CAlert").InnerText != null)
                            {
                                activeCheckResult.ActionType = ActionItem.ActionTypeEnum.CustomAction;
                                activeCheckResult.CustomActionType = AConeList[i].SelectSingleNode("FREEINFO/CAlert").InnerText;
                            }

                            if (AConeList[i].SelectSingleNode("FREEINFO/CAlertIcon") != null && AConeList[i].SelectSingleNode("FREEINFO/CAlertIcon").InnerText != null)
                            {
                                activeCheckResult.CustomActionIcon = AConeList[i].SelectSingleNode("FREEINFO/CAlertIcon").InnerText;
                            }

                            if (AConeList[i].SelectSingleNode("FREEINFO/CResource") != null && AConeList[i].SelectSingleNode("FREEINFO/CResource").InnerText != null)
                            {
                                activeCheckResult.CustomActionResource = AConeList[i].SelectSingleNode("FREEINFO/CResource").InnerText;
                            }

                            if (AConeList[i].SelectSingleNode("FREEINFO/URLRESULT") != null && AConeList[i].SelectSingleNode("FREEINFO/URLRESULT").InnerText != null)
                            {
                                if (AConeList[i].SelectSingleNode("FREEINFO/SYMPTOM") == null)
                                {
                                    activeCheckResult.UrlResult = "http://" + server + AConeList[i].SelectSingleNode("FREEINFO/URLRESULT").InnerText;
                                }
                                else
                                {
                                    activeCheckResult.UrlResult = AConeList[i].SelectSingleNode("FREEINFO/URLRESULT").InnerText;
                                }
                            }
                            else
                            {
                                activeCheckResult.UrlResult = "";
                            }

                            // The download location overrides URLRESULT as in
                            // GetActionDetailFromIssueList. Here a FileSize attribute, when
                            // present, also fills SPSize, which the catalog lookup does not do.
                            if (AConeList[i].SelectSingleNode("FREEINFO/TYPE") != null)
                            {
                                activeCheckResult.SPId = AConeList[i].SelectSingleNode("FREEINFO/TYPE").Attributes["id"].Value;
                                if (AConeList[i].SelectSingleNode("FREEINFO/TYPE").Attributes["WinPackFtpLocation"] != null && AConeList[i].SelectSingleNode("FREEINFO/TYPE").Attributes["WinPackFtpLocation"].Value != "")
                                {
                                    activeCheckResult.UrlResult = AConeList[i].SelectSingleNode("FREEINFO/TYPE").Attributes["WinPackFtpLocation"].Value;
                                }
                                else if (AConeList[i].SelectSingleNode("FREEINFO/TYPE").Attributes["FloppyPackFtpLocation"] != null && AConeList[i].SelectSingleNode("FREEINFO/TYPE").Attributes["FloppyPackFtpLocation"].Value != "")
                                {
                                    activeCheckResult.UrlResult = AConeList[i].SelectSingleNode("FREEINFO/TYPE").Attributes["FloppyPackFtpLocation"].Value;
                                }
                                else
                                {
                                    activeCheckResult.UrlResult = AConeList[i].SelectSingleNode("FREEINFO/TYPE").Attributes["SSMPackFtpLocation"].Value;
                                }
                                activeCheckResult.SPName = AConeList[i].SelectSingleNode("FREEINFO/TYPE").Attributes["spname"].Value;
                                activeCheckResult.SPType = AConeList[i].SelectSingleNode("FREEINFO/TYPE").Attributes["type"].Value;
                                activeCheckResult.SPVersion = AConeList[i].SelectSingleNode("FREEINFO/TYPE").Attributes["version"].Value;

                                if (AConeList[i].SelectSingleNode("FREEINFO/TYPE").Attributes["FileSize"] != null)
                                {
                                    activeCheckResult.SPSize = AConeList[i].SelectSingleNode("FREEINFO/TYPE").Attributes["FileSize"].Value;
                                }

                                if (AConeList[i].SelectSingleNode("FREEINFO/EXCEPTION") != null && AConeList[i].SelectSingleNode("FREEINFO/EXCEPTION").InnerText.ToLower() == "true")
                                {
                                    activeCheckResult.ExceptionSP = true;
                                }

                                if (AConeList[i].SelectSingleNode("FREEINFO/RETURN") != null)
                                {
                                    // Codes are collected with a trailing semicolon, so two
                                    // success codes give 0;5;. GetActionDetailFromIssueList builds
                                    // ;0;5 with a leading one instead.
                                    StringBuilder noRebootSuccessCode = new StringBuilder();
                                    StringBuilder rebootSuccessCode = new StringBuilder();
                                    StringBuilder noRebootFailureCode = new StringBuilder();
                                    StringBuilder noRebootcancelReturnCode = new StringBuilder();

                                    foreach (XmlNode childNode in AConeList[i].SelectSingleNode("FREEINFO/RETURN").ChildNodes)
                                    {
                                        string returndata = childNode.InnerText;
                                        if (returndata.Contains("SUCCESS:NOREBOOT"))
                                        {
                                            noRebootSuccessCode.Append(returndata.Substring(0, returndata.IndexOf(":")) + ";");
                                        }
                                        else if (returndata.Contains("SUCCESS:REBOOT"))
                                        {
                                            rebootSuccessCode.Append(returndata.Substring(0, returndata.IndexOf(":")) + ";");
                                        }
                                        else if (returndata.Contains("FAILURE:NOREBOOT"))
                                        {
                                            noRebootFailureCode.Append(returndata.Substring(0, returndata.IndexOf(":")) + ";");
                                        }
                                        else if (returndata.Contains("CANCEL:NOREBOOT"))
                                        {
                                            noRebootcancelReturnCode.Append(returndata.Substring(0, returndata.IndexOf(":")) + ";");
                                        }
                                    }
                                    activeCheckResult.NoRebootSuccessReturnCode = noRebootSuccessCode.ToString();
                                    activeCheckResult.RebootSuccessReturnCode = rebootSuccessCode.ToString();
                                    activeCheckResult.NoRebootFailureReturnCode = noRebootFailureCode.ToString();
                                    activeCheckResult.NoRebootCancelReturnCode = noRebootcancelReturnCode.ToString();
                                }
                            }
                            else
                            {
                                activeCheckResult.SPId = string.Empty;
                                activeCheckResult.SPName = string.Empty;
                                activeCheckResult.SPType = string.Empty;
                                activeCheckResult.SPVersion = string.Empty;
                            }
                            if (AConeList[i].SelectSingleNode("FREEINFO/TITLE") != null)
                            {
                                activeCheckResult.SymptomUS = AConeList[i].SelectSingleNode("FREEINFO/TITLE").InnerText;
                            }

                            activeCheckResultCollection.Add(activeCheckResult);
                        }
                    }
                }
                // Sorts and removes duplicates in the collection in place before it is returned.
                FilterHealthCheckResultCollection(activeCheckResultCollection);
            }
            return activeCheckResultCollection;
        }

        /// <summary>
        /// Sorts the list in place by Symptom, then keeps the first item of each Symptom. For
        /// SoftPaqs with numeric names, this means the highest-numbered package survives. The
        /// caller's list object is cleared and refilled, not replaced.
        /// </summary>
        private void FilterHealthCheckResultCollection(List<ActionItem> list)
        {
            list.Sort(delegate(ActionItem a, ActionItem b)
            {
                // With no options, string.Compare is culture-sensitive and case-sensitive, and the
                // filter below matches exactly, so symptoms that differ only in case are both
                // kept.
                if (a.Symptom != b.Symptom)
                {
                    return string.Compare(a.Symptom, b.Symptom);
                }
                else
                {
                    // Ties on Symptom compare SPName as a number, after lowercasing and removing
                    // every sp, in descending order. Example: sp125 and SP123 become 125 and 123,
                    // so sp125 sorts first. If either name is not a number, such as an empty
                    // SPName, the pair counts as equal, and the unstable List.Sort may leave them
                    // in any order.
                    int x; bool isInt_x = int.TryParse((a.SPName).ToLower().Replace("sp", ""), out x);
                    int y; bool isInt_y = int.TryParse((b.SPName).ToLower().Replace("sp", ""), out y);
                    if (isInt_x && isInt_y)
                    {
                        return y.CompareTo(x);
                    }
                }

                return 0;
            });

            List<ActionItem> filteredList = new List<ActionItem>();
            // An item is kept only if no earlier kept item has the same Symptom; after the sort,
            // that is the first item of each group.
            foreach (ActionItem item in list)
            {
                List<ActionItem> similarItems = new List<ActionItem>();
                foreach (ActionItem tmp in filteredList)
                {
                    if (tmp.Symptom == item.Symptom)
                    {
                        similarItems.Add(tmp);
                    }
                }
                if (similarItems.Count == 0)
                {
                    filteredList.Add(item);
                }
            }
            list.Clear();
            list.AddRange(filteredList);
        }

        /// <summary>
        /// Maps AutoSolution, ActionImportance and APInfoUrl to a type. HPU gives Update; otherwise
        /// Tip importance gives Tip, an APInfoUrl of _UPDATE_ gives Update, and anything else gives
        /// Message. The empty and non-empty AutoSolution branches apply the same rules, so Alert,
        /// the starting value, is never returned.
        /// </summary>
        private ActionItem.ActionTypeEnum GetActionType(ActionItem result)
        {
            ActionItem.ActionTypeEnum actionType = ActionItem.ActionTypeEnum.Alert;
            if (result.AutoSolution == "HPU")
            {
                actionType = ActionItem.ActionTypeEnum.Update;
            }
            else
            {
                if (string.IsNullOrEmpty(result.AutoSolution))
                {
                    actionType = ActionItem.ActionTypeEnum.Alert;
                    if (result.ActionImportance == ActionItem.ActionImportanceEnum.Tip)
                    {
                        actionType = ActionItem.ActionTypeEnum.Tip;
                    }
                    else if (result.APInfoUrl == "_UPDATE_")
                    {
                        actionType = ActionItem.ActionTypeEnum.Update;
                    }
                    else
                    {
                        actionType = ActionItem.ActionTypeEnum.Message;
                    }
                }
                else
                {
                    if (result.ActionImportance == ActionItem.ActionImportanceEnum.Tip)
                    {
                        actionType = ActionItem.ActionTypeEnum.Tip;
                    }
                    else if (result.APInfoUrl =="_UPDATE_")
                    {
                        actionType = ActionItem.ActionTypeEnum.Update;
                    }
                    else
                    {
                        actionType = ActionItem.ActionTypeEnum.Message;
                    }
                }
            }
            return actionType;
        }

        /// <summary>
        /// A guid is pending if it appears in GARRIRA_Pending.xml. A missing file means nothing is
        /// pending.
        /// </summary>
        public bool IsPendingIssue(string strGuid)
        {
            // The file is reloaded on every call, so loadActiveCheckResult reads it once per
            // issue. The root name is not checked: any GUID child with a matching Value attribute
            // counts. An existing file that is not well-formed XML makes Load throw.
            if (File.Exists(ActionLogCommon.CommonLogPath + "GARRIRA_Pending.xml"))
            {
                XmlDocument xmlDocument = new XmlDocument();
                xmlDocument.XmlResolver = null;
                xmlDocument.Load(ActionLogCommon.CommonLogPath + "GARRIRA_Pending.xml");
                if (xmlDocument.DocumentElement.SelectSingleNode("GUID[@Value='" + strGuid + "']") != null)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the Retry attribute for the guid from GARRIRA_Failed.xml, or 0 when the file or
        /// entry is missing or any read or parse error occurs.
        /// </summary>
        public int GetFailedIssueRetryCount(string strGuid)
        {
            // The catch covers a malformed file, a missing Retry attribute and non-numeric text
            // alike. loadActiveCheckResult treats the resulting 0 as still under the retry limit.
            try
            {
                if (File.Exists(ActionLogCommon.CommonLogPath + "GARRIRA_Failed.xml"))
                {
                    XmlDocument xmlDocument = new XmlDocument();
                    xmlDocument.XmlResolver = null;
                    xmlDocument.Load(ActionLogCommon.CommonLogPath + "GARRIRA_Failed.xml");
                    if (xmlDocument.DocumentElement.SelectSingleNode("GUID[@Value='" + strGuid + "']") != null)
                    {
                        return Convert.ToInt32(xmlDocument.DocumentElement.SelectSingleNode("GUID[@Value='" + strGuid + "']").Attributes["Retry"].Value);
                    }
                }
                return 0;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Returns true when GARRIRA_Failed.xml has a GUID element with this Value, whatever its
        /// Retry count. Unlike GetFailedIssueRetryCount, it has no catch, so a malformed file
        /// throws here and aborts loadActiveCheckResult.
        /// </summary>
        public bool IsFailedIssue(string strGuid)
        {
            if (File.Exists(ActionLogCommon.CommonLogPath + "GARRIRA_Failed.xml"))
            {
                XmlDocument xmlDocument = new XmlDocument();
                xmlDocument.XmlResolver = null;
                xmlDocument.Load(ActionLogCommon.CommonLogPath + "GARRIRA_Failed.xml");
                if (xmlDocument.DocumentElement.SelectSingleNode("GUID[@Value='" + strGuid + "']") != null)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
