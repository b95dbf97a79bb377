// Stand-in for the servers BririDex (014) calls: the feedback server (http://<ServerName>/CustomerFeedback/,
// the spec CFNPSSpecs2.xml and the survey pages under the UI language) and the usage report
// endpoint (GET .../helpandsupport/NPSFeedback.html?<query>). It listens on the loopback address
// only and answers any host, so a run reaches it through the registry's ServerName
// (127.0.0.1:<port>) or through http_proxy=http://127.0.0.1:<port>/:
//   GET <path>                        the file site/<path> beside this program, or 404
//   GET .../NPSFeedback.html?<query>  kept as reports/<n>.txt (the query) in the store folder
// Start: mono FeedbackServer.exe <port> <store folder>
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace FeedbackServer
{
    public class FeedbackServer : IDisposable
    {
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
            var reader = new StreamReader(stream, Encoding.ASCII);
            string[] requestLine = (reader.ReadLine() ?? "").Split(' ');
            while (!string.IsNullOrEmpty(reader.ReadLine()))
            {
            }
            if (requestLine.Length < 2)
            {
                return;
            }
            // A proxied request names the whole URL, a direct one the path only.
            string target = requestLine[1];
            Uri url = target.StartsWith("http") ? new Uri(target) : new Uri(new Uri("http://localhost"), target);
            string path = Uri.UnescapeDataString(url.AbsolutePath);

            if (path.EndsWith("/NPSFeedback.html", StringComparison.OrdinalIgnoreCase) && url.Query.Length > 1)
            {
                string folder = Directory.CreateDirectory(Path.Combine(StoreFolder, "reports")).FullName;
                File.WriteAllText(Path.Combine(folder, $"{Interlocked.Increment(ref _counter):D6}.txt"), url.Query.Substring(1));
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
