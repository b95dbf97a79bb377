/*
 * Runs every loaded agent on its own thread, with a semaphore capping how many collect at once. It
 * gathers their new data classes through a shared collector, which spills them in batches to
 * indented JSON files on background threads and moves each agent's records into its history file.
 * Before an agent runs, its state and history files are checked against the hash store and deleted
 * if they do not match. Run must come first. It builds and records the unit, starts the agents and
 * waits for them, then writes a status record. Flush then writes the last batch, forces every
 * history update and waits for all serializer threads before returning the JSON files.
 */
using IXVEVO.ActiveHealth.API.Agents;
using IXVEVO.ActiveHealth.API.History;
using IXVEVO.ActiveHealth.API.Performance;
using IXVEVO.ActiveHealth.Commons;
using IXVEVO.ActiveHealth.Commons.Interfaces;
using IXVEVO.ActiveHealth.Commons.Objects;
using IXVEVO.ActiveHealth.Commons.Properties;
using IXVEVO.ActiveHealth.Commons.Security;
using IXVEVO.ActiveHealth.Commons.Utils;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using HPApps = IXVEVO.ActiveHealth.API.Agents.HPApps;

namespace IXVEVO.ActiveHealth.API.DataGeneration
{
    public class AgentRunner
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(AgentRunner));

        // The format used to generate the file name for an agent's serialized history
        private static readonly string HISTORY_FORMAT = ActiveHealthConstants.HistoryFolder + @"\{1}.json";

        /// <summary>
        /// Optional. It is applied in Run after BuildUnit has already compared the unit with
        /// history and appended it, and before any batch is serialized with it.
        /// </summary>
        public IUnitTransformer UnitTransformer { private get; set; }

        /// <summary>
        /// Defaults to the processor count and is only read when Run creates the semaphore, so
        /// later changes do not affect a run already started. A value below 1 makes the Semaphore
        /// constructor throw.
        /// </summary>
        private int _maxConcurrentAgents = Environment.ProcessorCount;

        public int MaxConcurrentAgents
        {
            get { return _maxConcurrentAgents; }
            set { _maxConcurrentAgents = value; }
        }

        /// <summary>
        /// Used for the Unit and Status histories and for history appends of agents that are not
        /// HPApps agents. HPApps history and all hash checks use
        /// HistoryFile.DEFAULT_HISTORY_FILE_SIZE instead.
        /// </summary>
        private int _maxHistoryFileSize = HistoryFile.DEFAULT_HISTORY_FILE_SIZE;

        public int MaxHistoryFileSize
        {
            get { return _maxHistoryFileSize; }
            set
            {
                LOG.DebugFormat("Setting MaxHistoryFileSize to {0}", value);
                _maxHistoryFileSize = value;
            }
        }

        private readonly IAgentLoader _agentLoader;

        private Semaphore _agentSemaphore;
        private Unit _unit;
        private DataClassCollector _collector;
        private List<Thread> _agentThreads;
        /// <summary>
        /// Each agent thread adds one summary line under a lock. Run reads the list only after the
        /// joins.
        /// </summary>
        private readonly List<string> _agentResult = new List<string>();

        public AgentRunner(IAgentLoader customAgentLoader)
        {
            _agentLoader = customAgentLoader;
        }

        public AgentRunner() : this(new DefaultAgentLoader()) { }

        /// <summary>
        /// The order matters: _unit must exist before the collector's serializer threads read it,
        /// and the collector and semaphore must exist before any agent thread starts.
        /// </summary>
        public List<FileInfo> Run()
        {
            // Always update the Unit even if it hasn't changed

            _unit = BuildUnit();
            if (UnitTransformer != null)
            {
                UnitTransformer.Transform(_unit);
            }

            _collector = new DataClassCollector(this, _maxHistoryFileSize);
            DirectoryInfo stateFolder = new DirectoryInfo(ActiveHealthConstants.AgentStateFolder); stateFolder.Create();

            // Setup agent semaphore
            LOG.InfoFormat("Setting up semaphore to {0} concurrent agents...", _maxConcurrentAgents);
            _agentSemaphore = new Semaphore(_maxConcurrentAgents, _maxConcurrentAgents);

            // Start agent threads
            _agentThreads = new List<Thread>();
            // All threads are started at once. Each blocks in QueryAgentDelegate until a semaphore
            // slot frees, so the three-minute join timeout also counts time spent waiting for a
            // slot.
            List<Agent> agents = _agentLoader.LoadAgents();

            // Sampling covers only the agent phase; it stops before the status record is built
            // from its averages and peaks.
            ProcessPerformanceCounter performanceCounter = new ProcessPerformanceCounter("ActiveHealth", ProcessPerformanceCounter.DEFAULT_SAMPLE_INTERVAL);
            performanceCounter.StartCollecting();

            DateTime agentsStart = DateTime.UtcNow;

            agents.ForEach(agent =>
            {
                Thread thread = new Thread(new ParameterizedThreadStart(QueryAgentDelegate));
                thread.IsBackground = true;
                _agentThreads.Add(thread);
                thread.Start(agent);
            });

            // Joins happen one after another, so the three-minute limit runs from when each Join
            // starts, not from agentsStart. Threads joined later may get more time, and the total
            // wait can pass three minutes per agent.
            _agentThreads.ForEach(thread =>
            {
                if (!thread.Join(TimeSpan.FromMinutes(3)))
                {
                    thread.Abort();
                }
            });

            TimeSpan elapsedTime = DateTime.UtcNow - agentsStart;

            performanceCounter.StopCollecting();

            EventLogUtils.WriteEntryInEvents(
                string.Format("Agents finished running. {0} total new dataclasses:\n{1}", _collector.TotalDataClasses, string.Join("\n", _agentResult.ToArray())),
                EventLogEntryType.Information,
                WindowsEventCodes.AgentsFinishedCollecting);

            // The status record is added to the publish list here, so the Flush below always has
            // at least one item and therefore always forces the history update.
            CollectStatus(performanceCounter, agents.Count, elapsedTime);

            // Blocks until every serializer thread, including those started during collection, has
            // finished. Only then is SerializedFiles complete.
            _collector.Flush();
            return _collector.SerializedFiles;
        }

        /// <summary>
        /// Builds one status record from the performance samples and the sizes of the data folders.
        /// It appends the record straight to the Status history and queues it for the final JSON
        /// batch.
        /// </summary>
        private void CollectStatus(ProcessPerformanceCounter performanceCounter, int agentCount, TimeSpan elapsedTime)
        {
            string commonDataFolder = ActiveHealthConstants.CommonDataFolderPath;

            StatusDataClass status = new StatusDataClass();

            status.DateTime = DateTime.Now;
            // Fixed at 1, unlike agent records, whose Instance comes from the collector's per-type
            // counter.
            status.Instance = 1;

            status.AverageCpuUsage = performanceCounter.AverageCpuUsage;
            status.AverageIORead = performanceCounter.AverageIORead;
            status.AverageIOWrite = performanceCounter.AverageIOWrite;

            // Each size is divided by 1024 twice, so for example 5,242,880 becomes 5.0.
            status.ProgramDataFolderSize = FileSystemUtils.FolderSize(new DirectoryInfo(commonDataFolder)) / 1024f / 1024f;
            status.TransferInterfaceFolderSize = FileSystemUtils.FolderSize(new DirectoryInfo(Path.Combine(commonDataFolder, "Transfer Interface"))) / 1024f / 1024f;
            status.HistoryFolderSize = FileSystemUtils.FolderSize(new DirectoryInfo(Path.Combine(commonDataFolder, "History"))) / 1024f / 1024f;
            status.LogsFolderSize = FileSystemUtils.FolderSize(new DirectoryInfo(Path.Combine(commonDataFolder, "Logs"))) / 1024f / 1024f;
            status.AgentsRun = agentCount;
            // The value is the wall-clock span from just before the first agent thread starts to
            // just after the last join, truncated to whole milliseconds.
            status.AgentsElapsedTime = (long)elapsedTime.TotalMilliseconds;
            status.PeakMemoryUsage = performanceCounter.PeakMemoryUsage;
            status.AverageMemoryUsage = performanceCounter.AverageMemoryUsage;
            status.PeakCpuUsage = performanceCounter.PeakCpuUsage;
            status.PeakIORead = performanceCounter.PeakIORead;
            status.PeakIOWrite = performanceCounter.PeakIOWrite;
            

            HistoryFile.FileForNameAndType("Status", typeof(StatusDataClass), _maxHistoryFileSize)
                .AppendToFile(new List<StatusDataClass>() { status });

            _collector.DataClassesCollected.Add(status);
        }

        /// <summary>
        /// Thread entry point for one agent. It takes a semaphore slot, registers the agent with
        /// the collector, validates its files, lets it collect, and adds a summary line. Every
        /// exception is caught, so the slot is released at the end.
        /// </summary>
        private void QueryAgentDelegate(object agentObj)
        {
            _agentSemaphore.WaitOne();

            Agent agent = (Agent)agentObj;
            
            LOG.InfoFormat("Querying agent {0} for new data classes...", agent.Name);
            try
            {
                // This must come before CollectNewDataClasses, because Collect indexes both
                // dictionaries by this agent and its DataClassType.
                _collector.InitializeAgent(agent);

                // The timing starts before the hash checks, so the reported milliseconds include
                // validation as well as collection.
                DateTime startTime = DateTime.UtcNow;

                // Check state file hash
                FileInfo stateFile = FindStateFileForAgent(agent);

                LOG.DebugFormat("Checking if state file for agent {0} hasn't been tampered with...", agent.Name);
                ValidateFileHash(stateFile, WindowsEventCodes.SecurityStateTamperedWith);

                // Check history file hash
                LOG.DebugFormat("Checking if history files for agent {0} hasn't been tampered with...", agent.Name);

                // HPApps agents keep one history file per app, so each app's file is validated;
                // other agents have a single history file.
                if (agent is HPApps.HPAppsAgent)
                {
                    HPApps.HPAppsAgent appsAgent = (HPApps.HPAppsAgent)agent;
                    appsAgent.AppsMetadata.ForEach(metadata =>
                        ValidateFileHash(HistoryFile.FileForNameAndType(metadata.HistoryFileName,
                            typeof(HPApps.HPAppsBaseDataClass), HistoryFile.DEFAULT_HISTORY_FILE_SIZE).BackingFile,
                                WindowsEventCodes.SecurityHistoryTamperedWith)
                    );
                }
                else
                {
                    ValidateFileHash(HistoryFile.FileForAgent(agent, HistoryFile.DEFAULT_HISTORY_FILE_SIZE).BackingFile,
                        WindowsEventCodes.SecurityHistoryTamperedWith);
                }

                // Collect new events
                agent.CollectNewDataClasses(stateFile, _collector);

                var elapsedTime = DateTime.UtcNow - startTime;

                // Counts every data class the agent collected, since Collect counts them under its
                // DataClassType.
                int dataClassCount;
                lock (_collector.TotalNumberOfDataClassesOfType)
                {
                    dataClassCount = _collector.TotalNumberOfDataClassesOfType[agent.DataClassType];
                }

                if (dataClassCount > 0)
                {
                    LOG.InfoFormat("Agent {0} returned {1} new data classes in {2}ms.", agent.Name, dataClassCount, elapsedTime.TotalMilliseconds);
                    lock (_agentResult)
                    {
                        // The suffix "es" is added only for counts above one, e.g. " * X: 3
                        // dataclasses in 120ms".
                        _agentResult.Add(string.Format(" * {0}: {1} dataclass{2} in {3}ms", agent.Name, dataClassCount, dataClassCount > 1 ? "es" : "", (int)elapsedTime.TotalMilliseconds));
                    }
                }
                else
                {
                    LOG.InfoFormat("Agent {0} returned no new data classes.", agent.Name);
                    lock (_agentResult)
                    {
                        _agentResult.Add(string.Format(" * {0}: no new dataclass in {1}ms", agent.Name, (int)elapsedTime.TotalMilliseconds));
                    }
                }
            }
            catch (ThreadAbortException)
            {
                LOG.WarnFormat("Agent {0} took too long to finish. Aborting.", agent.Name);
                EventLogUtils.WriteEntryInEvents(
                    string.Format("Agent {0} took too long to finish", agent.Name),
                    EventLogEntryType.Warning,
                    WindowsEventCodes.AgentAborted
                );
                // Without this the abort is thrown again at the end of the catch, and the slot
                // below is never released for the agents still waiting.
                Thread.ResetAbort();
            }
            catch (Exception e)
            {
                LOG.WarnFormat("Agent {0} threw an exception: {1}", agent.Name, e);
                EventLogUtils.WriteEntryInEvents(
                    string.Format("Agent {0} threw an exception: {1}", agent.Name, e.ToString()),
                    EventLogEntryType.Error,
                    agent.DefaultErrorCode
               );
            }

            _agentSemaphore.Release();
        }

        /// <summary>
        /// Validates a file against the hash store. A missing file is skipped without any check. A
        /// DOESNT_MATCH result writes a security warning to the event log; any other non-matching
        /// result is only logged. In both cases the file is deleted.
        /// </summary>
        private void ValidateFileHash(FileInfo file, WindowsEventCodes errorCode)
        {
            // A FileInfo caches its state, so this refresh makes the Exists test reflect the disk
            // now.
            file.Refresh();
            if (!file.Exists) { return; }

            var validationResult = HashStore.Instance.Validate(file.FullName);
            LOG.DebugFormat("Hash validation for {0} is {1}", file.FullName, validationResult);

            if (validationResult != HashStore.HashMatchingResult.MATCHES)
            {
                if (validationResult == HashStore.HashMatchingResult.DOESNT_MATCH)
                {
                    string message = string.Format("-- SECURITY WARNING -- File '{0}' has been tampered with! It will be deleted.", file.FullName);
                    LOG.WarnFormat(message);
                    EventLogUtils.WriteEntryInEvents(
                        message,
                        EventLogEntryType.Warning,
                        errorCode
                   );
                }
                else
                {
                    LOG.InfoFormat("File '{0}' state is unkown, deleting it to avoid data injection", file.FullName);
                }

                if (file.Exists)
                {
                    file.Delete();
                }
                // This refresh lets the caller's FileInfo report the deletion, which matters
                // because the same state FileInfo is handed to the agent.
                file.Refresh();
            }
        }

        /// <summary>
        /// The name comes from the agent's runtime type, so every instance of one agent class
        /// shares the same .dat file. The folder is created if needed, but the file itself is not.
        /// </summary>
        private FileInfo FindStateFileForAgent(Agent agent)
        {
            FileInfo fileInfo = new FileInfo(Path.Combine(ActiveHealthConstants.AgentStateFolder, agent.GetType().FullName + ".dat"));
            if (!fileInfo.Directory.Exists)
            {
                fileInfo.Directory.Create();
            }
            return fileInfo;
        }

        /// <summary>
        /// Closes the semaphore that Run created.
        /// </summary>
        public void Dispose()
        {
            _agentSemaphore.Close();
        }

        /// <summary>
        /// Creates the default unit and appends it to the Unit history only when the history is
        /// empty or its last entry is not Equals to the new unit. The new unit is returned either
        /// way.
        /// </summary>
        private Unit BuildUnit()
        {
            Unit unit = Unit.CreateDefault();

            // We only append a new Unit if it's different from the last time
            HistoryFile historyFile = HistoryFile.FileForNameAndType("Unit", typeof(Unit), _maxHistoryFileSize);

            historyFile.LoadFromFile(false);

            if (historyFile.DeserializedList.Count == 0) //history file is empty
            {
                historyFile.AppendToFile(new List<Unit>() { unit });
            }
            else
            {
                Unit lastUnit = (Unit)historyFile.DeserializedList[historyFile.DeserializedList.Count - 1];
                if (!unit.Equals(lastUnit))
                {
                    historyFile.AppendToFile(new List<Unit>() { unit });
                }
            }

            return unit;
        }

        /// <summary>
        /// A single instance is shared by all agent threads of one run, so each collection it owns
        /// is locked on itself. Records go to a per-agent list, which later feeds history, and,
        /// when publishable, to a common list that is spilled to JSON in batches.
        /// </summary>
        private class DataClassCollector : IDataClassCollector
        {
            private readonly List<Thread> _serializingThreads = new List<Thread>();

            /// <summary>
            /// This is an estimated size used only to turn record counts into byte thresholds; no
            /// actual serialized size is measured.
            /// </summary>
            private const int AVERAGE_BYTES_PER_EVENT = 465;

            public Dictionary<Type, int> TotalNumberOfDataClassesOfType { get; private set; }

            public Dictionary<Agent, List<DataClass>> DataClassesOfAgent { get; private set; }

            public List<DataClass> DataClassesCollected { get; private set; }

            private readonly AgentRunner _runner;

            private readonly int _maxHistoryFileSize;

            public List<FileInfo> SerializedFiles { get; private set; }

            private long _totalDataClasses;
            public long TotalDataClasses
            {
                get { return _totalDataClasses; }
            }

            /// <summary>
            /// With the 0.9 factor and the 465-byte estimate, a batch is cut when the publish list
            /// reaches 4060 records, since 4060 × 465 = 1,887,900 exceeds 1,887,436.8.
            /// </summary>
            private const int MAX_FILE_SIZE = 2 * 1024 * 1024;// 2MB = ~ 4600 dataclasses                         

            /// <summary>
            /// Incremented under lock(this), so two batches written within the same timestamp still
            /// get distinct file names.
            /// </summary>
            private int _fileCount;

            public DataClassCollector(AgentRunner runner, int maxHistoryFileSize)
            {
                DataClassesOfAgent = new Dictionary<Agent, List<DataClass>>();
                TotalNumberOfDataClassesOfType = new Dictionary<Type, int>();
                DataClassesCollected = new List<DataClass>();
                SerializedFiles = new List<FileInfo>();

                _runner = runner;
                _maxHistoryFileSize = maxHistoryFileSize;
            }

            /// <summary>
            /// Called by agents for each new record. A record with canPublish false is still
            /// numbered and kept for history, but is never written to a JSON batch.
            /// </summary>
            public void Collect(Agent collectorAgent, DataClass dataClass, bool canPublish = true)
            {
                List<DataClass> serializeThis = null;

                Interlocked.Increment(ref _totalDataClasses);

                lock (TotalNumberOfDataClassesOfType)
                {
                    // Instance numbers run from 1 per agent data-class type for this run, whatever
                    // the record's own type. The type must be registered by InitializeAgent first.
                    dataClass.Instance = ++TotalNumberOfDataClassesOfType[collectorAgent.DataClassType];
                }

                lock (DataClassesOfAgent)
                {
                    DataClassesOfAgent[collectorAgent].Add(dataClass);
                }

                if (canPublish)
                {
                    lock (DataClassesCollected)
                    {
                        DataClassesCollected.Add(dataClass);

                        if (DataClassesCollected.Count * AVERAGE_BYTES_PER_EVENT > MAX_FILE_SIZE * 0.9)
                        {
                            // The batch is copied and the list cleared inside the lock, so the
                            // next caller starts a new batch. The serialization itself then runs
                            // outside the lock.
                            serializeThis = new List<DataClass>(DataClassesCollected);
                            DataClassesCollected.Clear();
                        }
                    }
                }

                if (serializeThis != null)
                {
                    SerializeListToFile(serializeThis);
                }
            }

            /// <summary>
            /// Starts one background thread per non-empty list. An empty list returns before any
            /// thread starts, so no file is written and no history is updated, even when forced.
            /// </summary>
            private void SerializeListToFile(List<DataClass> fullList, bool forceHistoryUpdate = false)
            {
                if (fullList.Count == 0)
                {
                    return;
                }

                Thread serializeThread = new Thread(() =>
                {
                    Event wrapper = new Event();
                    wrapper.DataClasses = fullList;
                    // The unit is read from the runner when the thread runs, so every batch
                    // carries the unit set by Run.
                    wrapper.Unit = _runner._unit;

                    // Null properties are left out of the JSON rather than written as null.
                    var settings = new JsonSerializerSettings
                    {
                        NullValueHandling = NullValueHandling.Ignore

                    };

                    var outText = JsonConvert.SerializeObject(wrapper, Formatting.Indented, settings);
                    
                    
                    FileInfo file;

                    lock (this)
                    {
                        file = new FileInfo(string.Format(@"{0}/JSON Files/ActiveHealth_{1}_{2}.json", ActiveHealthConstants.CommonDataFolderPath, TimeUtils.UtcNowTimestamp(), ++_fileCount));
                    }

                    LOG.InfoFormat("Serializing to file {0}", file.FullName);
                    file.Directory.Create();
                    File.WriteAllText(file.FullName, outText);
                    
                    lock (SerializedFiles)
                    {
                        SerializedFiles.Add(file);
                    }

                    lock (DataClassesOfAgent)
                    {
                        // Update history for avid agents

                        foreach (KeyValuePair<Agent, List<DataClass>> pair in DataClassesOfAgent)
                        {
                            List<DataClass> historyEvents = null;
                            // Only write in the history file if the count is too high
                            if (forceHistoryUpdate || pair.Value.Count * AVERAGE_BYTES_PER_EVENT > 1024 * 1024)
                            {
                                historyEvents = new List<DataClass>(pair.Value);
                                // Clearing inside the DataClassesOfAgent lock keeps Collect from
                                // adding to the list while it is copied, so each record reaches
                                // history once.
                                pair.Value.Clear();
                            }

                            if (historyEvents != null && historyEvents.Count > 0)
                            {
                                LOG.InfoFormat("Updating history for agent {0}", pair.Key.Name);

                                if (pair.Key is HPApps.HPAppsAgent)
                                {
                                    // Records are grouped by AppName so each app's history file
                                    // receives only its own records. An app with none gets an
                                    // empty list, because a lookup returns an empty sequence for a
                                    // missing key.
                                    var dataClassesByApp = historyEvents.ToLookup(dc =>
                                    {
                                        return ((HPApps.HPAppsBaseDataClass)dc).AppName;
                                    }, dc => dc);

                                    ((HPApps.HPAppsAgent)pair.Key).AppsMetadata.ForEach(metadata =>
                                    {
                                        HistoryFile.FileForNameAndType(metadata.HistoryFileName, typeof(HPApps.HPAppsBaseDataClass), HistoryFile.DEFAULT_HISTORY_FILE_SIZE).AppendToFile(dataClassesByApp[metadata.AppName].ToList());
                                    });

                                }
                                else
                                {
                                    HistoryFile.FileForAgent(pair.Key, _maxHistoryFileSize).AppendToFile(historyEvents);
                                }


                            }
                        }
                    }
                });

                // Registered under a lock because serializer threads are started from many agent
                // threads at once.
                lock (_serializingThreads)
                {
                    _serializingThreads.Add(serializeThread);
                }

                serializeThread.IsBackground = true;
                serializeThread.Start();
            }

            /// <summary>
            /// Serializes whatever is left in the publish list with forced history updates for
            /// every agent. It then joins all serializer threads without a timeout.
            /// </summary>
            public void Flush()
            {
                SerializeListToFile(DataClassesCollected, true);

                _serializingThreads.ForEach(thread => thread.Join());
            }

            /// <summary>
            /// Resets this agent's record list and sets the counter for its DataClassType to 0. An
            /// agent sharing that type with another agent restarts the shared counter.
            /// </summary>
            public void InitializeAgent(Agent agent)
            {

                lock (DataClassesOfAgent)
                {
                    DataClassesOfAgent[agent] = new List<DataClass>();
                }

                lock (TotalNumberOfDataClassesOfType)
                {
                    TotalNumberOfDataClassesOfType[agent.DataClassType] = 0;
                }
            }
        }
    }
}
