/*
 * Keeps a record of open support sessions in one XML file under the common application data
 * folder, grouped by device serial number, contact option type and test mode. Each public call
 * first reloads the file into the in-memory group list, then changes that list and rewrites the
 * whole file, so the file is the state shared between calls and instances. GetActiveSessions also
 * prunes expired sessions from every group, not only the requested device's, and saves when
 * anything was removed. Exceptions in either public method are logged when debug logging is on and
 * are not passed to the caller.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.IO;
using IXVEVO.SupportFramework.Common.Utilities;
using IXVEVO.SupportFramework.Common.AppProperties;

namespace IXVEVO.SupportAssistant.Engine.Contact
{
    public class ActiveSessionManager
    {
        /// <summary>
        /// Full path of the XML store; it is not public, so the serializer does not write it into
        /// the file.
        /// </summary>
        string _filePath;

        /// <summary>
        /// Group list that forms the body of the file; it stays null until a load finds data or a
        /// save creates it. If the file is missing, Load leaves whatever list this instance already
        /// held.
        /// </summary>
        List<ActiveSessionGroup> _activeSessionGroupList;

        public ActiveSessionManager()
        {
            _filePath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData) +
                @"\MellaDor\IXVEVO Support Framework\ActiveSessions.xml";

        }

        /// <summary>
        /// Public read/write so XmlSerializer can write and restore it; Load copies it out of a
        /// freshly deserialized manager.
        /// </summary>
        public List<ActiveSessionGroup> ActiveSessionGroupList
        {
            set { _activeSessionGroupList = value; }
            get { return _activeSessionGroupList; }
        }

        /// <summary>
        /// Appends the session to the first group whose type equals its contact option's type,
        /// whose serial number matches and whose test mode equals the current mode; otherwise a new
        /// group with those three keys is created. A session with no ContactOptionInfo throws
        /// inside the try, so nothing is saved.
        /// </summary>
        public void SaveCurrentSession(string deviceSerialNumber, ActiveSession activeSession)
        {
            try
            {
                if (activeSession == null)
                {
                    return;
                }
                // Reload first so that sessions written by other instances since the last call are
                // kept when the file is rewritten.
                Load();

                if (_activeSessionGroupList == null)
                {
                    _activeSessionGroupList = new List<ActiveSessionGroup>();
                }

                bool testModeMatch = false;

                foreach (ActiveSessionGroup item in _activeSessionGroupList)
                {
                    // Test mode is part of the group key, so a group with matching type and serial
                    // but the other mode is skipped and a second group may be created beside it.
                    testModeMatch = item.TestMode == SupportAssistantCommon.IsTestMode;

                    //check the Contact option type first
                    if (item.Type == activeSession.ContactOptionInfo.Type && deviceSerialNumber == item.DeviceSerialNumber)
                    {
                        if (testModeMatch)
                        {

                            item.AddSession(activeSession);

                            // Save and return at the first match so the session lands in one group
                            // only.
                            Save();
                            return;
                        }
                    }
                }

                //there are no matching group, add a new group
                ActiveSessionGroup newActiveSessionGroup = new ActiveSessionGroup(deviceSerialNumber,
                    activeSession.ContactOptionInfo.Type, SupportAssistantCommon.IsTestMode);

                newActiveSessionGroup.AddSession(activeSession);

                _activeSessionGroupList.Add(newActiveSessionGroup);

                Save();
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("[Contact] [ActiveSessionManager] [GetActiveSessions] Exception: " + ex.ToString(), DebugLog.IndentType.INDENT_NONE);
                }

                return;
            }
        }

        /// <summary>
        /// Returns the sessions stored for one device across all its contact option types and
        /// modes, or null when there are none, when no data exists, or when anything throws.
        /// </summary>
        public List<ActiveSession> GetActiveSessions(string deviceSerialNumber)
        {
            try
            {
                Load();

                if (_activeSessionGroupList == null)
                {
                    return null;
                }

                bool isModified = false;
                List<ActiveSession> activeSessionList = new List<ActiveSession>();

                foreach (ActiveSessionGroup group in ActiveSessionGroupList)
                {
                    // Called for every group before the device filter, so expired sessions of all
                    // devices are removed; |= keeps the flag true once any group reports a
                    // removal.
                    isModified |= group.RemoveExpiredSessions();

                    if (group.ActiveSessionList != null && group.ActiveSessionList.Count > 0 && group.DeviceSerialNumber == deviceSerialNumber)
                    {
                        foreach (ActiveSession session in group.ActiveSessionList)
                        {
                            activeSessionList.Add(session);
                        }
                    }
                }

                if (isModified)
                {
                    //record been deleted so need to save
                    Save();
                }

                // An empty result is reported as null, so callers check for null rather than for a
                // zero count.
                if (activeSessionList.Count == 0)
                {
                    return null;
                }
                else
                {
                    return activeSessionList;
                }
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("[Contact] [ActiveSessionManager] [GetActiveSessions] Exception: " + ex.ToString(), DebugLog.IndentType.INDENT_NONE);
                }
                return null;
            }

        }

        /// <summary>
        /// Replaces the in-memory group list with the file's contents; when the file does not exist
        /// nothing changes.
        /// </summary>
        void Load()
        {
            if (File.Exists(_filePath))
            {
                using (FileStream fs = new FileStream(_filePath, FileMode.Open, FileAccess.Read))
                {
                    // Deserializes a whole manager and copies only its group list; the path of the
                    // loaded instance is discarded. An empty or partial file, left by a failed
                    // save, holds no sessions, so the next save writes it anew.
                    XmlSerializer activeSessionsSerializer = new XmlSerializer(typeof(ActiveSessionManager));
                    try
                    {
                        ActiveSessionManager loaded = (ActiveSessionManager)activeSessionsSerializer.Deserialize(fs);
                        _activeSessionGroupList = loaded.ActiveSessionGroupList;
                    }
                    catch (InvalidOperationException)
                    {
                    }
                }
            }
        }

        void Save()
        {
            // FileMode.Create truncates the existing file before writing, so a failure during
            // serialization can leave it empty or partial. The data folder is created if missing.
            Directory.CreateDirectory(Path.GetDirectoryName(_filePath));
            using (FileStream fs = new FileStream(_filePath, FileMode.Create, FileAccess.Write))
            {
                XmlSerializer activeSessionSerializer = new XmlSerializer(typeof(ActiveSessionManager));
                // The manager's only public read/write member is the group list, so that list with
                // its nested groups and sessions makes up the file.
                activeSessionSerializer.Serialize(fs, this);
            }
        }

        /// <summary>
        /// One bucket of sessions sharing a device serial number, contact option type and test
        /// mode; its public parameterless constructor and read/write properties let XmlSerializer
        /// rebuild it.
        /// </summary>
        public class ActiveSessionGroup
        {
            string _deviceSerialNumber;

            string _type;

            bool _testMode;

            List<ActiveSession> _activeSessionList;

            public ActiveSessionGroup(string deviceSerialNumber, string type, bool testMode)
            {
                _deviceSerialNumber = deviceSerialNumber;
                _type = type;
                _testMode = testMode;
            }

            public ActiveSessionGroup()
            {
            }

            public string DeviceSerialNumber
            {
                get { return _deviceSerialNumber; }
                set { _deviceSerialNumber = value; }
            }

            public string Type
            {
                get { return _type; }
                set { _type = value; }
            }

            public bool TestMode
            {
                get { return _testMode; }
                set { _testMode = value; }
            }

            public List<ActiveSession> ActiveSessionList
            {
                get { return _activeSessionList; }
                set { _activeSessionList = value; }
            }

            /// <summary>
            /// Null sessions are ignored; the list is created on first use because a new or
            /// deserialized group may have none.
            /// </summary>
            public void AddSession(ActiveSession session)
            {
                if (session == null)
                {
                    return;
                }
                if (_activeSessionList == null)
                {
                    _activeSessionList = new List<ActiveSession>();
                }

                _activeSessionList.Add(session);
            }

            /// <summary>
            /// Drops sessions whose creation time plus the timeout, in hours, is earlier than the
            /// current local time, and reports whether any were removed. Example: a session created
            /// at 09:00 with a timeout of "4" ends at 13:00 and is removed on any call after that.
            /// </summary>
            public bool RemoveExpiredSessions()
            {
                if (_activeSessionList == null)
                {
                    return false;
                }

                if (_activeSessionList.Count == 0)
                {
                    return false;
                }

                bool isModified = false;

                //session expiration each group should be the same
                int sessionTimeout = Convert.ToInt32(_activeSessionList[0].ContactOptionInfo.SessionTimeout);

                for (int i = 0; i < _activeSessionList.Count; i++)
                {
                    ActiveSession session = _activeSessionList[i];
                    DateTime sessionEndTime = session.DateSessionCreated.AddHours(sessionTimeout);

                    if (DebugLog.IsDebug)
                    {
                        DebugLog.LogDebugMessage("[Contact] [ActiveSessionManager] Case number: " + session.CaseID, DebugLog.IndentType.INDENT_NONE);
                        DebugLog.LogDebugMessage("[Contact] [ActiveSessionManager] Created time: " + session.DateSessionCreated.ToString(), DebugLog.IndentType.INDENT_NONE);
                        DebugLog.LogDebugMessage("[Contact] [ActiveSessionManager] Session Timeout: " + sessionTimeout.ToString(), DebugLog.IndentType.INDENT_NONE);
                        DebugLog.LogDebugMessage("[Contact] [ActiveSessionManager] Timeout time: " + sessionEndTime.ToString(), DebugLog.IndentType.INDENT_NONE);
                    }

                    if (sessionEndTime < DateTime.Now)
                    {
                        if (DebugLog.IsDebug)
                        {
                            DebugLog.LogDebugMessage("[Contact] [ActiveSessionManager] Active session is expired. To remove it: " + session.CaseID,
                            DebugLog.IndentType.INDENT_NONE);
                        }

                        _activeSessionList.Remove(session);
                        // Step back after Remove because the next session has shifted into index
                        // i; without it that session would be skipped.
                        i--;
                        isModified = true;
                    }
                }

                return isModified;
            }
        }
    }
}
