/*
 * Covers the contact model's rules with direct calls on files, the registry and a named pipe. It
 * also compiles and runs one small program under mono and reads the built assembly's IL once.
 * Tests that write to the shared application data folder or the registry undo it in finally or at
 * their end. Dispose restores the statics progFilesPath and CTSType and removes the test and
 * sessions folders.
 */
using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Reflection.Metadata;
using System.Reflection.Metadata.Ecma335;
using System.Reflection.PortableExecutable;
using System.Threading.Tasks;
using ActiveHealth.Tests.Support;
using ContactTechnicalSupport.CommonHelp;
using ContactTechnicalSupport.Model;
using IXVEVO.SupportAssistant.Engine.Contact;
using IXVEVO.SupportFramework.Common.AppProperties;
using Microsoft.CSharp;
using Microsoft.Win32;
using Xunit;

namespace ActiveHealth.Tests.ContactTechnicalSupport
{
    /// <summary>
    /// ContactTechnicalSupport's rules that touch no WPF type: the start modes, the phone rules,
    /// working hours, the case number's format, sessions, the action item counts and the state data.
    /// </summary>
    [Collection("ContactTechnicalSupport")]
    public sealed class ContactModelTests : IDisposable
    {
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private static readonly string Hpsf = @"Software\" + SharedCommon.Set64BitPath() + @"MellaDor\HPActiveSupport\HPSF";
        private readonly TestFolder folder = new TestFolder();
        private readonly SessionsFolder sessions = new SessionsFolder();
        /// <summary>
        /// Saved because the action item test points progFilesPath at the test folder; Dispose
        /// restores it.
        /// </summary>
        private readonly string savedProgramFiles = SupportAssistantCommon.progFilesPath;

        [Fact]
        public void NewStartsTheOptionsContactTypeAndSrdashStartsNoChat()
        {
            // A CHAT option gives LMIChat even with srdash as the third argument. Under OTHER the
            // second argument decides: CALL_ME gives CallMe, CHAT with SRDash gives NONE, and
            // empty values give NONE.
            Assert.Equal(CTSTypes.LMIChat, UIFeature.GetCTSType(ContactOptionType.CHAT, "lmichat", "srdash"));
            Assert.Equal(CTSTypes.CallMe, UIFeature.GetCTSType(ContactOptionType.OTHER, ContactOptionType.CALL_ME, "siw_wks"));
            Assert.Equal(CTSTypes.NONE, UIFeature.GetCTSType(ContactOptionType.OTHER, ContactOptionType.CHAT, "SRDash"));
            Assert.Equal(CTSTypes.NONE, UIFeature.GetCTSType(ContactOptionType.OTHER, "", ""));
        }

        [Fact]
        public void PostSessionHandsItsValueToTheRunningWindowsPipeAndDropsTheRebootEntry()
        {
            using (RegistryKey run = Registry.CurrentUser.CreateSubKey(RunKey))
            {
                run.SetValue("CTS", "\"ContactTechnicalSupport.exe\" /LMIChatReboot");
            }
            // The test takes the running window's side: an inbound pipe server for one client that
            // reads a single line.
            using (var pipe = new NamedPipeServerStream("CTSPipe_For_PostSession_Callback", PipeDirection.In, 1))
            {
                Task<string> received = Task.Run(() =>
                {
                    pipe.WaitForConnection();
                    return new StreamReader(pipe).ReadLine();
                });

                RescueClientMgr.RescueClientCallbackHandler("session-7");

                Assert.Equal("session-7", received.Result);
            }
            using (RegistryKey run = Registry.CurrentUser.OpenSubKey(RunKey))
            {
                Assert.Null(run.GetValue("CTS"));
            }
        }

        [Fact]
        public void TheAppStillExitsWhenTheRemoteAssistanceClientNeverCallsBack()
        {
            // A program that starts the pipe's wait for the callback and then ends, as the app does
            // when the user closes it before the client calls back, must not be held open by it.
            string exe = Path.Combine(folder.Path, "CloseBeforeCallback.exe");
            // Compiles a console program that references the ContactTechnicalSupport assembly and
            // whose Main only calls MonitorRescueClientCallback.
            CompilerResults compiled = new CSharpCodeProvider().CompileAssemblyFromSource(
                new CompilerParameters(new[] { typeof(RescueClientMgr).Assembly.Location }, exe) { GenerateExecutable = true },
                "static class Program { static void Main() { ContactTechnicalSupport.Model.RescueClientMgr.MonitorRescueClientCallback(); } }");
            Assert.False(compiled.Errors.HasErrors);
            var start = new ProcessStartInfo("mono", "\"" + exe + "\"") { UseShellExecute = false };
            // MONO_PATH lets mono resolve that reference from the assembly's folder.
            start.EnvironmentVariables["MONO_PATH"] = Path.GetDirectoryName(typeof(RescueClientMgr).Assembly.Location);
            using (Process program = Process.Start(start))
            {
                bool exited = program.WaitForExit(30000);
                // A program still running after 30 seconds is killed before the assertion, so it
                // doesn't outlive the test.
                if (!exited)
                {
                    program.Kill();
                }
                Assert.True(exited);
            }
        }

        [Fact]
        public void LMIChatRebootFindsNoRemoteAssistanceClientRunning()
        {
            Assert.False(RescueClientMgr.RescueClientIsRunning(0));
        }

        [Fact]
        public void APhoneMaskIsGivenOnlyToCallTypesInTheUSAndCanada()
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(Hpsf))
            {
                // Country is read from this key; the last step writes US back for the other tests.
                key.SetValue("Country", "CA");
                UIFeature.CTSType = CTSTypes.CallHP;
                // CA with CallHP gets the (iii) iii-iiii mask and an optional phone; switching to
                // chat drops the mask.
                Assert.Equal("(iii) iii-iiii", UIFeature.PhoneNumberMask);
                Assert.Equal(PhoneRequirements.Optional, UIFeature.PhoneRequirement);
                UIFeature.CTSType = CTSTypes.LMIChat;
                Assert.Equal("", UIFeature.PhoneNumberMask);
                key.SetValue("Country", "ca");
                UIFeature.CTSType = CTSTypes.CallMe;
                Assert.Equal("", UIFeature.PhoneNumberMask);
                key.SetValue("Country", "US");
            }
        }

        [Fact]
        public void WorkingHoursCloseOnAnExclusionDayOfThisYearOrEveryYear()
        {
            DateTime now = DateTime.UtcNow;
            // Months 1-12, days 1-7 and hours 0000-2400 in zone +0000 leave every moment open.
            var option = new ContactOption { WorkingHoursGroup = "1-12,1-7,0000-2400", Zone = "+0000" };
            Assert.True(option.InWorkingHours);

            // Entries are split on ';', with an optional year after ','. A day that doesn't exist
            // and today marked for next year both leave it open, while today with no year or with
            // this year closes it.
            option.ExclusionsGroup = "2/30;" + now.Month + "/" + now.Day + "," + (now.Year + 1);
            Assert.True(option.InWorkingHours);
            option.ExclusionsGroup = now.Month + "/" + now.Day;
            Assert.False(option.InWorkingHours);
            option.ExclusionsGroup = now.Month + "/" + now.Day + "," + now.Year;
            Assert.False(option.InWorkingHours);
        }

        [Fact]
        public void WorkingHoursOutsideTheDaysRangeAreClosedUnlessTheCCLSLeftTimeOpen()
        {
            // Maps DayOfWeek to 1 for Monday through 7 for Sunday: Sunday gives (0+6)%7+1 = 7 and
            // Monday gives (1+6)%7+1 = 1. today % 7 + 1 is tomorrow, so the days range holds only
            // tomorrow.
            int today = ((int)DateTime.UtcNow.DayOfWeek + 6) % 7 + 1;
            var option = new ContactOption { WorkingHoursGroup = "1-12," + (today % 7 + 1) + ",0000-2400", Zone = "+0000", Time = "8-17" };
            Assert.False(option.InWorkingHours);

            // A CCLS query just made with 30 remaining open time opens it despite the days range.
            option.CCLSQueryTime = DateTime.Now;
            option.RemainingOpenTime = 30;
            Assert.True(option.InWorkingHours);
        }

        [Fact]
        public void ConnectShowsTheCaseNumberInGroupsOfThree()
        {
            // Digits are grouped in threes from the right: 5001234567 gives 5, 001, 234 and 567
            // joined by spaces. A blank string comes back as it is.
            Assert.Equal("5 001 234 567", StringFormat.FormatSessionID("5001234567"));
            Assert.Equal(" ", StringFormat.FormatSessionID(" "));
        }

        [Fact]
        public void ExpiredSessionsAreDroppedFromTheListAndTheFile()
        {
            string device = "CTS" + Guid.NewGuid().ToString("N").Substring(0, 8);
            // A timeout of 24 against starts 25 and 1 hours ago: the first session has expired,
            // the second hasn't.
            var option = new ContactOption { Type = ContactOptionType.PHONE, SessionTimeout = "24" };
            var manager = new ActiveSessionManager();
            manager.SaveCurrentSession(device, new ActiveSession("0001", DateTime.Now.AddHours(-25), "old", option));
            manager.SaveCurrentSession(device, new ActiveSession("0002", DateTime.Now.AddHours(-1), "new", option));

            // After the read, neither the list from a new manager nor ActiveSessions.xml keeps
            // case 0001.
            Assert.Equal("0002", Assert.Single(new ActiveSessionManager().GetActiveSessions(device)).CaseID);
            Assert.DoesNotContain("<CaseID>0001</CaseID>", File.ReadAllText(SessionsFolder.Path + "/ActiveSessions.xml"));
        }

        [Fact]
        public void ActionItemsCountDistinctAlertAndWarningTitlesLeavingPostponedOnesOut()
        {
            SupportAssistantCommon.progFilesPath = folder.Path;
            string postponed = Guid.NewGuid().ToString();
            // The persistence file sits in the machine-wide application data folder, outside the
            // test folder, so finally deletes it.
            string persistence = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "/MellaDor/HP Support Framework/HC_Persistance.xml";
            Directory.CreateDirectory(Path.GetDirectoryName(persistence));
            // Postpones the Battery issue's GUID until three days after today, which keeps it out
            // of the count.
            File.WriteAllText(persistence, "<HC><GUID Value=\"" + postponed + "\" Date=\"" + DateTime.Today.AddDays(3).ToString("yyyy-MM-dd") + "\" /></HC>");
            // The two BIOS update Alerts count once, the Driver Warning once and the postponed
            // Battery Alert not at all, giving 1-1.
            folder.File("MellaDor/IXVEVO Support Framework/Logs/HealthCheckAC.xml", "<HC_ACheck>" +
                Issue(Guid.NewGuid().ToString(), "Alert", "BIOS update") + Issue(Guid.NewGuid().ToString(), "Alert", "BIOS update") +
                Issue(Guid.NewGuid().ToString(), "Warning", "Driver") + Issue(postponed, "Alert", "Battery") + "</HC_ACheck>");
            try
            {
                Assert.Equal("1-1", ActionItemHelper.GetActiveCheckCount());
                Assert.Equal("1-1", new PCStateData().DordalioUpdateNb);
            }
            finally
            {
                File.Delete(persistence);
            }
        }

        private static string Issue(string guid, string severity, string title)
        {
            return "<ISSUE GUID=\"" + guid + "\"><STATUS>Detected</STATUS><FREEINFO><TYPE>HPA</TYPE><SEVERITY>" + severity + "</SEVERITY><TITLE>" + title + "</TITLE></FREEINFO></ISSUE>";
        }

        [Fact]
        public void StateDataTakesTheNewestFailedUEFIResultsOfTheLast100Days()
        {
            string results = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "/MellaDor/HP Support Framework/UEFIDiagnostics.xml";
            Directory.CreateDirectory(Path.GetDirectoryName(results));
            File.WriteAllText(results, "<payload>" +
                Element("Memory", "2023-06-01", "d0", "3") + Element("Memory", "2024-01-01", "d0", "3") +
                Element("Fan", "2024-02-01", "d0", "0") + Element("Battery+Check", "2024-03-01", "d1", "13") + "</payload>");
            try
            {
                // Results are listed newest first and indexed from 0, each giving its test name
                // (a0), start (p0) and result key with value. The '+' in Battery+Check becomes
                // '#', and the 0-valued Fan result is left out. The older Memory result, over 100
                // days before the newest, is dropped.
                Assert.Equal("0-a0+Battery#Check|0-p0+2024-03-01|0-d1+13|1-a0+Memory|1-p0+2024-01-01|1-d0+3", new PCStateData().UEFIDiagResult);
            }
            finally
            {
                File.Delete(results);
            }
        }

        /// <summary>
        /// Builds one result element: a0 holds the test, p0 the start, and an attribute named by
        /// result holds value.
        /// </summary>
        private static string Element(string test, string start, string result, string value)
        {
            return "<element><attribute name=\"a0\" value=\"" + test + "\" /><attribute name=\"p0\" value=\"" + start + "\" />" +
                "<attribute name=\"" + result + "\" value=\"" + value + "\" /></element>";
        }

        [Fact]
        public void TheMainWindowStartsWithItsOverlayHidden()
        {
            // The window binds its overlay to IsOverlayVisible, whose field the base view model
            // starts. The view models need WPF, which Mono lacks, so the built program is read:
            // the constructor must store Visibility.Collapsed (2) in that field.
            using (var program = new PEReader(File.OpenRead(typeof(UIFeature).Assembly.Location)))
            {
                // Single throws unless the type, the field and the constructor are each unique, so
                // an added constructor overload fails the test.
                MetadataReader reader = program.GetMetadataReader();
                TypeDefinition baseVM = reader.TypeDefinitions.Select(reader.GetTypeDefinition).Single(t => reader.GetString(t.Name) == "ContactWindowBaseVM");
                FieldDefinitionHandle field = baseVM.GetFields().Single(f => reader.GetString(reader.GetFieldDefinition(f).Name) == "_overlayvisible");
                MethodDefinition constructor = baseVM.GetMethods().Select(reader.GetMethodDefinition).Single(m => reader.GetString(m.Name) == ".ctor");
                byte[] il = program.GetMethodBody(constructor.RelativeVirtualAddress).GetILBytes();
                // The bytes are ldc.i4.2, then stfld, then the field's 4-byte token. BitConverter
                // gives the token in the machine's byte order, which matches IL's little-endian
                // tokens on little-endian hosts. A constructor that loads 2 with another opcode
                // wouldn't match.
                byte[] storeCollapsed = new byte[] { 0x18 /* ldc.i4.2 */, 0x7D /* stfld */ }.Concat(BitConverter.GetBytes(MetadataTokens.GetToken(field))).ToArray();

                // BitConverter.ToString joins bytes with hyphens, so the string match can only
                // line up on whole bytes.
                Assert.Contains(BitConverter.ToString(storeCollapsed), BitConverter.ToString(il));
            }
        }

        public void Dispose()
        {
            SupportAssistantCommon.progFilesPath = savedProgramFiles;
            UIFeature.CTSType = CTSTypes.NONE;
            folder.Dispose();
            sessions.Dispose();
        }
    }
}
