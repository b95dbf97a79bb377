/*
 * Reads and writes INI-style settings keyed by section and key. ForFile hands out one parser per
 * path string, and the file text is cached per path, so the disk is read once per path until
 * RefreshCache. Each Get*Setting call rebuilds the table from the cached text under the
 * _FILE_CONTENTS lock, so it sees text saved by any parser for that path and drops unsaved
 * changes. SaveSettings turns the table back into text, caches it and stores it through
 * FileVersioning and HashStore. Locks are taken _FILE_PARSERS before _FILE_CONTENTS, never the
 * reverse.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using IXVEVO.ActiveHealth.Commons.Objects;
using IXVEVO.ActiveHealth.Commons.Security;
using log4net;

namespace IXVEVO.ActiveHealth.Commons.Utils
{
    public class IniParser
    {
        /// <summary>
        /// Used as the Hashtable key; struct equality compares Section and Key by value and
        /// case-sensitively, so "[Main]" and "[main]" are different sections.
        /// </summary>
        private struct SectionPair
        {
            public String Section;
            public String Key;
        }

        private static readonly ILog LOG = LogManager.GetLogger(typeof (IniParser));

        private readonly Hashtable _keyPairs = new Hashtable();
        private readonly String _iniFilePath;

        /// <summary>
        /// Keyed by the exact path string, so two spellings of one file get separate parsers and
        /// separate cached text.
        /// </summary>
        private static readonly Dictionary<String, IniParser> _FILE_PARSERS = new Dictionary<string, IniParser>();

        private static readonly Dictionary<String, String> _FILE_CONTENTS = new Dictionary<String, String>();

        public static IniParser ForFile(String iniPath)
        {
            IniParser parser;
            lock (_FILE_PARSERS)
            {
                if (!_FILE_PARSERS.TryGetValue(iniPath, out parser))
                {
                    parser = new IniParser(iniPath);
                    _FILE_PARSERS[iniPath] = parser;
                }
            }
            return parser;
        }



        /// <summary>
        /// Drops each cached text and builds a new parser, whose constructor rereads the disk and
        /// recaches it; parsers handed out earlier also see that text on their next read.
        /// </summary>
        internal static void RefreshCache()
        {
            LOG.Info("Refreshing Cache");
            // ReSharper disable UnsatisfiedResourceAccessContract

            lock (_FILE_PARSERS)
            {
                // Copying the keys lets the loop assign into _FILE_PARSERS without enumerating it
                // at the same time.
                var keys = new List<String>(_FILE_PARSERS.Keys);

                keys.ForEach(path =>
                {
                    lock (_FILE_CONTENTS)
                    {
                        _FILE_CONTENTS.Remove(path);
                    }
                    _FILE_PARSERS[path] = new IniParser(path);
                }
                    );
            }
// ReSharper restore UnsatisfiedResourceAccessContract
        }


        private IniParser(String iniPath)
        {
            _iniFilePath = iniPath;
            LoadData();
        }

        /// <summary>
        /// Lines are trimmed and blank lines skipped; "[x]" starts section x, and lines before any
        /// header go to "ROOT". Other lines split at the first '=' only: "a=b=c" gives key "a" and
        /// value "b=c", "a = b" gives key "a " and value " b", and a line without '=' gets a null
        /// value. Comment lines are not special and become keys, and a missing file reads as empty
        /// text.
        /// </summary>
        private void LoadData()
        {
            lock (_FILE_CONTENTS)
            {
                _keyPairs.Clear();
                // if file contents are in memory read them
                String fileContents = null;
                if (!_FILE_CONTENTS.TryGetValue(_iniFilePath, out fileContents))
                {
                    // not in memory read from file system
                    LOG.DebugFormat("Loaded {0} from disk, will cache it in memory", _iniFilePath);
                    fileContents = File.Exists(_iniFilePath) ? File.ReadAllText(_iniFilePath) : "";
                    _FILE_CONTENTS[_iniFilePath] = fileContents;


                }
                String fileSection = null;

                using (TextReader strReader = new StringReader(fileContents))
                {
                    String newLine = strReader.ReadLine();
                    while (newLine != null)
                    {
                        newLine = newLine.Trim();
                        if (newLine != "")
                        {
                            if (newLine.StartsWith("[") && newLine.EndsWith("]"))
                                fileSection = newLine.Substring(1, newLine.Length - 2);
                            else
                            {
                                String[] keyPair = newLine.Split(new[] {'='}, 2);
                                String value = null;
                                if (fileSection == null)
                                {
                                    fileSection = "ROOT";
                                }
                                SectionPair pair;
                                pair.Section = fileSection;
                                pair.Key = keyPair[0];
                                if (keyPair.Length > 1)
                                    value = keyPair[1];

                                // A key that repeats within a section keeps its last value.
                                _keyPairs[pair] = value;
                            }
                        }

                        newLine = strReader.ReadLine();
                    }
                }
            }
        }

        /// <summary>
        /// Returns null both for an absent key and for a key written without '='.
        /// </summary>
        private string GetSetting(String sectionName, String settingName)
        {
            String value = null;
            lock (_FILE_CONTENTS)
            {
                LoadData();


                SectionPair pair;
                pair.Section = sectionName;
                pair.Key = settingName;

                value = (string) _keyPairs[pair];

            }
            return value;
        }




        /// <summary>
        /// An absent key gives defaultValue, but text that TryParse rejects, such as "yes", gives
        /// false rather than the default.
        /// </summary>
        public bool GetBoolSetting(String sectionName, String settingName, bool defaultValue = false)
        {
            String value = GetSetting(sectionName, settingName);
            if (value == null)
                return defaultValue;
            else
            {
                bool returnValue;
                if (Boolean.TryParse(value, out returnValue))
                    return returnValue;
                else
                    return false;
            }
        }

        /// <summary>
        /// An absent key gives defaultValue, which is int.MinValue if none is passed, while
        /// unparsable text such as "12abc" gives 0, not the default.
        /// </summary>
        public int GetIntSetting(String sectionName, String settingName, int defaultValue = int.MinValue)
        {
            String value = GetSetting(sectionName, settingName);
            if (value == null)
                return defaultValue;
            else
            {
                int returnValue;
                if (int.TryParse(value, out returnValue))
                    return returnValue;
                else
                    return 0;
            }
        }

        /// <summary>
        /// "key=" yields an empty string, not defaultValue, since only null falls back.
        /// </summary>
        public String GetStringSetting(String sectionName, String settingName, String defaultValue = null)
        {
            String value = GetSetting(sectionName, settingName);
            return value ?? defaultValue;
        }

        /// <summary>
        /// Reloads first, so the table starts from the cached text and only this one change is
        /// added. Inside the class a string argument binds to this overload, which does not save.
        /// </summary>
        private void AddSetting(String sectionName, String settingName, String settingValue)
        {
            LoadData();

            SectionPair pair;
            pair.Section = sectionName;
            pair.Key = settingName;

            if (_keyPairs.ContainsKey(pair))
                _keyPairs.Remove(pair);

            _keyPairs.Add(pair, settingValue);
        }

        public void AddSetting(String sectionName, String settingName, object settingValue)
        {
            // Added and saved under the lock that every read reloads the table under, so a read
            // in between cannot drop the new value.
            lock (_FILE_CONTENTS)
            {
                // A null value adds nothing, but the table is still saved, which rewrites the file
                // in normalized form.
                if (settingValue != null)
                {
                    AddSetting(sectionName, settingName, settingValue.ToString());
                }

                SaveSettings();
            }
        }

        /// <summary>
        /// Rebuilds the whole text from the table: sections and keys come out in Hashtable order,
        /// not file order, blank lines are lost, and null-valued keys are written bare. ROOT keys
        /// get a "[ROOT]" header, which reads back into the same section.
        /// </summary>
        public void SaveSettings()
        {
            LOG.DebugFormat("Saving {0}", _iniFilePath);
            lock (_FILE_CONTENTS)
            {
                ArrayList sections = new ArrayList();
                String settingValue = "";
                String newFileData = "";

                foreach (SectionPair tmpPair in _keyPairs.Keys)
                {
                    if (!sections.Contains(tmpPair.Section))
                        sections.Add(tmpPair.Section);
                }
                foreach (String sectionName in sections)
                {
                    newFileData = newFileData + "[" + sectionName + "]\r\n";

                    foreach (SectionPair tmpPair in _keyPairs.Keys)
                    {
                        if (tmpPair.Section == sectionName)
                        {
                            settingValue = (string) _keyPairs[tmpPair];
                            if (settingValue != null)
                                settingValue = '=' + settingValue;
                            newFileData = newFileData + tmpPair.Key + settingValue + "\r\n";
                        }
                    }

                    newFileData = newFileData + "\r\n";
                }


                try
                {
                    // The cache is set before storing, so if storing fails the error is only
                    // logged and reads in this process still see the new text.
                    _FILE_CONTENTS[_iniFilePath] = newFileData; // cache it
                    
                    FileVersioning.Instance.SetString(new FileInfo(_iniFilePath), newFileData); // save it
                    HashStore.Instance.UpdateHash(_iniFilePath);
                }
                catch (Exception e)
                {
                    LOG.Error("Unable to save ini file", e);
                }
            }
        }

        /// <summary>
        /// Empties both the cached text and the stored file, and this parser's table stays as it is
        /// until its next read reloads from the empty text.
        /// </summary>
        public void Reset()
        {
            lock (_FILE_CONTENTS)
            {
                LOG.DebugFormat("Resetting {0}", _iniFilePath);
                _FILE_CONTENTS[_iniFilePath] = "";
                FileVersioning.Instance.SetString(new FileInfo(_iniFilePath), "");
                HashStore.Instance.UpdateHash(_iniFilePath);
            }
        }
    }
}
