/*
 * Runs the health program end to end, mostly as a separate Mono process, against a local ingest
 * server, and checks what it uploads, what it leaves in the backlog and which exit code it
 * returns. The constructor clears the common data folder and the transfer and backup folders,
 * prepares the WMI data and registered hashes, and starts the server on a free port. It then
 * writes the test-mode settings inside a versioned transaction and writes unlabelled CPS files.
 * Each test starts runs and then inspects the server's store, the RetryLater backlog or the
 * settings, and a few tests call Program's methods in this process instead.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using ActiveHealth.Tests.Support;
using IXVEVO.ActiveHealth.Commons;
using IXVEVO.ActiveHealth.Commons.Objects;
using IXVEVO.ActiveHealth.Commons.Properties;
using IXVEVO.ActiveHealth.Commons.Utils;
using IXVEVO.ActiveHealth.Core;
using IXVEVO.ActiveHealth.Core.Objects;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ActiveHealth.Tests.Core
{
    /// <summary>
    /// xUnit runs the tests of one collection one at a time, so no other ProgramData test touches
    /// the common data folder while these run.
    /// </summary>
    [Collection("ProgramData")]
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// The program reads its CPS configuration files here; Cps rewrites them, and one test
        /// deletes the folder so that a run fails its start checks.
        /// </summary>
        private static readonly string CpsFolder = Path.Combine(ActiveHealthConstants.CommonDataFolderPath, "CPS Configuration Files");
        /// <summary>
        /// Its RetryLater subfolder holds the batches that were not sent; the constructor removes
        /// the whole folder so Backlog counts only this test's batches.
        /// </summary>
        private static readonly string TransferFolder = Path.Combine(ActiveHealthConstants.CommonDataFolderPath, "Transfer Interface");

        /// <summary>
        /// The ingest server stores what it receives under this folder's server subfolder, and
        /// Dispose removes the folder.
        /// </summary>
        private readonly TestFolder _folder = new TestFolder();
        /// <summary>
        /// Started processes reach the server through http_proxy, and ApolloStatus sets the status
        /// it answers uploads with.
        /// </summary>
        private readonly IngestServer.IngestServer _server;

        public ProgramTests()
        {
            // Leftovers of an earlier test would otherwise show up in the uploads, the backlog or
            // the file listings these tests check.
            Machine.ClearProgramData();
            foreach (string folder in new[] { TransferFolder, Path.Combine(ActiveHealthConstants.CommonDataFolderPath, "Backup") }.Where(Directory.Exists))
            {
                Directory.Delete(folder, true);
            }
            Machine.UseWmi(Machine.DefaultWmi);
            // The backlog test calls RegisterHashes again with the waiting file before its second
            // run.
            Machine.RegisterHashes();
            _server = new IngestServer.IngestServer(TestFolder.FreePort(), Path.Combine(_folder.Path, "server"));
            // Test mode sends the upload to the test endpoint, CPS updates are turned off, and the
            // application starts out enabled.
            Settings(() =>
            {
                BaseActiveHealthPropertiesIni.TestMode = true;
                BaseActiveHealthPropertiesIni.CpsUpdateEnabled = false;
                ActiveHealthStateIni.ApplicationEnabled = true;
            });
            // Writes the CPS files with no labels; a test that needs a label calls Cps again with
            // it.
            Cps();
        }

        /// <summary>
        /// The cache is refreshed first so the change starts from the files on disk, and the change
        /// runs between BeginTransaction and Commit.
        /// </summary>
        private static void Settings(Action change)
        {
            IniParser.RefreshCache();
            FileVersioning.Instance.BeginTransaction();
            change();
            FileVersioning.Instance.Commit();
        }

        /// <summary>
        /// Each call rewrites the files with the given name and value pairs, for example
        /// ("AppDisable", "true").
        /// </summary>
        private static void Cps(params (string, string)[] labels)
        {
            CpsFiles.Write(CpsFolder, ActiveHealthConstants.CpsApplicationName, ActiveHealthConstants.CpsApplicationVersion, labels);
        }

        /// <summary>Starts the program's run in a process of its own, as the scheduled task does.</summary>
        private int Start(params string[] args)
        {
            // ProgramHost.exe is expected next to the test assembly.
            string host = Path.Combine(Path.GetDirectoryName(typeof(ProgramTests).Assembly.Location), "ProgramHost.exe");
            // The arguments are joined with single spaces, and none of the arguments passed here
            // contains a space.
            var start = new ProcessStartInfo("mono", $"\"{host}\" {string.Join(" ", args)}") { UseShellExecute = false };
            // http_proxy sends the child's HTTP traffic to the ingest server, so its uploads land
            // in the server's store.
            start.EnvironmentVariables["http_proxy"] = _server.Url;
            using (var process = Process.Start(start))
            {
                // The child gets at most two minutes, so a run that hangs fails the test instead
                // of blocking it.
                Assert.True(process.WaitForExit(120000));
                // The child wrote the INI files, so the cache is refreshed before the test reads
                // settings such as ApplicationEnabled.
                IniParser.RefreshCache();
                return process.ExitCode;
            }
        }

        /// <summary>
        /// Returns one file per stored upload, or an empty array while the server has not yet
        /// created the folder.
        /// </summary>
        private string[] Uploaded() => Directory.Exists(Path.Combine(_server.StoreFolder, "apollo", "active-health"))
            ? Directory.GetFiles(Path.Combine(_server.StoreFolder, "apollo", "active-health")) : new string[0];

        /// <summary>
        /// Directory.GetFiles throws when RetryLater is missing, so this is called only after a
        /// run.
        /// </summary>
        private static string[] Backlog() => Directory.GetFiles(Path.Combine(TransferFolder, "RetryLater"));

        /// <summary>
        /// A single run is expected to send one batch with Unit entry "3" set and one 7.23 data
        /// class entry, to leave JSON Files empty and to write ActiveHealth.log.
        /// </summary>
        [Fact]
        public void RunUploadsTheUnitAndStatusThroughTheTestEndpoint()
        {
            Assert.Equal(0, Start("run"));

            var batch = JObject.Parse(File.ReadAllText(Assert.Single(Uploaded())));
            Assert.Equal("5CG1234XYZ", (string)batch["Unit"]["3"]);
            Assert.Single(batch["DataClasses"]["7.23"]);
            Assert.Empty(Directory.GetFiles(Path.Combine(ActiveHealthConstants.CommonDataFolderPath, "JSON Files")));
            Assert.True(File.Exists(Path.Combine(ActiveHealthConstants.CommonDataFolderPath, "Logs", "ActiveHealth.log")));
        }

        /// <summary>
        /// The 503 leaves the batch in RetryLater; after the server switches to 200 and the waiting
        /// file's hashes are registered, the next run sends it along with its own batch, which
        /// makes two uploads and an empty backlog.
        /// </summary>
        [Fact]
        public void WithTheServerDownTheBatchWaitsInTheBacklogForTheNextRun()
        {
            _server.ApolloStatus = HttpStatusCode.ServiceUnavailable;
            Assert.Equal(0, Start("run"));
            string waiting = Assert.Single(Backlog());
            Assert.Empty(Uploaded());

            _server.ApolloStatus = HttpStatusCode.OK;
            Machine.RegisterHashes(waiting);
            Assert.Equal(0, Start("run"));
            Assert.Equal(2, Uploaded().Length);
            Assert.Empty(Backlog());
        }

        [Fact]
        public void ATransferHoldKeepsTheBatchInTheBacklog()
        {
            // With the TransferDataHold label set, the run still ends with 0, and its batch stays
            // in the backlog.
            Cps(("TransferDataHold", "true"));
            Assert.Equal(0, Start("run"));
            Assert.Single(Backlog());
            Assert.Empty(Uploaded());
        }

        [Fact]
        public void DisabledRunsEndWithTheirExitCodes()
        {
            Cps(("AppDisable", "true"));
            // A process's exit code is 8 bits here: DISABLED_BY_CPS (0x3E5) reads 0xE5.
            Assert.Equal(0x3E5 & 0xFF, Start("run"));
            Assert.False(ActiveHealthStateIni.ApplicationEnabled);

            // With the application now disabled, the second run is expected to end with 0x2, and
            // neither run uploads anything.
            Assert.Equal(0x2, Start("run"));
            Assert.Empty(Uploaded());
        }

        [Fact]
        public void StartChecksEndTheRunBeforeItCollects()
        {
            // Each start check ends the run with its own code: -source without a value gives 0x5,
            // run-checked gives 0x1 and a missing CPS folder gives 0x3.
            Assert.Equal(0x5, Start("run", "-source"));
            Assert.Equal(0x1, Start("run-checked"));
            Directory.Delete(CpsFolder, true);
            Assert.Equal(0x3, Start("run"));
            Assert.Empty(Uploaded());
        }

        [Fact]
        public void AStartThatFailsTheHashTableEndsWithoutLoadingTheCommonsLibrary()
        {
            // A build's libraries are not the shipped ones; Mono's loader log names each library it loads.
            string exe = Path.Combine(Path.GetDirectoryName(typeof(ProgramTests).Assembly.Location), "ActiveHealth.exe");
            // Standard output is read to the end before the wait, because a full pipe could
            // otherwise stall the child.
            var start = new ProcessStartInfo("mono", $"\"{exe}\"") { UseShellExecute = false, RedirectStandardOutput = true };
            // The info level with the asm mask makes Mono log each assembly it loads.
            start.EnvironmentVariables["MONO_LOG_LEVEL"] = "info";
            start.EnvironmentVariables["MONO_LOG_MASK"] = "asm";
            using (var process = Process.Start(start))
            {
                string loaded = process.StandardOutput.ReadToEnd();
                Assert.True(process.WaitForExit(120000));
                // The run is expected to stop with 0x63 before ActiveHealthCommons appears in the
                // loader log.
                Assert.Equal(0x63, process.ExitCode);
                Assert.DoesNotContain("ActiveHealthCommons", loaded);
            }
        }

        [Fact]
        public void InstallServiceRunsTheServiceInstaller()
        {
            // Mono's service installer registers nothing; what runs is the transacted install.
            Assert.Equal(0, Start("install-service"));
        }

        [Fact]
        public void SetAccountIsSavedAndReadIntoTheUnit()
        {
            new Program(new[] { "--set-account", "Contoso" }, true, false, false).SetAccountName("Contoso");
            // The cache is refreshed so that AccountName reads the value just saved.
            IniParser.RefreshCache();

            Assert.Equal("Contoso", BaseActiveHealthProperties.AccountName);
            // Unit.CreateDefault is called inside a FileVersioning transaction, as the settings
            // writes are.
            FileVersioning.Instance.BeginTransaction();
            Assert.Equal("Contoso", Unit.CreateDefault().AccountName);
            FileVersioning.Instance.Commit();
        }

        [Fact]
        public void SourceArgumentNamesTheSource()
        {
            // Constructing Program with -source CMS is enough to add the source to both names.
            new Program(new[] { "-task", "-source", "CMS" }, false, false, false);
            try
            {
                Assert.Equal("IXVEVO Active Health - CMS", ActiveHealthConstants.ApplicationName);
                Assert.Equal("IXVEVO Active Health Scan (CMS)", ActiveHealthConstants.TaskName);
            }
            finally
            {
                // The source name is shared static context, so resetting it keeps the names plain
                // for later tests.
                ActiveHealthContext.Instance.SourceName = null;
            }
        }

        [Fact]
        public void AFailedUninstallIsCleanedUpAroundTheBackup()
        {
            var program = new Program(new[] { "-backup" }, true, false, false);
            // The backup folder must contain ActiveHealthProperties.ini before the uninstall
            // starts.
            program.CreateUninstallBackup();
            string backup = Path.Combine(ActiveHealthConstants.CommonDataFolderPath, "Backup");
            Assert.Contains("ActiveHealthProperties.ini", Directory.GetFiles(backup).Select(Path.GetFileName));

            var uninstall = new Program(new[] { "-uninstall" }, false, true, false);
            // No Task Scheduler or service manager here: the uninstall reports its failure.
            Assert.False(uninstall.Uninstall(true));
            // After the failed uninstall, Cleanup(false) is expected to leave only the backup in
            // the common data folder.
            uninstall.Cleanup(false);

            // Both sides are compared as DirectoryInfo full names, so the path forms match.
            Assert.Equal(new[] { new DirectoryInfo(backup).FullName }, Directory.GetFileSystemEntries(ActiveHealthConstants.CommonDataFolderPath).Select(p => new DirectoryInfo(p).FullName));
        }

        [Fact]
        public void HashRefreshIsRefusedToAnUnsignedProcess()
        {
            var program = new Program(new[] { "-hash", "password", "c2FsdHNhbHQ=" }, false, false, false);
            // ThrowsAny accepts any exception type, because the test only checks that the refresh
            // is refused.
            Assert.ThrowsAny<Exception>(() => program.UpdateHashes(new[] { "-hash", "password", "c2FsdHNhbHQ=" }));
        }

        [Fact]
        public void ValidatingTheAppsRemovesOnlyAnAppWithoutValidMetadata()
        {
            string apps = Path.Combine(ActiveHealthConstants.CommonDataFolderPath, "HPApps");
            Directory.CreateDirectory(Path.Combine(apps, "Good"));
            // Good gets a metadata.json with one entry, while Broken has no metadata at all.
            File.WriteAllText(Path.Combine(apps, "Good", "metadata.json"), "[{\"name\":\"Usage\",\"id\":\"u1\",\"version\":\"1.0\",\"fields\":[]}]");
            Directory.CreateDirectory(Path.Combine(apps, "Broken"));
            try
            {
                // With true, the broken app is kept; with false, it is deleted and only Good
                // remains.
                new Program(new string[0], true, false, false).ValidateHPApps(true);
                Assert.True(Directory.Exists(Path.Combine(apps, "Broken")));

                new Program(new string[0], true, false, false).ValidateHPApps(false);
                Assert.Equal(new[] { "Good" }, Directory.GetDirectories(apps).Select(Path.GetFileName));
            }
            finally
            {
                // HPApps is removed even when an assertion fails, so later tests find no apps.
                Directory.Delete(apps, true);
            }
        }

        public void Dispose()
        {
            // The server is disposed before the folder that holds its store.
            _server.Dispose();
            _folder.Dispose();
        }
    }
}
