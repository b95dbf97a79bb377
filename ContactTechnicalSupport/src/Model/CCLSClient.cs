/*
 * Asks a web service for chat contact options and working hours, and turns the answer into an
 * ErrorInfo code plus a ChatContactOptions object. GetContactOptionInfo reads the service URL from
 * the registry, starts an asynchronous POST and then blocks on _allDone. Thread-pool callbacks do
 * the work: GetRequestStreamCallback writes the JSON body from PrepareParameters and starts
 * reading the response, and GetResponseCallback deserializes the reply into _serviceInfo. Each
 * asynchronous step has a registered wait that calls ResponseTimeoutCallback, which flags _timeout
 * and aborts the request. The callbacks report back only through _serviceInfo, _exceptionMessage
 * and _timeout, which the caller reads after the wait ends.
 */
using IXVEVO.SupportFramework.Common.AppProperties;
using IXVEVO.SupportFramework.Common.Utilities;
using IXVEVO.SupportFramework.ServiceManager.Utilities;
using IXVEVO.SupportFramework.ServiceManager;
using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Text.RegularExpressions;
using System.Security.Cryptography.X509Certificates;
using IXVEVO.SupportFramework.Common;
using Microsoft.Win32;
using System.Text;

namespace ContactTechnicalSupport.Model
{
    class CCLSClient
    {
        /// <summary>
        /// Set by a callback once the reply is parsed or a step has failed; GetContactOptionInfo
        /// blocks on it, so every callback path has to call Set or the caller does not return.
        /// </summary>
        private ManualResetEvent _allDone = new ManualResetEvent(false);
        /// <summary>
        /// Written from a thread-pool thread and checked first after the wait, so a timeout is
        /// reported as TIMEOUT_CCLS even when a callback also stored an error message.
        /// </summary>
        private bool _timeout = false;
        /// <summary>
        /// Failure text from whichever callback caught an exception; it becomes the message when no
        /// reply was parsed.
        /// </summary>
        private string _exceptionMessage;
        private ChatContactOptions _serviceInfo;

        /// <summary>
        /// Gives SUCCEED only when a reply was parsed and its first contact option is open.
        /// serviceInfo is filled whenever a reply was parsed, including outside working hours, and
        /// stays null otherwise.
        /// </summary>
        public ErrorInfo GetContactOptionInfo(out ChatContactOptions serviceInfo)
        {
            serviceInfo = null;
            ErrorInfo errorInfo = new ErrorInfo();
            errorInfo.ShowMessageInOfficialRelease = false;
            string webServiceUrl = GetWebServiceURL();

            // Null (no registry key) and an empty string (value not an absolute URL) both stop
            // here, before any request is made.
            if (String.IsNullOrEmpty(webServiceUrl))
            {
                errorInfo.ErrorCode = ErrorCode.UNKNOWN;
                errorInfo.Message = "[Error Detail] Can't get CCLS URL!";
                return errorInfo;
            }

            webServiceUrl += @"/GetWorkingHours";

            try
            {
                if (!SharedCommon.IsNetworkAvailable)
                {
                    errorInfo.ErrorCode = ErrorCode.UNKNOWN;
                    errorInfo.Message = "Network is not available";
                    return errorInfo;
                }

                // Handle ServerCertificateValidation
                ServicePointManager.ServerCertificateValidationCallback = ServicePointManager.ServerCertificateValidationCallback + new System.Net.Security.RemoteCertificateValidationCallback(ValidateServerCertificate);

                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(webServiceUrl);
                request.Proxy = WebRequest.DefaultWebProxy;
                request.ContentType = "application/json; charset=utf-8";
                request.Method = "POST";
                IAsyncResult asyncResult = request.BeginGetRequestStream(new AsyncCallback(GetRequestStreamCallback), request);
                // The final argument true makes the wait fire once. On timeout,
                // ResponseTimeoutCallback aborts the request, so the pending operation completes
                // with an exception and the callback's catch block still releases _allDone.
                ThreadPool.RegisterWaitForSingleObject(asyncResult.AsyncWaitHandle, ResponseTimeoutCallback, request, GetCCLSTimeout(), true);
                _allDone.WaitOne();

                if (_timeout)
                {
                    errorInfo.ErrorCode = ErrorCode.TIMEOUT_CCLS;
                    return errorInfo;
                }

                if (_serviceInfo != null)
                {
                    serviceInfo = _serviceInfo;

                    if (_serviceInfo.IsOpen())
                    {
                        errorInfo.ErrorCode = ErrorCode.SUCCEED;
                        return errorInfo;
                    }
                    else
                    {
                        errorInfo.ErrorCode = ErrorCode.OUTSIDE_WORKING_HOURS;
                        errorInfo.Message = "[Error Detail] Outside working hours. Working Hours: " + _serviceInfo.GetWorkingHours() + " Remaining Open Time: " + _serviceInfo.GetRemainingOpenTime();
                        return errorInfo;
                    }
                }
                else
                {
                    errorInfo.ErrorCode = ErrorCode.UNKNOWN;
                    errorInfo.Message = _exceptionMessage;
                    return errorInfo;
                }
            }
            catch (Exception ex)
            {
                errorInfo.ErrorCode = ErrorCode.UNKNOWN;
                errorInfo.Message = "[Exception in GetQueueInfo] " + ex.Message;
                return errorInfo;
            }
        }

        /// <summary>
        /// Returns the same JSON that is posted, built anew on each read.
        /// </summary>
        public string GetWorkingHoursParameters
        {
            get
            {
                return PrepareParameters();
            }
        }

        /// <summary>
        /// Timeout in milliseconds for each asynchronous step. TimeOut is read as whole seconds, so
        /// "30" gives 30000. A missing or non-digit value such as "30s" keeps 60000, and so does a
        /// value too large for Int32, whose exception is swallowed. An absent registry key gives 0.
        /// </summary>
        public static int GetCCLSTimeout()
        {
            int cclsTimeout = 60000;
            try
            {
                RegistryKey localRegistryKey = Registry.LocalMachine.OpenSubKey(@"Software\" + SharedCommon.Set64BitPath() + @"MellaDor\HPActiveSupport\HPSF\ContactOption");
                if (localRegistryKey == null)
                {
                    return 0;
                }

                string timeOut = localRegistryKey.GetValue("TimeOut", "") as string;

                if (!string.IsNullOrEmpty(timeOut))
                {
                    if (Regex.IsMatch(timeOut, @"^[0-9]+$"))
                        cclsTimeout = Convert.ToInt32(timeOut) * 1000;
                }
            }
            catch (Exception)
            {
            }

            return cclsTimeout;
        }
        /// <summary>
        /// Returns the WebService value only when it is a well-formed absolute URI; null means the
        /// key is missing, and an empty string means the value is missing or not absolute.
        /// </summary>
        private static string GetWebServiceURL()
        {
            RegistryKey localRegistryKey = Registry.LocalMachine.OpenSubKey(@"Software\" + SharedCommon.Set64BitPath() + @"MellaDor\HPActiveSupport\HPSF\ContactOption");
            if (localRegistryKey == null)
            {
                return null;
            }

            string strWebService = localRegistryKey.GetValue("WebService", "") as string;
            if (Uri.IsWellFormedUriString(strWebService, UriKind.Absolute))
            {
                return strWebService;
            }

            return "";
        }

        // Abort the request if the timer fires.
        private void ResponseTimeoutCallback(object state, bool timeout)
        {
            // The flag is false when the awaited handle was signaled in time, so steps that
            // completed leave the request alone.
            if (timeout)
            {
                _timeout = true;

                HttpWebRequest request = state as HttpWebRequest;
                if (request != null)
                    request.Abort();
            }
        }

        /// <summary>
        /// Runs once the request stream is ready. On success it does not signal _allDone itself; it
        /// hands over to GetResponseCallback.
        /// </summary>
        private void GetRequestStreamCallback(IAsyncResult asynchronousResult)
        {
            try
            {
                HttpWebRequest request = (HttpWebRequest)asynchronousResult.AsyncState;

                Stream requestStream = request.EndGetRequestStream(asynchronousResult);

                // Prepare POST body
                string postString = PrepareParameters();

                // Get post data in byte[]
                byte[] postData = System.Text.Encoding.UTF8.GetBytes(postString);

                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("[CCLSClient] [GetRequestStreamCallback] parameters: " + postString);
                }

                // Send post data
                requestStream.Write(postData, 0, postData.Length);
                // The body has to be complete and the stream closed before BeginGetResponse sends
                // the request.
                requestStream.Close();

                IAsyncResult asyncResult = request.BeginGetResponse(new AsyncCallback(GetResponseCallback), request);
                // A second timed wait covers the response, with the timeout read again, so the
                // request stream and the response each get a full timeout.
                ThreadPool.RegisterWaitForSingleObject(asyncResult.AsyncWaitHandle, ResponseTimeoutCallback, request, GetCCLSTimeout(), true);
            }
            catch (Exception ex)
            {
                _exceptionMessage = "[Exception in GetRequestStreamCallback] " + ex.Message;
                _allDone.Set();
            }
        }

        private void GetResponseCallback(IAsyncResult asynchronousResult)
        {
            try
            {
                HttpWebRequest request = (HttpWebRequest)asynchronousResult.AsyncState;
                using (HttpWebResponse response = (HttpWebResponse)request.EndGetResponse(asynchronousResult))
                {
                    Stream streamResponse = response.GetResponseStream();

                    // Reads the whole response body from the stream; a malformed body throws and
                    // is reported through _exceptionMessage, with the response closed.
                    _serviceInfo = JsonHelper.JsonDeserialize<ChatContactOptions>(streamResponse);
                    streamResponse.Close();

                    response.Close();
                }

                if (_serviceInfo != null)
                {
                    // This local time is the base that IsInsideWorkingHours adds the remaining
                    // open minutes to.
                    _serviceInfo.CCLSQueryTime = DateTime.Now;
                    _serviceInfo.FormatData();
                }

                _allDone.Set();
            }
            catch (Exception ex)
            {
                _exceptionMessage = "[Exception in GetResponseCallback] " + ex.Message;
                _allDone.Set();
            }
        }

        /// <summary>
        /// The constructor reads registry, warranty and time-zone data, so each call reflects the
        /// state at that moment.
        /// </summary>
        private string PrepareParameters()
        {
            GetWorkingHoursParameters parameters = new GetWorkingHoursParameters();

            return JsonHelper.JsonSerializer<GetWorkingHoursParameters>(parameters);
        }

        // The following method is invoked by the ServicePointManager to verify the server's certificate
        private bool ValidateServerCertificate(object sender, X509Certificate certificate, X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            return new ServerCertificateValidationScope().ValidateSSLCertificate(sender, certificate, chain, sslPolicyErrors);
        }
    }
}
