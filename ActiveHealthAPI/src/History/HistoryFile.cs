/*
 * Keeps a named history as a JSON array of data classes, one file per name under the history
 * folder, and moves the file into zip archives once it grows past a size limit. FileForAgent or
 * FileForNameAndType builds an instance. LoadFromFile fills DeserializedList, optionally filtered
 * and including the archives. AppendToFile reloads the live file when needed, adds the new items
 * and rewrites the whole file. Before the first write, FileVersioning replaces the FileInfo, and
 * the replacement is cached in a static map that all instances share, so later instances for the
 * same path reuse it.
 */
using IXVEVO.ActiveHealth.Commons;
using IXVEVO.ActiveHealth.Commons.Objects;
using IXVEVO.ActiveHealth.Commons.Properties;
using IXVEVO.ActiveHealth.Commons.Utils;
using ICSharpCode.SharpZipLib.Core;
using ICSharpCode.SharpZipLib.Zip;
using Newtonsoft.Json;
using log4net;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;

namespace IXVEVO.ActiveHealth.API.History
{
    internal class HistoryFile
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(HistoryFile));

        /// <summary>
        /// 10485760 is 10 * 1024 * 1024 bytes. AppendToFile compresses only once the file is
        /// strictly larger than this.
        /// </summary>
        public const int DEFAULT_HISTORY_FILE_SIZE = 10485760; // 10 MB

        /// <summary>
        /// Maps the full name a file had before it was made writable to the FileInfo that
        /// FileVersioning returned for it. It is shared by all instances and locked on every
        /// access.
        /// </summary>
        private static readonly Dictionary<string, FileInfo> _tempFiles = new Dictionary<string, FileInfo>();

        private FileInfo _file;
        /// <summary>
        /// Null until the first load. After a load it is a List of _itemType holding what that load
        /// kept plus anything appended since.
        /// </summary>
        private IList _deserializedClasses;
        private Type _itemType;
        private string _identifier;
        private int _maxFileSize;
        /// <summary>
        /// Set when the last load threw, so that AppendToFile archives the file instead of
        /// overwriting its content.
        /// </summary>
        private bool _loadedWithCriteria;
        private bool _unreadable;

        public static HistoryFile FileForAgent(Commons.Agent agent, int maxFileSize = DEFAULT_HISTORY_FILE_SIZE)
        {
            // The HPApps agent gets the facade instead of a per-agent JSON file.
            if (agent is IXVEVO.ActiveHealth.API.Agents.HPApps.HPAppsAgent)
            {
                return new IXVEVO.ActiveHealth.API.Agents.HPApps.HPAppsHistoryFileFacade(maxFileSize);
            }

            // For example, an agent named Disk gives Disk.json in the history folder.
            string filePath = Path.Combine(ActiveHealthConstants.HistoryFolder, agent.Name + ".json");
            FileInfo historyFileToUse;
            lock (_tempFiles)
            {
                // A path already made writable reuses the cached FileInfo. Refresh discards its
                // cached Exists and Length, so later size checks see the current file.
                if (_tempFiles.ContainsKey(filePath))
                {
                    historyFileToUse = _tempFiles[filePath];
                    historyFileToUse.Refresh();
                }
                else
                {
                    historyFileToUse = new FileInfo(filePath);
                }
            }
            // The item type comes from the agent's DataClassType, so the JSON is deserialized as a
            // list of that type.
            return new HistoryFile(historyFileToUse, agent.DataClassType, agent.Name, maxFileSize);
        }

        /// <summary>
        /// Uses the same cached-path lookup as FileForAgent, for callers that have only a name and
        /// a type.
        /// </summary>
        public static HistoryFile FileForNameAndType(string name, Type type, int maxFileSize = DEFAULT_HISTORY_FILE_SIZE)
        {
            string filePath = Path.Combine(ActiveHealthConstants.HistoryFolder, name + ".json");
            FileInfo historyFileToUse;
            lock (_tempFiles)
            {
                if (_tempFiles.ContainsKey(filePath))
                {
                    historyFileToUse = _tempFiles[filePath];
                    historyFileToUse.Refresh();
                }
                else
                {
                    historyFileToUse = new FileInfo(filePath);
                
                }
            }
            return new HistoryFile(historyFileToUse, type, name, maxFileSize);
        }

        #region API methods

        /// <summary>
        /// Null before any load has run.
        /// </summary>
        public IList DeserializedList
        {
            get { return _deserializedClasses; }
        }

        public FileInfo BackingFile
        {
            get { return _file; }
        }

        /// <summary>
        /// Nothing is read here. The list stays null until LoadFromFile or AppendToFile runs.
        /// </summary>
        protected HistoryFile(FileInfo file, Type itemType, string identifier, int maxFileSize)
        {
            _file = file;
            _identifier = identifier;
            _itemType = itemType;
            _maxFileSize = maxFileSize;
        }

        /// <summary>
        /// Compresses the current history file into a zip archive and saves it to the Compressed folder
        /// of the history directory as [identifier]_[time.now in timestamp format].zip
        /// then clears the history file for it to be written anew
        /// </summary>
        protected void CompressToOldHistory()
        {
            LOG.InfoFormat("[{0}] Compressing {1} due to size being above the max ({2:F2}/{3:F2}kb)", _identifier, _file.Name,
                ((float)_file.Length) / 1024, ((float)_maxFileSize) / 1024);

            // For example, identifier Disk gives Compressed/Disk_<timestamp>.zip beside the live
            // file. LoadFromFile later finds these archives by the pattern Disk_*.
            string destinationFile = string.Format("{0}/Compressed/{1}_{2}.zip", _file.Directory.FullName, _identifier,
                TimeUtils.UtcNowTimestamp());

            FileInfo destinationFileInfo = new FileInfo(destinationFile);

            //If this is a suitable version of windows, create a high integrity copy
            if (FileVersioning.Instance.IsActive)
            {
                // When FileVersioning is active, the archive is written at the path it returns
                // instead of the computed one.
                destinationFileInfo = FileVersioning.Instance.AddFile(destinationFileInfo);
            }

            // Creates the Compressed folder on first use. It does nothing if the folder already
            // exists.
            destinationFileInfo.Directory.Create();

            DateTime start = DateTime.Now;

            // CreateNew throws if an archive with the same name already exists, and that exception
            // reaches the caller.
            using (var originalFileStream = new FileStream(destinationFileInfo.FullName, FileMode.CreateNew, FileAccess.ReadWrite))
            using (var zipOutputStream = new ZipOutputStream(originalFileStream))
            {
                // Level 9 is the strongest deflate compression.
                zipOutputStream.SetLevel(9);

                // The archive holds a single entry named after the identifier. LoadFromFile reads
                // entry 0 of each archive, so this entry must come first.
                var entry = new ICSharpCode.SharpZipLib.Zip.ZipEntry(_identifier + ".json");
                entry.Size = _file.Length;
                entry.DateTime = _file.LastWriteTime;

                zipOutputStream.PutNextEntry(entry);

                byte[] buffer = new byte[4096];
                using (var inputStream = File.OpenRead(_file.FullName))
                {
                    StreamUtils.Copy(inputStream, zipOutputStream, buffer);
                }
                //finish writing the zip file
                zipOutputStream.CloseEntry();

                // IsStreamOwner makes Close also close the FileStream, so the zip is complete
                // before the live file is touched.
                zipOutputStream.IsStreamOwner = true;
                zipOutputStream.Close();

                // The live file is emptied only after the archive is finished. The empty file
                // deserializes as null, which LoadFromFile treats as no items.
                _file.Delete();
                _file.Create().Close();
            }

            LOG.DebugFormat("[{0}] Compressing took {1}ms", _identifier, (DateTime.Now - start).TotalMilliseconds);
        }

        #endregion

        #region internal methods

        private Type GetItemListType()
        {
            // For example, an item type DiskData gives List<DiskData>, so Json.NET builds typed
            // items.
            return typeof(List<>).MakeGenericType(_itemType);
        }

        private IList CreateListInstance()
        {
            return (IList)Activator.CreateInstance(GetItemListType());
        }

        private void MakeFileWritable()
        {
            LOG.DebugFormat("[{0}] Making file {1} writable...", _identifier, _file.FullName);
            lock (_tempFiles)
            {
                // ContainsValue compares by reference, so only the exact FileInfo cached earlier
                // counts as already writable.
                if (_tempFiles.ContainsValue(_file))
                {
                    LOG.DebugFormat("[{0}] File was already writable", _identifier);
                }
                else
                {
                    // Registers the file with FileVersioning and replaces _file with the result,
                    // which later writes and the factories then use.
                    _file = _tempFiles[_file.FullName] = FileVersioning.Instance.AddFile(_file);
                    LOG.DebugFormat("[{0}] File is now writable: {1}", _identifier, _file.FullName);
                }
            }
        }

        #endregion

        #region loading from and writing to file

        /// <summary>
        /// Loads the data from the file into memory
        /// </summary>
        public void LoadFromFile<DC>(bool loadCompressed, Func<DC, bool> listingCriteria) where DC : DataClass
        {
            try
            {
                // A new list is created on every load, so reloading never duplicates items.
                _deserializedClasses = CreateListInstance();
                // This flag records a filtered load, or one with the archives, so that AppendToFile
                // reloads the live file alone first. Otherwise the rewrite would drop the records
                // the filter excluded, or copy the archived ones into the live file.
                _loadedWithCriteria = listingCriteria != null || loadCompressed;
                _unreadable = false;

                IList items;

                if (loadCompressed)
                {
                    try
                    {
                        DirectoryInfo compressedDir = new DirectoryInfo(string.Format("{0}\\Compressed", _file.Directory.FullName));
                        if (compressedDir.Exists)
                        {
                            // Archives are matched by identifier prefix and read in whatever order
                            // GetFiles returns them.
                            FileInfo[] compressedFiles = compressedDir.GetFiles(string.Format("{0}_*", _identifier));

                            foreach (FileInfo compressedFile in compressedFiles)
                            {
                                using (FileStream fs = compressedFile.OpenRead())
                                using (ZipFile zipFile = new ZipFile(fs))
                                using (Stream s = zipFile.GetInputStream(0))
                                using (var reader = new StreamReader(s))
                                {

                                    JsonSerializer serializer = new JsonSerializer();

                                    // Each archive holds a complete JSON array of the item list
                                    // type.
                                    items = (IList)serializer.Deserialize(reader, GetItemListType());

                                    foreach (var item in items)
                                    {
                                        // The criteria sees each item cast to DC. If the cast
                                        // fails, the catch below handles it and the remaining
                                        // archives are skipped.
                                        if (listingCriteria == null || listingCriteria((DC)item))
                                        {
                                            _deserializedClasses.Add(item);
                                        }
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failing archive is only logged. The live file is still loaded and
                        // _unreadable stays false.
                        LOG.ErrorFormat("[{0}] Error while loading data from compressed history files for '{1}': {2}", _identifier, _file.FullName, ex);
                    }
                }

                // If there is no live file yet, the list is left empty, which is the normal
                // starting state for appending.
                if (!_file.Exists)
                {
                    return;
                }

                // The whole file is read at once as one JSON array. An empty file gives null.
                items = (IList)JsonConvert.DeserializeObject(File.ReadAllText(_file.FullName), GetItemListType());

                if (items != null)
                {
                    foreach (var item in items)
                    {
                        if (listingCriteria == null || listingCriteria((DC)item))
                        {
                            _deserializedClasses.Add(item);
                        }
                    }
                }
            }
            catch(Exception e)
            {
                // Any failure leaves the list holding whatever was added before it and marks the
                // file unreadable.
                LOG.ErrorFormat("[{0}] Error while loading data from history file '{1}': {2}", _identifier, _file.FullName, e);
                _unreadable = true;
            }
        }

        public void LoadFromFile(bool loadCompressed)
        {
            // Loads without a filter. DataClass only satisfies the generic constraint, because no
            // cast runs when the criteria is null.
            LoadFromFile<DataClass>(loadCompressed, null);
        }

        /// <summary>
        /// Appends the given data to the file.
        /// If the file is too large, it will be copied into a timestamp-named copy,
        /// compressed, and saved in the /Compressed folder and new data will be appended to the main file
        /// </summary>
        /// <param name="newData"></param>
        public void AppendToFile(IList newData)
        {
            // Must run before locking _file, because it can replace _file with the writable
            // FileInfo.
            MakeFileWritable();
            // Locks the FileInfo object itself, so instances that share a cached FileInfo append
            // one at a time.
            lock (_file)
            {
                LOG.DebugFormat("[{0}] Appeding {1} new data classes", _identifier, newData.Count);
                if (_file.Exists)
                {
                    LOG.DebugFormat("[{0}] Appeding to a {1}kb file", _identifier, _file.Length / 1024);
                }
                // The check is strictly greater than the limit, so a file of exactly 10485760
                // bytes is appended to once more.
                if (_file.Exists && _file.Length > _maxFileSize)
                {
                    CompressToOldHistory();
                    // Dropping the list forces the now-empty file to be reloaded below, so
                    // archived items are not written back into it.
                    _deserializedClasses = null;
                }

                // A filtered load, or one that included the archives, is not a copy of the live
                // file. The live file is therefore reloaded unfiltered before it is rewritten.
                if (_deserializedClasses == null || _loadedWithCriteria)
                {
                    LoadFromFile(false);
                }

                if (_unreadable)
                {
                    // A live file that can't be read is kept among the archives, not overwritten.
                    CompressToOldHistory();
                }

                // New items follow the existing ones, and the whole list is then rewritten rather
                // than appended to the file.
                foreach (var item in newData)
                {
                    _deserializedClasses.Add(item);
                }

                // Creates the history folder on the first write.
                if (!_file.Directory.Exists)
                {
                    _file.Directory.Create();
                }

                // Null properties are left out of the written JSON, and Indented formatting keeps
                // the file readable.
                File.WriteAllText(_file.FullName, JsonConvert.SerializeObject(_deserializedClasses, Formatting.Indented,
                    new JsonSerializerSettings {NullValueHandling = NullValueHandling.Ignore}));
            }
        }

        internal static void ClearTempFiles()
        {
            // Only forgets the cached writable FileInfo objects. Factories called afterwards start
            // again from the plain path.
            _tempFiles.Clear();
        }

        #endregion
    }
}
