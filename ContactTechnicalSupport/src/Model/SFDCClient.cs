/*
 * Creates a support case by POSTing a JSON body to a case proxy, then blocks until the
 * asynchronous reply, a failure or a timeout. GetCase starts the request and waits on _allDone.
 * GetRequestStreamCallback writes the body from PrepareParameters and starts the response.
 * GetResponseCallback reads the reply into _CFCase, and ResponseTimeoutCallback aborts either
 * phase when it runs too long. The callbacks run on other threads and pass their results back only
 * through the instance fields, which GetCase reads after the event is set.
 */
using System;
using System.Globalization;
using System.Net;
using System.Threading;
using System.IO;
using System.Text;
using System.Web;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;
using Microsoft.Win32;

using IXVEVO.SupportAssistant.Engine.Contact;

using IXVEVO.SupportFramework.Common;
using IXVEVO.SupportFramework.Common.AppProperties;
using IXVEVO.SupportFramework.Common.Utilities;


namespace ContactTechnicalSupport.Model
{
    internal class SFDCClient
    {
        /// <summary>
        /// GetCase waits on this with no timeout. It is set by the catch blocks of both callbacks
        /// and at the end of GetResponseCallback, so a stalled request releases GetCase only after
        /// a timeout wait aborts it.
        /// </summary>
        private ManualResetEvent _allDone = new ManualResetEvent(false);
        /// <summary>
        /// ResponseTimeoutCallback sets this on a thread-pool thread before it aborts the request.
        /// The abort is what leads to the event being set, so GetCase sees the flag.
        /// </summary>
        private bool _timeout = false;
        private string _exceptionMessage;
        private string _incomingChannel;
        private CareforceCase _CFCase;

        public SFDCClient()
        {
        }

        /// <summary>
        /// Returns SUCCEED and the case only when a parsed reply has a case number and, for CallMe,
        /// a "success" ReturnMessage and a wait time. A timeout takes precedence over any parsed
        /// reply. Otherwise the first failed check decides the error code.
        /// </summary>
        public ErrorInfo GetCase(string incomingChannel, out CareforceCase cfCase)
        {
            cfCase = null;
            _incomingChannel = incomingChannel;
            IISReport.CFStatus = "0";

            ErrorInfo error = new ErrorInfo();
            error.ShowMessageInOfficialRelease = false;

            string strUrl = GetSFDCProxyURL();
            
            var request = WebRequest.Create(strUrl) as HttpWebRequest;
            request.Proxy = WebRequest.DefaultWebProxy;
            request.ContentType = "application/json; charset=utf-8";
            request.Method = "POST";

            DateTime beforeCall = DateTime.Now;
            var result = request.BeginGetRequestStream(
                new AsyncCallback(GetRequestStreamCallback), request);

            // If the request stream does not complete within GetCCLSTimeout,
            // ResponseTimeoutCallback aborts the request. EndGetRequestStream then throws in the
            // callback, which sets the event.
            ThreadPool.RegisterWaitForSingleObject(result.AsyncWaitHandle,
                                                   ResponseTimeoutCallback, request,
                                                   CCLSClient.GetCCLSTimeout(), true);
            _allDone.WaitOne();

            DateTime afterCall = DateTime.Now;
            TimeSpan duration = afterCall - beforeCall;
            // Whole milliseconds, rounded: a call of 1234.6 ms gives "1235".
            IISReport.CFPerf = string.Format("{0:0}", duration.TotalMilliseconds);

            if (_timeout)
            {
                error.ErrorCode = ErrorCode.TIMEOUT_SFDC;
                return error;
            }

            if (_CFCase != null)
            {
                if (UIFeature.CTSType == CTSTypes.CallMe)
                {
                    // The comparison ignores case, so "Success" passes. An empty or missing
                    // message fails and is passed on as the error message.
                    bool succeed = !String.IsNullOrEmpty(_CFCase.ReturnMessage) &&
                        _CFCase.ReturnMessage.ToLowerInvariant() == "success";
                    if (!succeed || String.IsNullOrEmpty(_CFCase.Estimated_Wait_Time))
                    {
                        IISReport.errMsg = _CFCase.ReturnMessage;
                        error.ErrorCode = ErrorCode.INVALID_SFCASE;
                        error.Message = _CFCase.ReturnMessage;
                        return error;
                    }
                }

                // This check applies to every contact type, so a CallMe reply that passed above
                // can still fail here.
                if (String.IsNullOrEmpty(_CFCase.CaseNumber))
                {
                    error.ErrorCode = ErrorCode.INVALID_SFCASE;
                    return error;
                }

                cfCase = _CFCase;

                IISReport.CFStatus = "1";

                // The open case is stored under the selected device serial number, with the time
                // it was created here.
                ActiveSession activeSession = new ActiveSession(_CFCase.CaseNumber, System.DateTime.Now, RegistrationInfo.Instance.ProblemDescription, RegistrationInfo.Instance.OptionSelect);
                var activeSessionMgr = new ActiveSessionManager();
                activeSessionMgr.SaveCurrentSession(RegistrationInfo.Instance.SelectDeviceSN, activeSession);

                error.ErrorCode = ErrorCode.SUCCEED;
                return error;
            }
            else
            {
                // With debug logging off, a reply that deserializes to null throws nothing, so
                // this path returns UNKNOWN with a null message.
                error.Message = _exceptionMessage;
                error.ErrorCode = ErrorCode.UNKNOWN;
                return error;
            }
        }

        /// <summary>
        /// The registry override is read only in test mode and is used only if it is an absolute,
        /// well-formed URI. Otherwise the fixed address is used.
        /// </summary>
        private string GetSFDCProxyURL()
        {
            if (SupportAssistantCommon.IsTestMode)
            {
                RegistryKey keyHPActiveSupportHPSF = Registry.LocalMachine
                    .OpenSubKey(@"Software\" + SharedCommon.Set64BitPath() + @"MellaDor\HPActiveSupport\HPSF\ContactOption");

                if (keyHPActiveSupportHPSF != null)
                {
                    string testModeValue = (string)keyHPActiveSupportHPSF.GetValue("TestMode-SFDCProxy");
                    if (Uri.IsWellFormedUriString(testModeValue, UriKind.Absolute))
                    {
                        return testModeValue;
                    }
                }
            }

            return "http://caseproxy.example/SfdcProxy/SfdcCaseCreate";
        }

        /// <summary>
        /// The wait is registered to run once per phase. timeout is false when the wait handle was
        /// signaled in time, and then nothing happens.
        /// </summary>
        private void ResponseTimeoutCallback(object state, bool timeout)
        {
            if (timeout)
            {
                _timeout = true;
                HttpWebRequest request = state as HttpWebRequest;
                if (request != null)
                {
                    request.Abort();
                }
            }
        }

        private void GetRequestStreamCallback(IAsyncResult asynchronousResult)
        {
            try
            {
                HttpWebRequest webrequest = (HttpWebRequest)asynchronousResult.AsyncState;
                Stream stream = webrequest.EndGetRequestStream(asynchronousResult);

                string strParameters = PrepareParameters();
                byte[] byteArray = Encoding.UTF8.GetBytes(strParameters);

                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("[SFDCClient] [GetRequestStreamCallback] parameters: " + strParameters);
                }
                
                stream.Write(byteArray, 0, byteArray.Length);
                // Closing the request stream finishes the body, which must happen before
                // BeginGetResponse.
                stream.Close();

                // Start the asynchronous request.
                var result = webrequest.BeginGetResponse(new AsyncCallback(GetResponseCallback), webrequest);

                // The response phase gets its own wait of the same length, so the whole call can
                // wait about twice GetCCLSTimeout.
                ThreadPool.RegisterWaitForSingleObject(result.AsyncWaitHandle,
                      ResponseTimeoutCallback, webrequest,
                      CCLSClient.GetCCLSTimeout(), true);
            }
            catch (Exception e)
            {
                _exceptionMessage = "[Exception in GetRequestStreamCallback] " + e.Message;
                _allDone.Set();
            }
        }

        private void GetResponseCallback(IAsyncResult asynchronousResult)
        {
            try
            {
                // State of request is asynchronous.
                HttpWebRequest webrequest = (HttpWebRequest)asynchronousResult.AsyncState;
                using (HttpWebResponse webresponse = (HttpWebResponse)webrequest.EndGetResponse(asynchronousResult))
                {
                    Stream streamResponse = webresponse.GetResponseStream();

                    // A null deserialization result makes the debug log line throw, and that is
                    // caught below as an exception message, with the response closed.
                    _CFCase = JsonHelper.JsonDeserialize<CareforceCase>(streamResponse);

                    if (DebugLog.IsDebug)
                    {
                        DebugLog.LogDebugMessage("[SFDCClient] [GetResponseCallback] Case number: " + _CFCase.CaseNumber);
                    }

                    streamResponse.Close();
                    webresponse.Close();
                }

                // Reached only after _CFCase has been assigned.
                _allDone.Set();
            }
            catch (Exception e)
            {
                _exceptionMessage = "[Exception in GetResponseCallback] " + e.Message;
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("[SFDCClient] [GetResponseCallback] Exception: " + e.Message);
                }
        
                _allDone.Set();
            }
        }

        /// <summary>
        /// Builds the JSON body from registration data, product data, the registry country and the
        /// UI language. The free-text fields are URL-encoded first, so "John Doe" is sent as
        /// "John+Doe" inside the JSON.
        /// </summary>
        private string PrepareParameters()
        {
            var parameters = new SFDCProxyParameters();
            parameters.firstName = HttpUtility.UrlEncode(RegistrationInfo.Instance.FirstName);
            parameters.lastName = HttpUtility.UrlEncode(RegistrationInfo.Instance.LastName);
            parameters.email = HttpUtility.UrlEncode(RegistrationInfo.Instance.Email);
            parameters.description = HttpUtility.UrlEncode(RegistrationInfo.Instance.ProblemDescription);
            parameters.incomingChannel = _incomingChannel;
            // A phone number is sent only for CallMe and CallHP, the two types UIFeature marks
            // Mandatory or Optional, and only when one was entered.
            if (UIFeature.PhoneRequirement == PhoneRequirements.Mandatory ||
                UIFeature.PhoneRequirement == PhoneRequirements.Optional)
            {
                if (!string.IsNullOrEmpty(RegistrationInfo.Instance.Phone))
                {
                    parameters.phone = HttpUtility.UrlEncode(RegistrationInfo.Instance.Phone); 
                }
            }
            parameters.pl = Product.GetProductLine();
            parameters.product = Product.GetProductNumber();
            parameters.serialNumber = Product.GetSerialNumber();
            // PC state data is sent only when no device serial number is selected. When a device
            // is selected, the field is an empty string.
            parameters.state = string.IsNullOrEmpty(RegistrationInfo.Instance.SelectDeviceSN) ? new PCStateData().State : "";

            RegistryKey hpsfKey = Registry.LocalMachine
                .OpenSubKey(@"Software\" + SharedCommon.Set64BitPath() + @"MellaDor\HPActiveSupport\HPSF");
            if (hpsfKey != null)
            {
                string country = (string)hpsfKey.GetValue("Country", "");
                // Only an exact two-letter alphabetic value such as "US" is sent. "USA" or "U1"
                // leaves country unset.
                if (!string.IsNullOrEmpty(country) 
                    && country.Length == 2
                    && Regex.IsMatch(country, "^[A-Za-z]+$"))
                {
                    parameters.country = country;
                }
            }

            string lang = SupportAssistantCommon.UILanguage;
            if ((!string.IsNullOrEmpty(lang)) && (lang.Length >= 2))
            {
                // "nb-NO" is sent as "no". Any other culture name gives its first two letters, so
                // "fr-FR" becomes "fr" and "zh-TW" becomes "zh".
                parameters.language = lang == "nb-NO" ? "no" : lang.Substring(0, 2);
            }

            if (UIFeature.CTSType == CTSTypes.CallMe)
            {
                parameters.CallBack = "1";
            }
            else
            {
                parameters.CallBack = "0";
            }

            // Sent as UTC with a literal Z suffix in the Gregorian calendar, whatever the user's
            // culture, for example "2024-03-05T14:07:09Z".
            parameters.utcDateTimetoCallTZ = System.DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);

            return JsonHelper.JsonSerializer<SFDCProxyParameters>(parameters);
        }

        [DataContract]
        public class SFDCProxyParameters
        {
            [DataMember]
            public string firstName { get; set; }
            [DataMember]
            public string lastName { get; set; }
            [DataMember]
            public string email { get; set; }
            [DataMember]
            public string phone { get; set; }
            [DataMember]
            public string language { get; set; }
            [DataMember]
            public string country { get; set; }
            [DataMember]
            public string description { get; set; }
            [DataMember]
            public string product { get; set; }
            [DataMember]
            public string serialNumber { get; set; }
            [DataMember]
            public string incomingChannel { get; set; }
            [DataMember]
            public string state { get; set; }
            [DataMember]
            public string pl { get; set; }
            [DataMember]
            public string CallBack { get; set; }
            [DataMember]
            public string utcDateTimetoCallTZ { get; set; }
        }
    }
}
