using System.IO;
using System.Linq;
using ActiveHealth.Tests.Support;
using IXVEVO.ActiveHealth.API;
using IXVEVO.ActiveHealth.Commons.Properties;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ActiveHealth.Tests.API
{
    [Collection("ProgramData")]
    public class HistoryTests
    {
        public HistoryTests()
        {
            // Every test starts from the default WMI data, empty program data and freshly
            // registered hashes.
            Machine.UseWmi(Machine.DefaultWmi);
            Machine.ClearProgramData();
            Machine.RegisterHashes();
        }

        [Fact]
        public void DataSourceReadsTheHistoryAndItsArchives()
        {
            using (var folder = new TestFolder())
            {
                var loader = AgentRunnerTests.LoaderFor(folder, typeof(CounterAgent).Assembly.Location);
                string history = Path.Combine(ActiveHealthConstants.HistoryFolder, "Counter.json");
                string state = Path.Combine(ActiveHealthConstants.AgentStateFolder, typeof(CounterAgent).FullName + ".dat");

                AgentRunnerTests.Run(loader, 50);
                // The history and state the first batch wrote are registered before the second
                // batch runs on them.
                Machine.RegisterHashes(history, state);
                AgentRunnerTests.Run(loader, 50);

                // The two batches filled the live file once, so exactly one archive exists.
                Assert.Single(Directory.GetFiles(Path.Combine(ActiveHealthConstants.HistoryFolder, "Compressed"), "Counter_*.zip"));
                // Sorted because the records come from both the archive and the live file.
                Assert.Equal(new[] { 1, 2 }, new DataSource<CounterAgent, CounterDataClass>().Select(record => record.Run).OrderBy(run => run));
                // With false, the archives are left out and only the live file's second run is
                // read.
                Assert.Equal(new[] { 2 }, new DataSource<CounterAgent, CounterDataClass>(false).Select(record => record.Run));
                // The predicate applies across the archives and the live file alike.
                Assert.Equal(new[] { 2 }, new DataSource<CounterAgent, CounterDataClass>(true, record => record.Run > 1).Select(record => record.Run));
            }
        }

        [Fact]
        public void AnAppendArchivesTheHistoryItCannotReadInsteadOfOverwritingIt()
        {
            using (var folder = new TestFolder())
            {
                var loader = AgentRunnerTests.LoaderFor(folder, typeof(CounterAgent).Assembly.Location);
                string history = Path.Combine(ActiveHealthConstants.HistoryFolder, "Counter.json");
                Directory.CreateDirectory(ActiveHealthConstants.HistoryFolder);
                // A truncated JSON array, which the append cannot parse.
                File.WriteAllText(history, "[ { \"3\": 1 ");
                Machine.RegisterHashes(history);

                AgentRunnerTests.Run(loader);

                // The unreadable history is archived, and the live file holds only the new record.
                Assert.Single(Directory.GetFiles(Path.Combine(ActiveHealthConstants.HistoryFolder, "Compressed"), "Counter_*.zip"));
                Assert.Equal(new[] { 1 }, new DataSource<CounterAgent, CounterDataClass>(false).Select(record => record.Run));
            }
        }

        [Fact]
        public void AnAppendPastTheSizeLimitStartsTheLiveFileAnew()
        {
            using (var folder = new TestFolder())
            {
                var loader = AgentRunnerTests.LoaderFor(folder);
                AgentRunnerTests.Run(loader);
                // Only the serial changes, so the second run's Unit record differs from the first.
                Machine.UseWmi(Machine.DefaultWmi.Replace("5CG1234XYZ", "5CG9876XYZ"));
                AgentRunnerTests.Run(loader, 50);

                // The first record went to the archive, and the live file starts anew with just
                // the new serial.
                Assert.Single(Directory.GetFiles(Path.Combine(ActiveHealthConstants.HistoryFolder, "Compressed"), "Unit_*.zip"));
                var units = JArray.Parse(File.ReadAllText(Path.Combine(ActiveHealthConstants.HistoryFolder, "Unit.json")));
                Assert.Equal(new[] { "5CG9876XYZ" }, units.Select(unit => (string)unit["3"]));
            }
        }

        [Fact]
        public void SnapshotCollectsAsOnAFirstRunAndKeepsNoState()
        {
            var snapshot = new Snapshot<CounterAgent, CounterDataClass>();

            // A snapshot counts as a first run: with no saved state, Run is 1.
            Assert.Equal(1, Assert.Single(snapshot).Run);
            Assert.False(Directory.Exists(ActiveHealthConstants.AgentStateFolder));

            // The thread that took the snapshot still saves its settings in a transaction.
            IXVEVO.ActiveHealth.Commons.FileVersioning.Instance.BeginTransaction();
            IXVEVO.ActiveHealth.Commons.FileVersioning.Instance.SetString(new FileInfo(Path.Combine(Path.GetTempPath(), "ah-tests", "after-snapshot.txt")), "saved");
            IXVEVO.ActiveHealth.Commons.FileVersioning.Instance.Commit();
            Assert.Equal("saved", File.ReadAllText(Path.Combine(Path.GetTempPath(), "ah-tests", "after-snapshot.txt")));
        }
    }
}
