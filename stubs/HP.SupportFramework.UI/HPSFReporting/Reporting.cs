// Stand-in for the support framework's usage reporting (Reporting, GetAssistData): the report of a
// contact session, sent as the query of GET .../helpandsupport/GetAssist.html to the vendor's report
// host (reached here through http_proxy, as the other reports).
using System;
using System.Net;

namespace IXVEVO.SupportFramework.HPSFReporting
{
    public class GetAssistData
    {
        public string Contact { get; set; }
        public string Problem { get; set; }
        public int NewRequest { get; set; }
        public int Analysis { get; set; }
        public string Duration { get; set; }
    }

    public class Reporting
    {
        private string _sendError = "";

        /// <summary>
        /// 0 when the report host took the report; otherwise 1, and getSendError tells why.
        /// </summary>
        public int sendReport(GetAssistData data)
        {
            string query = "?Contact=" + Uri.EscapeDataString(data.Contact) + "&Problem=" + Uri.EscapeDataString(data.Problem) +
                "&NewRequest=" + data.NewRequest + "&Analysis=" + data.Analysis + "&Duration=" + Uri.EscapeDataString(data.Duration);
            try
            {
                WebRequest request = WebRequest.Create("http://support.vendor.example/helpandsupport/GetAssist.html" + query);
                request.Timeout = 10000;
                request.GetResponse().Close();
                return 0;
            }
            catch (WebException e)
            {
                _sendError = e.Message;
                return 1;
            }
        }

        public string getSendError()
        {
            return _sendError;
        }
    }
}
