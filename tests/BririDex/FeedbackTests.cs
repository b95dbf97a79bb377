/*
 * Drives BririDex's feedback logic against a local FeedbackServer on a free port. The constructor
 * writes the server's host:port as ServerName in HKLM, from which LoadSpec builds its URLs, while
 * the report request reaches the server through WebRequest.DefaultWebProxy.
 * ServerUtil.serverLocation and Report.ExceptionText are static and are reset whenever the server
 * name changes and in Dispose, so no test inherits another's lookup or error. Other tests check
 * view-model behaviour and the built assembly itself, read through reflection, its resources and
 * its metadata and IL.
 */
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Reflection.Metadata;
using System.Reflection.Metadata.Ecma335;
using System.Reflection.PortableExecutable;
using System.Resources;
using System.Runtime.InteropServices;
using System.Threading;
using System.Xml.Linq;
using ActiveHealth.Tests.Support;
using BririDex;
using BririDex.Model;
using IXVEVO.SupportFramework.UI.Navigation;
using Microsoft.Win32;
using Xunit;

namespace ActiveHealth.Tests.BririDex
{
    /// <summary>
    /// BririDex's jobs that touch no WPF type, against the feedback server's stand-in, which the
    /// program reaches through the registry's ServerName (the spec) and the proxy (the report).
    /// </summary>
    [Collection("BririDex")]
    public sealed class FeedbackTests : IDisposable
    {
        /// <summary>
        /// HKLM key holding ServerName; Dispose deletes it.
        /// </summary>
        private const string ServerKey = @"Software\MellaDor\CPSS8";
        private readonly TestFolder folder = new TestFolder();
        private readonly FeedbackServer.FeedbackServer server;
        /// <summary>
        /// Captured at construction and restored in Dispose, since one test replaces the
        /// process-wide default proxy.
        /// </summary>
        private readonly IWebProxy savedProxy = WebRequest.DefaultWebProxy;

        public FeedbackTests()
        {
            // xUnit creates a new instance, and so a new server on a new free port, for every
            // test.
            server = new FeedbackServer.FeedbackServer(TestFolder.FreePort(), Path.Combine(folder.Path, "server"));
            UseServerName(new Uri(server.Url).Authority);
        }

        private static void UseServerName(string serverName)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(ServerKey))
            {
                key.SetValue("ServerName", serverName);
            }
            // Clearing the cached location makes ServerUtil read the registry again; ExceptionText
            // is cleared so a test sees only its own error.
            ServerUtil.serverLocation = null;
            Report.ExceptionText = null;
        }

        [Fact]
        public void LoadSpecReadsTheSpecFromTheServerNamedInTheRegistry()
        {
            var spec = new CFNPSSpecs();

            Assert.True(spec.LoadSpec());
            // The base URL is the server's URL plus CustomerFeedback/.
            Assert.Equal(server.Url + "CustomerFeedback/", ServerUtil.CFBaseURL);
            Assert.Equal("2.1", CFNPSSpecs.SpecVer);
            Assert.False(spec.EnglishOnly);
            Assert.Equal("NPSSurvey.html", spec.CurrentTemplate.FileName);
            Assert.False(spec.CurrentTemplate.RadioGroups["score"]);
            Assert.Equal("commentsCounter", spec.CurrentTemplate.TextGroups["comments"]);
            Assert.Equal("nps", Report.Template);
        }

        [Fact]
        public void LoadSpecGivesFalseWithoutAnErrorWhenTheServerHasNoSpec()
        {
            // The server answers, but the path under /none holds no spec, which gives false
            // without an error text.
            UseServerName(new Uri(server.Url).Authority + "/none");

            Assert.False(new CFNPSSpecs().LoadSpec());
            Assert.Null(Report.ExceptionText);
        }

        [Fact]
        public void LoadSpecRecordsAnErrorWhenTheServerCannotBeReached()
        {
            // A new free port with nothing listening makes the request fail, so LoadSpec records
            // the error.
            UseServerName("127.0.0.1:" + TestFolder.FreePort());

            Assert.False(new CFNPSSpecs().LoadSpec());
            Assert.StartsWith("LoadSpec error: ", Report.ExceptionText);
        }

        [Fact]
        public void TheFormsAnswersGoWithTheCommandLineValuesInTheReportTheServerKeeps()
        {
            var form = new CustomerFeedbackVM { RadioNo3IsCheck = true, CommentsText = "Step 2 & 3 failed" };
            var saved = new PayloadVM { FeedbackType = "1", SourceId = "7", PcTargetId = "OS=Windows 10;locale=en-US" };
            CfProcessing.SaveInput(form, saved, "EliteBook 840");
            // Routing requests through a proxy at the server delivers the report there whatever
            // host the report code names.
            WebRequest.DefaultWebProxy = new WebProxy(server.Url);

            // The report goes past the check of the report module, which is not installed here.
            typeof(Report).GetMethod("PingWebServer", BindingFlags.NonPublic | BindingFlags.Static)
                .Invoke(null, new object[] { "?App=HPSF&Result=1&Send=1" + CfProcessing.GetQueryString(saved) });

            string report = File.ReadAllText(Directory.GetFiles(Path.Combine(server.StoreFolder, "reports")).Single());
            // The command-line values come first, then the model, the answer (RadioNo3IsCheck
            // gives no3) and the comments, escaped: = as %3d, ; as %3b, space as +, & as %26. The
            // date varies, so only the prefix is checked.
            Assert.StartsWith("App=HPSF&Result=1&Send=1&FeedbackType=1&SourceId=7&PcTargetId=OS%3dWindows+10%3blocale%3den-US&Model=EliteBook+840&Answer=no3&Comments=Step+2+%26+3+failed&Date=", report);
        }

        [Fact]
        public void TheFormsDateIsGregorianWhateverTheUsersCulture()
        {
            CultureInfo saved = Thread.CurrentThread.CurrentCulture;
            // th-TH uses the Thai Buddhist calendar, whose year runs 543 ahead of the Gregorian
            // one, so a culture-bound format would fail the prefix check.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("th-TH");
            try
            {
                var payload = new PayloadVM();
                CfProcessing.SaveInput(new CustomerFeedbackVM(), payload, "EliteBook 840");

                Assert.StartsWith(DateTime.UtcNow.Year + "-", payload.DateCollected);
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = saved;
            }
        }

        [Fact]
        public void ChoosingAnAnswerClearsTheOtherAndEnablesSubmit()
        {
            var form = new CustomerFeedbackVM { RadioYes1IsCheck = true };
            // The second choice unsets the first and enables Submit.
            form.RadioNo5IsCheck = true;

            Assert.False(form.RadioYes1IsCheck);
            Assert.True(form.IsSubmitEnabled);
        }

        [Fact]
        public void ThePrivacyLinkShowsTheStatementAndTheOverlay()
        {
            var form = new CustomerFeedbackVM();
            string changed = null;
            object overlay = null;
            form.PropertyChanged += (s, e) => changed = e.PropertyName;
            // The overlay event's sender carries the visibility, expected to be boxed true.
            EventHandler shown = (s, e) => overlay = s;
            Navigator.OverlayVisibilityChanged += shown;
            try
            {
                form.LinkBtn.Execute(null);
            }
            finally
            {
                Navigator.OverlayVisibilityChanged -= shown;
            }

            Assert.Equal("PrivacyVisibility", changed);
            Assert.True(form.PrivacyVisibility);
            Assert.Equal(true, overlay);
        }

        [Fact]
        public void TheWindowThatTheProgramStartsWithIsCompiledIntoIt()
        {
            string app = Repository.File("BririDex", "src", "App.xaml");
            string startupUri = XDocument.Load(app).Root.Attribute("StartupUri").Value;
            // WPF resolves it from the application's root, to the BAML named in lower case.
            string baml = Path.ChangeExtension(new Uri(new Uri("http://root/"), startupUri).AbsolutePath.TrimStart('/'), ".baml").ToLowerInvariant();

            // BririDex.g.resources is the resource bundle in which WPF stores compiled BAML; only
            // its keys are read.
            using (var reader = new ResourceReader(typeof(CfProcessing).Assembly.GetManifestResourceStream("BririDex.g.resources")))
            {
                Assert.Contains(baml, reader.Cast<DictionaryEntry>().Select(entry => (string)entry.Key));
            }
        }

        [Fact]
        public void ATargetIdOtherThanSysConfigGoesWithTheFeedbackAsGiven()
        {
            // App is a WPF application, which Mono cannot load, so the built program is read: the
            // start must hand the argument's target id (the field pcTargetId) to the payload.
            using (var program = new PEReader(File.OpenRead(typeof(CfProcessing).Assembly.Location)))
            {
                MetadataReader reader = program.GetMetadataReader();
                // Finds a type by simple name; Single throws if none or several types share it.
                Func<string, TypeDefinition> type = name => reader.TypeDefinitions.Select(reader.GetTypeDefinition).Single(t => reader.GetString(t.Name) == name);
                FieldDefinitionHandle targetId = type("App").GetFields().Single(f => reader.GetString(reader.GetFieldDefinition(f).Name) == "pcTargetId");
                MethodDefinitionHandle setter = type("PayloadVM").GetMethods().Single(m => reader.GetString(reader.GetMethodDefinition(m).Name) == "set_PcTargetId");
                MethodDefinition startup = type("App").GetMethods().Select(reader.GetMethodDefinition).Single(m => reader.GetString(m.Name) == "Application_Startup");
                // The raw IL of Application_Startup, located through its relative virtual address.
                byte[] il = program.GetMethodBody(startup.RelativeVirtualAddress).GetILBytes();
                // The pattern is ldfld pcTargetId then callvirt set_PcTargetId, each opcode byte
                // followed by the member's 4-byte metadata token; BitConverter's byte order,
                // little-endian on x86 and x64, matches how IL stores tokens.
                byte[] handOver = new byte[] { 0x7B /* ldfld */ }.Concat(BitConverter.GetBytes(MetadataTokens.GetToken(targetId)))
                    .Concat(new byte[] { 0x6F /* callvirt */ }).Concat(BitConverter.GetBytes(MetadataTokens.GetToken(setter))).ToArray();

                // Dash-separated hex strings keep any match on byte boundaries: a needle starting
                // with 7B- can only line up with a byte's two digits.
                Assert.Contains(BitConverter.ToString(handOver), BitConverter.ToString(il));
            }
        }

        [Fact]
        public void TheBrowsersPropertiesAreCalledInTheirNativeSlots()
        {
            // IWebBrowser2's vtable (exdisp.idl): IDispatch's 7 slots, then GoBack at 7 ... ExecWB
            // at 54, ShowBrowserBar 55, get_ReadyState 56, get_Offline 57, put_Resizable 70.
            Assert.Equal(54, Marshal.GetComSlotForMethodInfo(typeof(IWebBrowser2).GetMethod("ExecWB")));
            Assert.Equal(57, Marshal.GetComSlotForMethodInfo(typeof(IWebBrowser2).GetProperty("Offline").GetGetMethod()));
            Assert.Equal(70, Marshal.GetComSlotForMethodInfo(typeof(IWebBrowser2).GetProperty("Resizable").GetSetMethod()));
        }

        public void Dispose()
        {
            // Puts back the static and process-wide state the tests changed before disposing the
            // server; DeleteSubKeyTree with false does not throw when the key is already gone.
            WebRequest.DefaultWebProxy = savedProxy;
            Registry.LocalMachine.DeleteSubKeyTree(ServerKey, false);
            ServerUtil.serverLocation = null;
            server.Dispose();
            folder.Dispose();
        }
    }
}
