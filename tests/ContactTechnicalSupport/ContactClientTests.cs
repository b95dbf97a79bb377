/*
 * Drives the contact clients end to end. The constructor starts a FeedbackServer on a free port
 * with its files under a TestFolder, writes the HKLM values and proxy that point the clients at
 * it, and fills the process-wide CTS type and RegistrationInfo. Each test makes one request or
 * report, then reads what the server stored to check the encoding. It also checks the registry,
 * sessions or report fields the client changed. Dispose undoes the shared settings and removes the
 * device key, server, folder and sessions.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml.Linq;
using ActiveHealth.Tests.Support;
using ContactTechnicalSupport.Model;
using IXVEVO.SupportAssistant.Engine.Contact;
using IXVEVO.SupportFramework.Common.AppProperties;
using Microsoft.Win32;
using Xunit;

namespace ActiveHealth.Tests.ContactTechnicalSupport
{
    /// <summary>
    /// ContactTechnicalSupport's clients against the loopback stand-in (stubs/FeedbackServer), which
    /// they reach through the registry's WebService and TestMode-SFDCProxy values and the proxy.
    /// </summary>
    [Collection("ContactTechnicalSupport")]
    public sealed class ContactClientTests : IDisposable
    {
        private static readonly string Hpsf = @"Software\" + SharedCommon.Set64BitPath() + @"MellaDor\HPActiveSupport\HPSF";
        private readonly TestFolder folder = new TestFolder();
        private readonly SessionsFolder sessions = new SessionsFolder();
        private readonly FeedbackServer.FeedbackServer server;
        private readonly IWebProxy savedProxy = WebRequest.DefaultWebProxy;
        /// <summary>
        /// A fresh device serial per instance keeps its registry key and saved sessions apart from
        /// other runs; Dispose deletes the key.
        /// </summary>
        private readonly string device = "CTS" + Guid.NewGuid().ToString("N").Substring(0, 8);

        public ContactClientTests()
        {
            server = new FeedbackServer.FeedbackServer(TestFolder.FreePort(), Path.Combine(folder.Path, "server"));
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(Hpsf + @"\ContactOption"))
            {
                key.SetValue("WebService", server.Url + "ccls");
                key.SetValue("TimeOut", "10");
                key.SetValue("TestMode-SFDCProxy", server.Url + "SfdcProxy/SfdcCaseCreate");
            }
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(Hpsf))
            {
                key.SetValue("TestMode", "1");
                key.SetValue("Country", "US");
            }
            // DefaultWebProxy is process-wide: every WebRequest using it goes to the server until
            // Dispose puts savedProxy back.
            WebRequest.DefaultWebProxy = new WebProxy(server.Url);
            // CTSType and RegistrationInfo.Instance are shared statics, so each test starts from
            // chat with these details, and tests that change them restore them in finally.
            UIFeature.CTSType = CTSTypes.LMIChat;
            RegistrationInfo info = RegistrationInfo.Instance;
            info.FirstName = "Ana María";
            info.LastName = "Díaz";
            info.Email = "ana@example.com";
            info.ProblemDescription = "No sound & no video";
            info.SelectDeviceSN = device;
            info.OptionSelect = new ContactOption { Type = ContactOptionType.CHAT, SessionTimeout = "24" };
        }

        /// <summary>
        /// Reads the file that sorts last by name in the server's store subfolder for one endpoint.
        /// It throws if the subfolder doesn't exist or holds no files.
        /// </summary>
        private string Stored(string name)
        {
            string store = Path.Combine(server.StoreFolder, name);
            return File.ReadAllText(Directory.GetFiles(store).OrderBy(f => f).Last());
        }

        /// <summary>
        /// 2.json matches the ServiceType 2 that the CCLS request carries. With no such file the
        /// query fails, as the UNKNOWN test shows.
        /// </summary>
        private void WorkingHours(string json)
        {
            folder.File(Path.Combine("server", "working-hours", "2.json"), json);
        }

        [Fact]
        public void CCLSQueryGivesTheServiceInfoOfTheContactOptionWhenSupportIsOpen()
        {
            // Open, with remainingOpenTime 90; whDesc's <br> comes back from GetWorkingHours as
            // Environment.NewLine.
            WorkingHours(@"{""ContactOptionsFull"":[{""openStatus"":""true"",""remainingOpenTime"":""90"",""companyId"":""42"",""chatQueue"":""CHAT-EN"",""whDesc"":""Mon-Fri<br>8-17""}]}");

            ChatContactOptions info;
            ErrorInfo error = new CCLSClient().GetContactOptionInfo(out info);

            Assert.Equal(ErrorCode.SUCCEED, error.ErrorCode);
            Assert.Equal("CHAT-EN", info.GetChannelName());
            Assert.Equal("42", info.GetCompanyID());
            Assert.Equal("Mon-Fri" + Environment.NewLine + "8-17", info.GetWorkingHours());
            Assert.True(info.IsInsideWorkingHours());
            // The stored body holds Country from the registry plus the ServiceType and UseCase the
            // client adds.
            string request = Stored("ccls");
            Assert.Contains(@"""Country"":""US""", request);
            Assert.Contains(@"""ServiceType"":""2""", request);
            Assert.Contains(@"""UseCase"":""DORDALIO8""", request);
        }

        [Fact]
        public void CCLSQueryReportsOutsideWorkingHoursWithTheHoursWhenSupportIsClosed()
        {
            // Closed and with no remainingOpenTime, which the error message shows as 0.
            WorkingHours(@"{""ContactOptionsFull"":[{""openStatus"":""false"",""whDesc"":""Mon-Fri 8-17""}]}");

            ChatContactOptions info;
            ErrorInfo error = new CCLSClient().GetContactOptionInfo(out info);

            Assert.Equal(ErrorCode.OUTSIDE_WORKING_HOURS, error.ErrorCode);
            Assert.Contains("Working Hours: Mon-Fri 8-17 Remaining Open Time: 0", error.Message);
            Assert.False(info.IsInsideWorkingHours());
        }

        [Fact]
        public void CCLSQueryFailsWithTheServersErrorWhenItHasNoAnswerForTheServiceType()
        {
            // No working-hours file is written, so the server's error surfaces as UNKNOWN with the
            // response callback's exception text, and no info comes back.
            ChatContactOptions info;
            ErrorInfo error = new CCLSClient().GetContactOptionInfo(out info);

            Assert.Equal(ErrorCode.UNKNOWN, error.ErrorCode);
            Assert.StartsWith("[Exception in GetResponseCallback]", error.Message);
            Assert.Null(info);
        }

        [Fact]
        public void GetCaseOpensTheCaseWithTheEncodedFormAndSavesItAsTheDevicesActiveSession()
        {

            CareforceCase caseInfo;
            ErrorInfo error = new SFDCClient().GetCase("CHAT-EN", out caseInfo);

            Assert.Equal(ErrorCode.SUCCEED, error.ErrorCode);
            Assert.Equal("1", IISReport.CFStatus);
            string request = Stored("cases");
            Assert.Contains(@"""incomingChannel"":""CHAT-EN""", request);
            // Fields are form-encoded in UTF-8 with lower-case hex. í is the bytes C3 AD, so it
            // becomes %c3%ad; spaces become + and & becomes %26.
            Assert.Contains(@"""firstName"":""Ana+Mar%c3%ada""", request);
            Assert.Contains(@"""description"":""No+sound+%26+no+video""", request);
            // CallBack 0 follows from the LMIChat type set in the constructor.
            Assert.Contains(@"""CallBack"":""0""", request);
            Assert.Contains(@"""state"":""""", request);
            // The returned case number must be the device's only active session, as read by a new
            // ActiveSessionManager.
            Assert.Equal(caseInfo.CaseNumber, Assert.Single(new ActiveSessionManager().GetActiveSessions(device)).CaseID);
        }

        [Fact]
        public void TheCaseAndTheCCLSQuerySendGregorianDatesWhateverTheUsersCulture()
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"Software\" + SharedCommon.Set64BitPath() + @"MellaDor\HPActiveSupport\Devices\" + device + @"\Warranty"))
            {
                key.SetValue("OSHardware", "2030-06-30");
            }
            // th-TH defaults to the Thai Buddhist calendar, 543 years ahead of the Gregorian one,
            // so dates formatted with this culture would carry another year. The finally block
            // clears the default again.
            CultureInfo.DefaultThreadCurrentCulture = new CultureInfo("th-TH");
            try
            {
                CareforceCase caseInfo;
                new SFDCClient().GetCase("CHAT-EN", out caseInfo);
                ChatContactOptions info;
                new CCLSClient().GetContactOptionInfo(out info);

                // The case's UTC time must start with the Gregorian year, and the warranty value
                // must reach the CCLS request unchanged as Bod.
                Assert.Contains(@"""utcDateTimetoCallTZ"":""" + DateTime.UtcNow.Year + "-", Stored("cases"));
                Assert.Contains(@"""Bod"":""2030-06-30""", Stored("ccls"));
            }
            finally
            {
                CultureInfo.DefaultThreadCurrentCulture = null;
            }
        }

        [Fact]
        public void GetCaseWithoutAChannelIsAnInvalidCaseAndSavesNoSession()
        {
            CareforceCase caseInfo;
            // With an empty channel, GetCase returns no case and saves nothing, so the device has
            // no session list at all.
            ErrorInfo error = new SFDCClient().GetCase("", out caseInfo);

            Assert.Equal(ErrorCode.INVALID_SFCASE, error.ErrorCode);
            Assert.Null(caseInfo);
            Assert.Null(new ActiveSessionManager().GetActiveSessions(device));
        }

        [Fact]
        public void ACallBackCaseWithoutAWaitTimeIsInvalidAndItsMessageGoesToTheReport()
        {
            // CallMe makes the case a callback, and its validation text is copied into
            // IISReport.errMsg.
            UIFeature.CTSType = CTSTypes.CallMe;
            try
            {
                CareforceCase caseInfo;
                ErrorInfo error = new SFDCClient().GetCase("", out caseInfo);

                Assert.Equal(ErrorCode.INVALID_SFCASE, error.ErrorCode);
                Assert.Equal("incomingChannel is required", IISReport.errMsg);
            }
            finally
            {
                UIFeature.CTSType = CTSTypes.LMIChat;
            }
        }

        [Fact]
        public void ACallMeCaseUnderTheUSMaskCarriesTheNumberTypedInInform()
        {
            // Under a mask, Inform's code-behind returns before its explicit update, so the phone
            // box's binding must hand the typed number to InformVM.PhoneNumber by itself.
            string inform = Repository.File("ContactTechnicalSupport", "src", "Controls", "Inform.xaml");
            // x:Name lives in the XAML 2006 namespace, so the attribute name is built with that
            // namespace to match.
            XElement phoneBox = XDocument.Load(inform).Descendants().Single(e => (string)e.Attribute(XNamespace.Get("http://schemas.microsoft.com/winfx/2006/xaml") + "Name") == "PhoneNumberInput");
            Assert.StartsWith("{Binding PhoneNumber,", phoneBox.Attribute("Text").Value);
            Assert.DoesNotContain("Explicit", phoneBox.Attribute("Text").Value);

            UIFeature.CTSType = CTSTypes.CallMe;
            try
            {
                Assert.Equal("(iii) iii-iiii", UIFeature.PhoneNumberMask);
                RegistrationInfo.Instance.Phone = "(555) 010-4477";
                CareforceCase caseInfo;
                ErrorInfo error = new SFDCClient().GetCase("CALLBACK-EN", out caseInfo);

                Assert.Equal(ErrorCode.SUCCEED, error.ErrorCode);
                // Only the space is encoded, as +; the parentheses and hyphen pass through, and
                // CallBack is 1 under CallMe.
                Assert.Contains(@"""phone"":""(555)+010-4477""", Stored("cases"));
                Assert.Contains(@"""CallBack"":""1""", Stored("cases"));
            }
            finally
            {
                UIFeature.CTSType = CTSTypes.LMIChat;
                RegistrationInfo.Instance.Phone = null;
            }
        }

        [Fact]
        public void TheCTSReportCarriesTheEncodedServerMessageAndTheDevicesNoCOOnce()
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"Software\" + SharedCommon.Set64BitPath() + @"MellaDor\HPActiveSupport\Devices\" + device))
            {
                // noCO is a DWORD under the device's key; the report sends it once and then
                // deletes the value.
                key.SetValue("noCO", 2, RegistryValueKind.DWord);
            }
            IISReport.AcceptTermsAndConditions = true;
            IISReport.errMsg = "queue & agent busy";

            IISReport.SendCTSReport();

            string query = Stored("reports");
            // The report goes as a query string that starts with Type and the registry country.
            // errMsg uses %20 for spaces, unlike the + of the case form, and noCO comes just
            // before the end marker.
            Assert.StartsWith("Type=2&Cc=US&", query);
            Assert.Contains("&errMsg=queue%20%26%20agent%20busy&noCO=2&end", query);
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"Software\" + SharedCommon.Set64BitPath() + @"MellaDor\HPActiveSupport\Devices\" + device))
            {
                Assert.Null(key.GetValue("noCO"));
            }
        }

        public void Dispose()
        {
            WebRequest.DefaultWebProxy = savedProxy;
            IISReport.AcceptTermsAndConditions = false;
            IISReport.errMsg = null;
            // Passing false keeps DeleteSubKeyTree from throwing when a test never made the device
            // key.
            Registry.LocalMachine.DeleteSubKeyTree(@"Software\" + SharedCommon.Set64BitPath() + @"MellaDor\HPActiveSupport\Devices\" + device, false);
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(Hpsf))
            {
                // Only TestMode is removed; Country is left as set.
                key.DeleteValue("TestMode", false);
            }
            server.Dispose();
            folder.Dispose();
            sessions.Dispose();
        }
    }
}
