/*
 * Runs the agent runner end to end and checks the batch it writes. Agents come from DLLs copied
 * into a temporary Agents folder and loaded by FolderAgentLoader, whose signature check is a list
 * of file names, or they are handed over directly by AppsLoader and ListLoader. Run wraps each
 * runner pass in a FileVersioning transaction and returns the batch files, which the tests parse
 * as JSON. A test that runs again first registers the hashes of the files the previous run wrote,
 * so the next run accepts them; an unregistered change is dropped.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ActiveHealth.Tests.Support;
using IXVEVO.ActiveHealth.API.Agents;
using IXVEVO.ActiveHealth.API.Agents.HPApps;
using IXVEVO.ActiveHealth.API.DataGeneration;
using IXVEVO.ActiveHealth.API.History;
using IXVEVO.ActiveHealth.Commons;
using IXVEVO.ActiveHealth.Commons.Properties;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ActiveHealth.Tests.API
{
    /// <summary>Loads the agent DLLs of a folder; the Authenticode check is the test's list of signed files.</summary>
    public class FolderAgentLoader : DefaultAgentLoader
    {
        /// <summary>
        /// Returned by GetAgentDirPath, so the base loader reads its DLLs from here.
        /// </summary>
        private readonly string _folder;
        private readonly string[] _signed;

        public FolderAgentLoader(string folder, params string[] signedFiles)
        {
            _folder = folder;
            _signed = signedFiles;
        }

        protected override string GetAgentDirPath() => _folder;

        /// <summary>
        /// Only the file name is compared, ordinally and case-sensitively, so a file passes
        /// whatever folder it sits in.
        /// </summary>
        protected override bool VerifyFileSignature(string file) => _signed.Contains(Path.GetFileName(file));
    }

    /// <summary>
    /// xUnit runs the classes of one collection one after another, so no two of them clear or fill
    /// the shared program data folders at once.
    /// </summary>
    [Collection("ProgramData")]
    public class AgentRunnerTests
    {
        private static readonly string StateFile = Path.Combine(ActiveHealthConstants.AgentStateFolder, typeof(CounterAgent).FullName + ".dat");

        /// <summary>
        /// xUnit builds a new instance for every test, so each test starts from the default WMI
        /// data, cleared program data and a RegisterHashes call naming no files.
        /// </summary>
        public AgentRunnerTests()
        {
            Machine.UseWmi(Machine.DefaultWmi);
            Machine.ClearProgramData();
            Machine.RegisterHashes();
        }

        /// <summary>A run as the program joins it: inside a FileVersioning transaction.</summary>
        internal static List<FileInfo> Run(IAgentLoader loader, int maxHistoryFileSize = HistoryFile.DEFAULT_HISTORY_FILE_SIZE, int? maxConcurrentAgents = null)
        {
            // Agents write their state through FileVersioning, as CounterAgent's
            // AddJsonSerializable does, so the transaction is opened before the runner starts and
            // committed only after it returns.
            FileVersioning.Instance.BeginTransaction();
            var runner = new AgentRunner(loader) { MaxHistoryFileSize = maxHistoryFileSize };
            if (maxConcurrentAgents != null)
            {
                runner.MaxConcurrentAgents = maxConcurrentAgents.Value;
            }
            var files = runner.Run();
            FileVersioning.Instance.Commit();
            // Temporary history files are cleared only after the commit; every caller here expects
            // exactly one batch file in the returned list.
            HistoryFile.ClearTempFiles();
            return files;
        }

        /// <summary>
        /// Copies each DLL into &lt;folder&gt;/Agents and treats every copied file name as signed.
        /// File.Copy does not overwrite, so two DLLs with the same file name throw IOException.
        /// </summary>
        internal static FolderAgentLoader LoaderFor(TestFolder folder, params string[] agentDlls)
        {
            string agents = Directory.CreateDirectory(Path.Combine(folder.Path, "Agents")).FullName;
            foreach (string dll in agentDlls)
            {
                File.Copy(dll, Path.Combine(agents, Path.GetFileName(dll)));
            }
            return new FolderAgentLoader(agents, agentDlls.Select(Path.GetFileName).ToArray());
        }

        [Fact]
        public void RunWritesTheUnitTheAgentsRecordsAndTheStatus()
        {
            using (var folder = new TestFolder())
            {
                var loader = LoaderFor(folder, typeof(CounterAgent).Assembly.Location);

                var batch = JObject.Parse(File.ReadAllText(Assert.Single(Run(loader)).FullName));

                Assert.Equal("5CG1234XYZ", (string)batch["Unit"]["3"]);
                Assert.Equal("3ZH04UT", (string)batch["Unit"]["4"]);
                Assert.Equal("8079", (string)batch["Unit"]["13"]);
                var counter = Assert.Single(batch["DataClasses"]["99.1"]);
                Assert.Equal("1.0", (string)counter["V"]);
                // Besides the agents' records the batch holds one status record, under the key
                // StatusKey reads.
                Assert.Single(batch["DataClasses"][StatusKey]);
                Assert.True(File.Exists(Path.Combine(ActiveHealthConstants.HistoryFolder, "Counter.json")));
                Assert.True(File.Exists(Path.Combine(ActiveHealthConstants.HistoryFolder, "Unit.json")));
            }
        }

        [Fact]
        public void TheLoaderSkipsAFileThatIsNotSigned()
        {
            using (var folder = new TestFolder())
            {
                var loader = LoaderFor(folder, typeof(CounterAgent).Assembly.Location);
                File.Copy(typeof(AgentRunner).Assembly.Location, Path.Combine(folder.Path, "Agents", "ActiveHealthAPI.dll"));

                // The API assembly copied above is not in the signed list, so it is skipped and
                // only the counter agent loads.
                Assert.Equal(new[] { "Counter" }, loader.LoadAgents().Select(agent => agent.Name));
                // Listing that file as signed loads its agent too; names are sorted so the check
                // does not rest on the order of loading.
                Assert.Equal(new[] { "Counter", "HPApps" }, new FolderAgentLoader(Path.Combine(folder.Path, "Agents"), Path.GetFileName(typeof(CounterAgent).Assembly.Location), "ActiveHealthAPI.dll")
                    .LoadAgents().Select(agent => agent.Name).OrderBy(name => name));
            }
        }

        private class AppsLoader : IAgentLoader
        {
            public List<IXVEVO.ActiveHealth.Commons.Agent> LoadAgents() => new List<IXVEVO.ActiveHealth.Commons.Agent> { new HPAppsAgent() };
        }

        [Fact]
        public void AnAppSessionIsCollectedOnceAgainstItsMetadata()
        {
            // The app folder lives in the agent's real AppsFolder, not a TestFolder, hence the
            // finally that deletes AppsFolder.
            string app = Path.Combine(HPAppsAgent.AppsFolder, "Tuner");
            Directory.CreateDirectory(app);
            try
            {
                File.WriteAllText(Path.Combine(app, "metadata.json"), @"[{ ""name"": ""Usage"", ""id"": ""tu1"", ""version"": ""2.0"", ""fields"": [
                    { ""id"": ""1"", ""name"": ""Feature"", ""type"": ""string"", ""nullable"": false },
                    { ""id"": ""2"", ""name"": ""Used"", ""type"": ""datetime"", ""nullable"": true } ] }]");
                // Only the first record fits the metadata: the second lacks field 1, which may not
                // be null, and the third names an unknown class; field 9 of the first is dropped.
                File.WriteAllText(Path.Combine(app, "a.session.json"), @"{ ""session"": { ""V"": ""2.0"", ""DT"": ""20240105T090703"", ""1"": ""Tuner"", ""2"": ""s-1"", ""3"": 42 },
                    ""records"": [ { ""id"": ""tu1"", ""fields"": { ""1"": ""boost"", ""2"": ""2024-01-05T09:00:00"", ""9"": ""dropped"" } },
                                   { ""id"": ""tu1"", ""fields"": { ""2"": ""2024-01-05T09:00:00"" } },
                                   { ""id"": ""unknown"", ""fields"": {} } ] }");

                var record = Assert.Single(JObject.Parse(File.ReadAllText(Run(new AppsLoader()).Single().FullName))["DataClasses"]["tu1"]);
                Assert.Equal("boost", (string)record["1"]);
                // 2024-01-05T09:00:00 comes back in compact form as 20240105T090000.
                Assert.Equal("20240105T090000", (string)record["2"]);
                Assert.Null(record["9"]);
                // Session values are copied onto each record under an S. prefix, so session field
                // 2 becomes S.2 and DT becomes S.DT.
                Assert.Equal("s-1", (string)record["S.2"]);
                Assert.Equal("20240105T090703", (string)record["S.DT"]);

                string state = Path.Combine(ActiveHealthConstants.AgentStateFolder, typeof(HPAppsAgent).FullName + ".dat");
                string history = Path.Combine(ActiveHealthConstants.HistoryFolder, "HPApp-Tuner.json");
                // With the state and history of the first run registered, the second run reads
                // them and collects the same session no more.
                Machine.RegisterHashes(state, history);
                Assert.Null(JObject.Parse(File.ReadAllText(Run(new AppsLoader()).Single().FullName))["DataClasses"]["tu1"]);

                // A later session, which names no application, joins the first one in the app's history.
                Machine.RegisterHashes(state, history);
                File.WriteAllText(Path.Combine(app, "b.session.json"), @"{ ""session"": { ""V"": ""2.0"", ""DT"": ""20240106T090703"", ""2"": ""s-2"", ""3"": 7 },
                    ""records"": [ { ""id"": ""tu1"", ""fields"": { ""1"": ""eco"" } } ] }");
                record = Assert.Single(JObject.Parse(File.ReadAllText(Run(new AppsLoader()).Single().FullName))["DataClasses"]["tu1"]);
                Assert.Equal(new[] { null, "s-2" }, new[] { (string)record["S.1"], (string)record["S.2"] });
                // The history file keeps both records in order, formatted here as field
                // 1/S.2/S.DT.
                Assert.Equal(new[] { "boost/s-1/20240105T090703", "eco/s-2/20240106T090703" },
                    JArray.Parse(File.ReadAllText(history)).Select(r => $"{r["1"]}/{r["S.2"]}/{r["S.DT"]}"));
            }
            finally
            {
                Directory.Delete(HPAppsAgent.AppsFolder, true);
            }
        }

        /// <summary>
        /// Returns the same agent instances in a new list on each call, so fields a test changes
        /// between runs reach the next run.
        /// </summary>
        internal class ListLoader : IAgentLoader
        {
            private readonly IXVEVO.ActiveHealth.Commons.Agent[] _agents;
            public ListLoader(params IXVEVO.ActiveHealth.Commons.Agent[] agents) { _agents = agents; }
            public List<IXVEVO.ActiveHealth.Commons.Agent> LoadAgents() => _agents.ToList();
        }

        [Fact]
        public void ARecordOfATypeDerivedFromTheAgentsIsCollected()
        {
            // The agent declares CounterDataClass but collects LateCounterDataClass, and the
            // record is filed under the derived type's key 99.2.
            var record = Assert.Single(JObject.Parse(File.ReadAllText(Run(new ListLoader(new DerivedCounterAgent())).Single().FullName))["DataClasses"]["99.2"]);
            Assert.Equal(1, (int)record["I"]);
        }

        [Fact]
        public void AnAbortedAgentFreesItsSlotForTheNext()
        {
            var loader = new ListLoader(new DerivedCounterAgent { Aborted = true }, new DerivedCounterAgent { Aborted = true });
            // With one slot the second agent runs only after the first aborts, so two records show
            // the slot was given back.
            Assert.Equal(2, JObject.Parse(File.ReadAllText(Run(loader, maxConcurrentAgents: 1).Single().FullName))["DataClasses"]["99.2"].Count());
        }

        /// <summary>
        /// Reads the DataClassKeyAttribute declared on StatusDataClass itself; Single throws unless
        /// exactly one is present.
        /// </summary>
        private static string StatusKey => typeof(IXVEVO.ActiveHealth.API.Performance.StatusDataClass)
            .GetCustomAttributes(typeof(IXVEVO.ActiveHealth.Commons.Objects.Attributes.DataClassKeyAttribute), false)
            .Cast<IXVEVO.ActiveHealth.Commons.Objects.Attributes.DataClassKeyAttribute>().Single().Key;

        [Fact]
        public void ATamperedStateFileIsDroppedBeforeTheAgentReadsIt()
        {
            using (var folder = new TestFolder())
            {
                var loader = LoaderFor(folder, typeof(CounterAgent).Assembly.Location);
                Directory.CreateDirectory(ActiveHealthConstants.AgentStateFolder);
                // A state of 4 with its hash registered is accepted: the agent reads 4 and records
                // run 5.
                File.WriteAllText(StateFile, "4");
                Machine.RegisterHashes(StateFile);

                var first = JObject.Parse(File.ReadAllText(Run(loader).Single().FullName));
                Assert.Equal(5, (int)first["DataClasses"]["99.1"][0]["3"]);

                // Rewritten without registering, the file no longer matches its hash, so it is
                // dropped and the agent starts from 0: 0 + 1 = 1.
                File.WriteAllText(StateFile, "41");
                var second = JObject.Parse(File.ReadAllText(Run(loader).Single().FullName));
                Assert.Equal(1, (int)second["DataClasses"]["99.1"][0]["3"]);
            }
        }
    }
}
