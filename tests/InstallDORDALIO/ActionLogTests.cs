/*
 * Tests the action-log conversion by writing the health check's XML logs, running
 * Program.ConvertActionLog and querying the resulting Devices\ActionLog.xml with XPath; two tests
 * call ActionsLoader directly. A temporary folder is used as the program files path for each test:
 * the constructor assigns it to the static SupportAssistantCommon.progFilesPath, and Dispose
 * restores the saved value. A Machine instance removes the keys and folders that the test creates,
 * and the shared collection keeps these tests from running in parallel.
 */
using System;
using System.IO;
using System.Xml;
using ActiveHealth.Tests.Support;
using InstallDORDALIO;
using InstallDORDALIO.ActionLogConversion;
using IXVEVO.SupportFramework.Common.AppProperties;
using Xunit;

namespace ActiveHealth.Tests.InstallDORDALIO
{
    /// <summary>Main's action-log conversion: the health check's logs into Devices\ActionLog.xml.</summary>
    [Collection("InstallDORDALIO")]
    public sealed class ActionLogTests : IDisposable
    {
        /// <summary>
        /// Machine is created first, so it sees SupportFramework as missing before the constructor
        /// creates it, and Dispose then deletes it again.
        /// </summary>
        private readonly Machine machine = new Machine();
        private readonly TestFolder programFiles = new TestFolder();
        /// <summary>
        /// The initializer reads the path before the constructor replaces it, so Dispose can put it
        /// back.
        /// </summary>
        private readonly string savedProgFilesPath = SupportAssistantCommon.progFilesPath;

        public ActionLogTests()
        {
            SupportAssistantCommon.progFilesPath = programFiles.Path;
            // Log writes straight into this folder, so the folder must exist before any Log call.
            Directory.CreateDirectory(Machine.SupportFramework);
        }

        private void Log(string name, string xml)
        {
            // A later call with the same name overwrites the earlier log.
            File.WriteAllText(Path.Combine(Machine.SupportFramework, name), xml);
        }

        private void HealthCheck(string issues)
        {
            // The AC_Server attribute gives the host that applied messages use for their result
            // links.
            programFiles.File(@"MellaDor/IXVEVO Support Framework/Logs/HealthCheckAC.xml", "<HC_ACheck AC_Server=\"ac.example\">" + issues + "</HC_ACheck>");
        }

        private static XmlDocument ConvertActionLog()
        {
            // The conversion writes Devices\ActionLog.xml under SupportFramework, and that file is
            // loaded for the XPath checks.
            Program.ConvertActionLog();
            var log = new XmlDocument();
            log.Load(Path.Combine(Machine.SupportFramework, "Devices", "ActionLog.xml"));
            return log;
        }

        [Fact]
        public void ConversionWritesUpdatesMessagesIgnoredFailedAndPendingIssues()
        {
            // u1 is an update, m1 a message, d1 a persistence entry, f1 a failed issue with Retry
            // 1 and p1 a pending issue; f1 and p1 also appear among the detected issues, which
            // supply their titles and severities.
            Log("hc_softpaqs.xml", "<SP><SP GUID=\"u1\"><TITLE>BIOS update</TITLE><START>2024-01-02T10:00:00</START><RETURNCODE>SuccessReboot</RETURNCODE><SIZE>12 MB</SIZE></SP></SP>");
            Log("hc_solutions.xml", "<S><S GUID=\"m1\"><TITLE>Clean the fan</TITLE><START>2024-01-03T10:00:00</START><RETURNCODE>0</RETURNCODE></S></S>");
            Log("HC_Persistance.xml", "<P><GUID Value=\"d1\" Date=\"2024-01-04T10:00:00\" Activity=\"Deleted\" Title=\"Old driver\" /></P>");
            Log("GARRIRA_Failed.xml", "<F><GUID Value=\"f1\" Retry=\"1\" /></F>");
            Log("GARRIRA_Pending.xml", "<F><GUID Value=\"p1\" /></F>");
            HealthCheck("<ISSUE GUID=\"f1\"><STATUS>Detected</STATUS><FREEINFO><TITLE>Disk</TITLE><SEVERITY>Alert</SEVERITY></FREEINFO></ISSUE>"
                + "<ISSUE GUID=\"p1\"><STATUS>Detected</STATUS><FREEINFO><TITLE>Battery</TITLE><SEVERITY>Warning</SEVERITY></FREEINFO></ISSUE>");

            var log = ConvertActionLog();
            Assert.Equal("SuccessReboot", log.SelectSingleNode("Actions/Action[@GUID='u1']/Logs/InstallLog/RETURNCODE").InnerText);
            Assert.Equal("12 MB", log.SelectSingleNode("Actions/Action[@GUID='u1']/Size").InnerText);
            Assert.Equal("2024-01-03T10:00:00", log.SelectSingleNode("Actions/Action[@GUID='m1']/Logs/ExcuteLog/START").InnerText);
            Assert.Equal("Deleted", log.SelectSingleNode("Actions/Action[@GUID='d1']/Persistance/Activity").InnerText);
            Assert.Equal("Old driver", log.SelectSingleNode("Actions/Action[@GUID='d1']/Title").InnerText);
            // The failed log gives Retry 1, yet the action's Retry is expected to read 0.
            Assert.Equal("0", log.SelectSingleNode("Actions/Action[@GUID='f1']/Retry").InnerText);
            Assert.Equal("Alert", log.SelectSingleNode("Actions/Action[@GUID='f1']/Severity").InnerText);
            Assert.Equal("True", log.SelectSingleNode("Actions/Action[@GUID='p1']/IsPending").InnerText);
        }

        [Fact]
        public void AnUnreadableUpdateLogLeavesTheOtherConversionsGoing()
        {
            // Only the update's RETURNCODE is not a known result; the message's RETURNCODE of 1
            // must still convert.
            Log("hc_softpaqs.xml", "<SP><SP GUID=\"u1\"><TITLE>BIOS update</TITLE><START>2024-01-02T10:00:00</START><RETURNCODE>not a result</RETURNCODE></SP></SP>");
            Log("hc_solutions.xml", "<S><S GUID=\"m1\"><TITLE>Clean the fan</TITLE><START>2024-01-03T10:00:00</START><RETURNCODE>1</RETURNCODE></S></S>");

            var log = ConvertActionLog();
            // The unreadable update produces no action, but the message conversion still runs.
            Assert.Null(log.SelectSingleNode("Actions/Action[@GUID='u1']"));
            Assert.NotNull(log.SelectSingleNode("Actions/Action[@GUID='m1']/Logs/ExcuteLog"));
        }

        [Fact]
        public void UpdatesWithoutSuccessKeepOnlyTheAttemptsPastTheRetryCount()
        {
            string attempts = "";
            // Five failed attempts of one update on days 1 to 5; only the attempts of days 4 and 5
            // are expected back, so the first three are dropped.
            for (int day = 1; day <= 5; day++)
            {
                attempts += "<SP GUID=\"u1\"><TITLE>BIOS</TITLE><START>2024-01-0" + day + "T10:00:00</START><RETURNCODE>FailUnknownReturnCode</RETURNCODE></SP>";
            }
            Log("hc_softpaqs.xml", "<SP>" + attempts + "</SP>");

            var updates = new ActionsLoader().GetAppliedUpdates();

            Assert.Equal(new[] { "2024-01-04T10:00:00", "2024-01-05T10:00:00" }, updates.ConvertAll(u => u.PersistantTime));
        }

        [Fact]
        public void ADetectedUpdateWithoutASilentCommandLeavesThePendingIssuesConverted()
        {
            Log("GARRIRA_Pending.xml", "<F><GUID Value=\"p1\" /></F>");
            // s1 is a detected driver update whose TYPE has no silent command attribute, and p1
            // must still come out as pending.
            HealthCheck("<ISSUE GUID=\"s1\"><STATUS>Detected</STATUS><FREEINFO><TITLE>Driver</TITLE><TYPE id=\"1\" WinPackFtpLocation=\"ftp.example/sp1.exe\" spname=\"sp1\" type=\"Driver\" version=\"1.0\" /></FREEINFO></ISSUE>"
                + "<ISSUE GUID=\"p1\"><STATUS>Detected</STATUS><FREEINFO><TITLE>Battery</TITLE></FREEINFO></ISSUE>");

            var log = ConvertActionLog();
            Assert.Equal("True", log.SelectSingleNode("Actions/Action[@GUID='p1']/IsPending").InnerText);
        }

        [Fact]
        public void AnAppliedMessagesResultLinkWithoutASymptomIsOnTheHealthChecksServer()
        {
            Log("hc_solutions.xml", "<S><S GUID=\"m1\"><TITLE>Clean the fan</TITLE><START>2024-01-03T10:00:00</START><RETURNCODE>0</RETURNCODE></S></S>");
            HealthCheck("<ISSUE GUID=\"m1\"><STATUS>Detected</STATUS><FREEINFO><TITLE>Fan</TITLE><URLRESULT>/kb/fan</URLRESULT></FREEINFO></ISSUE>");

            Assert.Equal("http://ac.example/kb/fan", new ActionsLoader().GetAppliedMessages()[0].UrlResult);
        }

        public void Dispose()
        {
            // The static path is restored before the folder it points to is deleted.
            SupportAssistantCommon.progFilesPath = savedProgFilesPath;
            programFiles.Dispose();
            machine.Dispose();
        }
    }
}
