/*
 * Keeps one XML file of per-action history at ActionLogCommon.ActionLogsPath, with one Action
 * element per GUID under an Actions root. Each public entry point gets a document and its Action
 * node through one of the two LoadOrCreate helpers. It then appends or updates child elements with
 * AddXmlNode or AddOrUpdateXmlNode and calls LoadOrSaveXMLDoc again to write the same document
 * back. LoadOrSaveXMLDoc loads when the document has no root and saves when it has one, so the
 * first call on an empty document reads the file and the next writes it. Every entry point catches
 * all exceptions, and only SaveIgnoredIssue logs them.
 */
using System;
using System.Xml;
using System.Diagnostics;
using System.Threading;
using Microsoft.Win32;
using System.Globalization;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.IO;


namespace InstallDORDALIO.ActionLogConversion
{
    /// <summary>
    /// Holds no fields, so each call works only on the XmlDocument it loads or is given.
    /// </summary>
    internal class SaveActionLogUtils
    {
        /// <summary>
        /// Returns the Logs element of the Action whose GUID attribute matches guid, creating the
        /// Devices folder, the file, the Action and the Logs element as needed. Returns null when
        /// the file can be neither loaded nor saved within the retry window.
        /// </summary>
        internal static XmlNode LoadOrCreateActionLogLogNode(ref XmlDocument logXmlDoc, String guid, String type = null, String title = null, String size = null, ActionItem.ActionImportanceEnum importance = ActionItem.ActionImportanceEnum.Critical)
        {
            var DeviceLogFolder = ActionLogCommon.CommonLogPath + @"\Devices";
            XmlNode actionNode = null, logNode = null;

            try
            {
                if (!Directory.Exists(DeviceLogFolder))
                {
                    Directory.CreateDirectory(DeviceLogFolder);
                }

                // With no file yet, a fresh document with an Actions root replaces the caller's
                // document; the next LoadOrSaveXMLDoc sees a root and saves it, which creates the
                // file.
                if (!File.Exists(ActionLogCommon.ActionLogsPath))
                {
                    logXmlDoc = new XmlDocument();
                    actionNode = AddXmlNode(ref logXmlDoc, "Actions", null, logXmlDoc);
                }

                // For an existing file and a rootless document, this loads the file into
                // logXmlDoc; a caller that passes an already-loaded document gets it written out
                // instead of reloaded.
                if (!LoadOrSaveXMLDoc(ref logXmlDoc, ActionLogCommon.ActionLogsPath))
                {
                    return null;
                }
                actionNode = actionNode ?? logXmlDoc.SelectSingleNode(@"Actions");

                // The GUID is spliced into the XPath and matched exactly against the GUID
                // attribute.
                XmlNode ActionLogNode = logXmlDoc.SelectSingleNode(@"Actions/Action[@GUID='" + guid + "']");

                // Type, Title, Size and Severity are written only when the Action is first
                // created; later calls with different values leave the stored ones unchanged.
                if (ActionLogNode == null)
                {
                    ActionLogNode = AddXmlNode(ref logXmlDoc, "Action", null, actionNode);

                    XmlAttribute attribute = logXmlDoc.CreateAttribute("GUID");
                    attribute.Value = guid;
                    ActionLogNode.Attributes.Append(attribute);

                    if (!String.IsNullOrEmpty(type))
                    {
                        AddXmlNode(ref logXmlDoc, "Type", type, ActionLogNode);
                    }

                    if (!String.IsNullOrEmpty(title))
                    {
                        AddXmlNode(ref logXmlDoc, "Title", title, ActionLogNode);
                    }

                    if (!String.IsNullOrEmpty(size))
                    {
                        AddXmlNode(ref logXmlDoc, "Size", size, ActionLogNode);
                    }

                    // Maps importance to a label, e.g. Recommended gives Warning. A value outside
                    // the four cases keeps the empty string, and AddXmlNode then writes an empty
                    // Severity element.
                    var severityString = "";
                    switch (importance)
                    {
                        case ActionItem.ActionImportanceEnum.Critical:
                            severityString = "Alert";
                            break;
                        case ActionItem.ActionImportanceEnum.Recommended:
                            severityString = "Warning";
                            break;
                        case ActionItem.ActionImportanceEnum.Tip:
                        case ActionItem.ActionImportanceEnum.Optional:
                            severityString = "Info";
                            break;
                    }
                    AddXmlNode(ref logXmlDoc, "Severity", severityString, ActionLogNode);

                }

                // Logs is created once per Action and reused, so later entries accumulate under
                // the same element.
                if (ActionLogNode.SelectSingleNode(@"Logs") == null)
                {
                    logNode = AddXmlNode(ref logXmlDoc, "Logs", String.Empty, ActionLogNode);
                }
                logNode = logNode ?? ActionLogNode.SelectSingleNode(@"Logs");


            }
            catch
            {
            }

            // An exception before the Logs element is reached leaves logNode null, so the caller
            // sees the same result as a failed load.
            return logNode;
        }

        /// <summary>
        /// Same lookup and creation steps as LoadOrCreateActionLogLogNode, but returns the Action
        /// element itself with no Logs child added, and returns null on any exception.
        /// </summary>
        internal static XmlNode LoadOrCreateActionLogActionNode(ref XmlDocument logXmlDoc, String guid, String type = null, String title = null, String size = null, ActionItem.ActionImportanceEnum importance = ActionItem.ActionImportanceEnum.Critical)
        {
            var DeviceLogFolder = ActionLogCommon.CommonLogPath + @"\Devices";
            XmlNode actionNode = null;

            try
            {
                if (!Directory.Exists(DeviceLogFolder))
                {
                    Directory.CreateDirectory(DeviceLogFolder);
                }

                if (!File.Exists(ActionLogCommon.ActionLogsPath))
                {
                    logXmlDoc = new XmlDocument();
                    actionNode = AddXmlNode(ref logXmlDoc, "Actions", null, logXmlDoc);
                }

                if (!LoadOrSaveXMLDoc(ref logXmlDoc, ActionLogCommon.ActionLogsPath))
                {
                    return null;
                }
                actionNode = actionNode ?? logXmlDoc.SelectSingleNode(@"Actions");

                XmlNode ActionLogNode = logXmlDoc.SelectSingleNode(@"Actions/Action[@GUID='" + guid + "']");

                if (ActionLogNode == null)
                {
                    ActionLogNode = AddXmlNode(ref logXmlDoc, "Action", null, actionNode);

                    XmlAttribute attribute = logXmlDoc.CreateAttribute("GUID");
                    attribute.Value = guid;
                    ActionLogNode.Attributes.Append(attribute);

                    if (!String.IsNullOrEmpty(type))
                    {
                        AddXmlNode(ref logXmlDoc, "Type", type, ActionLogNode);
                    }

                    if (!String.IsNullOrEmpty(title))
                    {
                        AddXmlNode(ref logXmlDoc, "Title", title, ActionLogNode);
                    }

                    if (!String.IsNullOrEmpty(size))
                    {
                        AddXmlNode(ref logXmlDoc, "Size", size, ActionLogNode);
                    }

                    var severityString = "";
                    switch (importance)
                    {
                        case ActionItem.ActionImportanceEnum.Critical:
                            severityString = "Alert";
                            break;
                        case ActionItem.ActionImportanceEnum.Recommended:
                            severityString = "Warning";
                            break;
                        case ActionItem.ActionImportanceEnum.Tip:
                        case ActionItem.ActionImportanceEnum.Optional:
                            severityString = "Info";
                            break;
                    }
                    AddXmlNode(ref logXmlDoc, "Severity", severityString, ActionLogNode);
                }

                return ActionLogNode;

            }
            catch
            {
               return null;
            }
        }

        #region Log Related

        //LogSoftPaqResults
        public void LogSoftPaqResults(DateTime dateStart, string returnCode, ActionItem action)
        {
            try
            {
                XmlDocument logXmlDoc = null;
                // The document starts null, so LoadOrSaveXMLDoc creates it and loads the file; the
                // action's metadata is used only if this GUID is new.
                XmlNode logNode = LoadOrCreateActionLogLogNode(ref logXmlDoc, action.Guid,
                    action.ActionType.ToString(), action.Symptom, action.SPSize, action.ActionImportance);

                if (logNode != null)
                {
                    // Each call appends a new InstallLog rather than replacing one, so every
                    // install attempt is kept.
                    XmlNode InstallLog = AddXmlNode(ref logXmlDoc, "InstallLog", null, logNode);
                    AddXmlNode(ref logXmlDoc, "RETURNCODE", returnCode, InstallLog);
                    // START uses the invariant sortable pattern, yyyy-MM-ddTHH:mm:ss with no
                    // time-zone suffix, so entries sort correctly as text.
                    AddXmlNode(ref logXmlDoc, "START", dateStart.ToString(CultureInfo.InvariantCulture.DateTimeFormat.SortableDateTimePattern, CultureInfo.InvariantCulture), InstallLog);
                    AddXmlNode(ref logXmlDoc, "SOFTPAQ", action.SPName, InstallLog);

                    // The document now has a root, so this call saves it back to the file.
                    LoadOrSaveXMLDoc(ref logXmlDoc, ActionLogCommon.ActionLogsPath);
                }
            }
            catch
            {
            }
        }


        //AddHCSolutionToLog
        public void AddHCSolutionToLog(ActionItem action, string start)
        {
            try
            {
                XmlDocument logXmlDoc = null;
                // Size is passed as null, so an Action first created by this path has no Size
                // element.
                XmlNode logNode = LoadOrCreateActionLogLogNode(ref logXmlDoc, action.Guid,
                    action.ActionType.ToString(), action.Symptom, null, action.ActionImportance);

                if (logNode != null)
                {
                    XmlNode ExcuteLog = AddXmlNode(ref logXmlDoc, "ExcuteLog", null, logNode);
                    // start is stored exactly as the caller formatted it.
                    AddXmlNode(ref logXmlDoc, "START", start, ExcuteLog);
                    LoadOrSaveXMLDoc(ref logXmlDoc, ActionLogCommon.ActionLogsPath);
                }
            }
            catch
            {
            }
        }

        #endregion  log

        public void SaveIgnoredIssue(List<ActionItem> list, string strDate, string activity)
        {
            try
            {
                // One document is shared by every item. The first lookup loads the file into it,
                // and each later lookup, seeing a root, saves the document so far before adding
                // the next item.
                XmlDocument logXmlDoc = new XmlDocument();
                foreach (ActionItem item in list)
                {
                    XmlNode ActionLogNode = LoadOrCreateActionLogActionNode(ref logXmlDoc, item.Guid,
                                    item.ActionType.ToString(), item.Symptom, item.SPSize, item.ActionImportance);
                    if (ActionLogNode != null)
                    {
                        XmlNode PersistanceNode = ActionLogNode.SelectSingleNode(@"Persistance");
                        PersistanceNode = PersistanceNode ?? AddXmlNode(ref logXmlDoc, "Persistance", null, ActionLogNode);

                        // Activity and Date are overwritten, not appended, so only the latest
                        // values are kept per Action.
                        AddOrUpdateXmlNode(ref logXmlDoc, "Activity", activity, PersistanceNode);
                        AddOrUpdateXmlNode(ref logXmlDoc, "Date", strDate, PersistanceNode);
                    }
                }

                // With an empty list the document is still rootless, so this reads the file
                // instead of writing it; with no file it retries for about five seconds and then
                // gives up.
                LoadOrSaveXMLDoc(ref logXmlDoc, ActionLogCommon.ActionLogsPath);
            }
            catch (Exception ex)
            {
                Program.LogMessage("exception in SaveIgnoredIssue: " + ex.Message);
            }
        }

        public void SaveFailedIssue(ActionItem item)
        {
            try
            {
                XmlDocument logXmlDoc = new XmlDocument();
                XmlNode ActionLogNode = LoadOrCreateActionLogActionNode(ref logXmlDoc, item.Guid,
                    item.ActionType.ToString(), item.Symptom, item.SPSize, item.ActionImportance);
                if (ActionLogNode != null)
                {
                    // Retry counts repeats after the first failure: the first call writes 0, the
                    // second reads 0 and writes 1, and the third writes 2.
                    XmlNode RetryNode = ActionLogNode.SelectSingleNode(@"Retry");
                    if (RetryNode == null)
                    {
                        AddXmlNode(ref logXmlDoc, "Retry", "0", ActionLogNode);
                    }
                    else
                    {
                        // Text that is not an integer, including an empty element, throws here;
                        // the exception is swallowed and nothing is saved.
                        int count = Convert.ToInt32(RetryNode.InnerText);
                        count++;
                        AddOrUpdateXmlNode(ref logXmlDoc, "Retry", count.ToString(), ActionLogNode);
                    }

                    LoadOrSaveXMLDoc(ref logXmlDoc, ActionLogCommon.ActionLogsPath);
                }
            }
            catch
            {
            }
        }


        public void SavePendingIssue(ActionItem item)
        {
            try
            {
                XmlDocument logXmlDoc = new XmlDocument();
                XmlNode ActionLogNode = LoadOrCreateActionLogActionNode(ref logXmlDoc, item.Guid,
                   item.ActionType.ToString(), item.Symptom, item.SPSize, item.ActionImportance);
                if (ActionLogNode != null)
                {
                    // Both values are overwritten on each call, so PendingDate holds the local
                    // time of the latest call.
                    AddOrUpdateXmlNode(ref logXmlDoc, "IsPending", "True", ActionLogNode);
                    string strDate = DateTime.Now.ToString(CultureInfo.InvariantCulture.DateTimeFormat.SortableDateTimePattern, CultureInfo.InvariantCulture);
                    AddOrUpdateXmlNode(ref logXmlDoc, "PendingDate", strDate, ActionLogNode);

                    LoadOrSaveXMLDoc(ref logXmlDoc, ActionLogCommon.ActionLogsPath);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Loads xmlFile into the document when it has no root element, and otherwise saves the
        /// document to xmlFile. It retries every 50 ms for about five seconds, so a file that is
        /// briefly locked can still be read or written.
        /// </summary>
        public static bool LoadOrSaveXMLDoc(ref XmlDocument inXmlDoc, String xmlFile)
        {
            Stopwatch stopwatchSaveDoc = new Stopwatch();
            stopwatchSaveDoc.Start();
            bool success = false;
                            
            // A null document is replaced here, and through ref the caller receives the new one.
            inXmlDoc = inXmlDoc ?? new XmlDocument();

            // At least one attempt is made. With the 50 ms pause, the loop allows roughly 100
            // attempts before the five-second limit, or fewer if each attempt takes time.
            do
            {
                try
                {
                    if (inXmlDoc.DocumentElement == null)
                    {
                        //For anti-XXE: Ensure that inXmlDoc.XmlResolver is null.
                        inXmlDoc.XmlResolver = null;
                        inXmlDoc.Load(xmlFile);
                    }
                    else
                    {
                        inXmlDoc.Save(xmlFile);
                    }
                    // Success exits at once; a failure is logged and retried after the pause.
                    success = true;
                    break;
                }
                catch(Exception ex)
                {
                    Program.LogMessage("exception in LoadOrSaveXMLDoc: " + ex.Message);
                }
                Thread.Sleep(50);
            } while (stopwatchSaveDoc.Elapsed.TotalSeconds < 5);
            stopwatchSaveDoc.Stop();
            stopwatchSaveDoc = null;

            return success;
        }

        /// <summary>
        /// Creates an element owned by xmlDoc and, if parentNode is given, appends it as the last
        /// child; passing the document itself as parent makes the element the root. A null or empty
        /// value leaves the element without text.
        /// </summary>
        public static XmlNode AddXmlNode(ref XmlDocument xmlDoc, String name, String value = null, XmlNode parentNode = null)
        {
            XmlNode node = xmlDoc.CreateElement(name);
            if (parentNode != null)
            {
                parentNode.AppendChild(node);
            }
            if (!String.IsNullOrEmpty(value))
            {
                node.InnerText = value;
            }
            return node;
        }

        /// <summary>
        /// Updates the first child of parentNode matching name, evaluated as an XPath relative to
        /// the parent, or creates one if none exists. A null or empty value leaves existing text
        /// unchanged rather than clearing it. With no parent, a new detached element is returned.
        /// </summary>
        public static XmlNode AddOrUpdateXmlNode(ref XmlDocument xmlDoc, String name, String value = null, XmlNode parentNode = null)
        {
            XmlNode node = null;
            bool exist = false;
            if (parentNode != null)
            {
                node = parentNode.SelectSingleNode(name);
            }
            if (node == null)
            {
                node = xmlDoc.CreateElement(name);
            }
            else
            {
                exist = true;
            }
            if (!String.IsNullOrEmpty(value))
            {
                node.InnerText = value;
            }
            // Only a newly created node is appended, so an existing child keeps its position and
            // is not duplicated.
            if (parentNode != null && !exist)
            {
                parentNode.AppendChild(node);
            }
            return node;
        }

    }
}
