// Stand-in for the servers BririDex and ContactTechnicalSupport call: the feedback server
// (http://<ServerName>/CustomerFeedback/, the spec CFNPSSpecs2.xml and the survey pages under the UI
// language), the report endpoints (GET .../helpandsupport/NPSFeedback.html, cts.html and
// GetAssist.html with a query), the CCLS service (POST .../GetWorkingHours) and the case proxy (POST
// .../SfdcCaseCreate). It listens on the loopback address only and answers any host, so a run
// reaches it through the registry's ServerName, WebService and TestMode-SFDCProxy values
// (http://127.0.0.1:<port>/...) or through http_proxy=http://127.0.0.1:<port>/:
//   GET <path>                   the file site/<path> beside this program, or 404
//   GET .../<report>.html?<q>    kept as reports/<n>.txt (the query) in the store folder
//   POST .../GetWorkingHours     kept as ccls/<n>.json; answers working-hours/<ServiceType>.json
//                                of the store folder (the contact options of that service type), or 404
//   POST .../SfdcCaseCreate      opens case <n>: kept as cases/<n>.json (the request); answers
//                                {"Id","CaseNumber","ReturnMessage":"success","Estimated_Wait_Time"}
//                                (for a call-back, the wait in minutes: MinutesPerCallBack for each
//                                call-back case held, this one included), or without a case number
//                                when the request names no incomingChannel
// Start: mono FeedbackServer.exe <port> <store folder>
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Collections.Generic;

namespace FeedbackServer
{
    public class FeedbackServer : IDisposable
    {
        // The minutes that each call-back case held adds to the wait of the next one.
        private const int MinutesPerCallBack = 5;
        private readonly TcpListener _listener;
        private int _counter;

        public string StoreFolder { get; }
        public string SiteFolder { get; } = Path.Combine(Path.GetDirectoryName(typeof(FeedbackServer).Assembly.Location), "site");
        public string Url { get; }

        public FeedbackServer(int port, string storeFolder)
        {
            StoreFolder = Directory.CreateDirectory(storeFolder).FullName;
            Url = $"http://127.0.0.1:{port}/";
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 8090;
            using (var server = new FeedbackServer(port, args.Length > 1 ? args[1] : "feedback-store"))
            {
                Console.WriteLine($"Listening on {server.Url}, serving {server.SiteFolder}, storing in {server.StoreFolder}");
                Thread.Sleep(Timeout.Infinite);
            }
        }

        private void Serve()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = _listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return;
                }
                using (client)
                using (var stream = client.GetStream())
                {
                    try
                    {
                        Handle(stream);
                    }
                    catch (IOException)
                    {
                    }
                }
            }
        }

        private void Handle(NetworkStream stream)
        {
            var reader = new StreamReader(stream, Encoding.UTF8);
            string[] requestLine = (reader.ReadLine() ?? "").Split(' ');
            int length = 0;
            for (string header = reader.ReadLine(); !string.IsNullOrEmpty(header); header = reader.ReadLine())
            {
                if (header.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
                {
                    length = int.Parse(header.Substring(15).Trim());
                }
                else if (header.StartsWith("Expect: 100-continue", StringComparison.OrdinalIgnoreCase))
                {
                    byte[] goOn = Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n");
                    stream.Write(goOn, 0, goOn.Length);
                }
            }
            if (requestLine.Length < 2)
            {
                return;
            }
            // A proxied request names the whole URL, a direct one the path only.
            string target = requestLine[1];
            Uri url = target.StartsWith("http") ? new Uri(target) : new Uri(new Uri("http://localhost"), target);
            string path = Uri.UnescapeDataString(url.AbsolutePath);

            if (requestLine[0] == "POST")
            {
                var body = new StringBuilder();
                for (int bytes = 0, c; bytes < length && (c = reader.Read()) >= 0; bytes += Encoding.UTF8.GetByteCount(((char)c).ToString()))
                {
                    body.Append((char)c);
                }
                Post(stream, path, body.ToString());
                return;
            }
            if (Array.Exists(Reports, name => path.EndsWith("/" + name, StringComparison.OrdinalIgnoreCase)) && url.Query.Length > 1)
            {
                Keep("reports", ".txt", url.Query.Substring(1));
                Answer(stream, "200 OK", "text/html", Encoding.UTF8.GetBytes("<html><body></body></html>"));
                return;
            }
            string file = Path.GetFullPath(Path.Combine(SiteFolder, path.TrimStart('/')));
            if (file.StartsWith(SiteFolder) && File.Exists(file))
            {
                Answer(stream, "200 OK", file.EndsWith(".xml") ? "text/xml" : "text/html", File.ReadAllBytes(file));
            }
            else
            {
                Answer(stream, "404 Not Found", "text/html", Encoding.UTF8.GetBytes("Not found"));
            }
        }

        private static readonly string[] Reports = { "NPSFeedback.html", "cts.html", "GetAssist.html" };

        private string Keep(string folder, string extension, string content)
        {
            string number = $"{Interlocked.Increment(ref _counter):D6}";
            File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(StoreFolder, folder)).FullName, number + extension), content);
            return number;
        }

        private void Post(Stream stream, string path, string body)
        {
            var json = new JavaScriptSerializer();
            var request = json.Deserialize<Dictionary<string, object>>(body) ?? new Dictionary<string, object>();
            object value;
            if (path.EndsWith("/GetWorkingHours", StringComparison.OrdinalIgnoreCase))
            {
                Keep("ccls", ".json", body);
                string serviceType = request.TryGetValue("ServiceType", out value) ? Convert.ToString(value) : "";
                string answer = Path.Combine(StoreFolder, "working-hours", serviceType + ".json");
                if (serviceType.Length > 0 && serviceType.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 && File.Exists(answer))
                {
                    Answer(stream, "200 OK", "application/json", File.ReadAllBytes(answer));
                    return;
                }
            }
            else if (path.EndsWith("/SfdcCaseCreate", StringComparison.OrdinalIgnoreCase))
            {
                var caseInfo = new Dictionary<string, object>();
                if (request.TryGetValue("incomingChannel", out value) && !string.IsNullOrEmpty(value as string))
                {
                    string number = Keep("cases", ".json", body);
                    caseInfo["Id"] = "500" + number;
                    caseInfo["CaseNumber"] = number;
                    caseInfo["ReturnMessage"] = "success";
                    if (IsCallBack(request))
                    {
                        int callBacks = Directory.GetFiles(Path.Combine(StoreFolder, "cases"))
                            .Count(file => IsCallBack(json.Deserialize<Dictionary<string, object>>(File.ReadAllText(file))));
                        caseInfo["Estimated_Wait_Time"] = (callBacks * MinutesPerCallBack).ToString();
                    }
                }
                else
                {
                    caseInfo["ReturnMessage"] = "incomingChannel is required";
                }
                Answer(stream, "200 OK", "application/json", Encoding.UTF8.GetBytes(json.Serialize(caseInfo)));
                return;
            }
            Answer(stream, "404 Not Found", "text/html", Encoding.UTF8.GetBytes("Not found"));
        }

        private static bool IsCallBack(Dictionary<string, object> request)
        {
            object value;
            return request.TryGetValue("CallBack", out value) && (value as string) == "1";
        }

        private static void Answer(Stream stream, string status, string contentType, byte[] body)
        {
            byte[] head = Encoding.ASCII.GetBytes($"HTTP/1.1 {status}\r\nContent-Type: {contentType}; charset=utf-8\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n");
            stream.Write(head, 0, head.Length);
            stream.Write(body, 0, body.Length);
        }

        public void Dispose()
        {
            _listener.Stop();
        }
    }
}
