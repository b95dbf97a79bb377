// Stand-in for the servers that StorageClient's clients send to: the Apollo ingest service, Amazon
// Kinesis (PutRecord) and a WebHDFS name/data node. The clients reach it at 127.0.0.1, directly or
// as their HTTP proxy (http_proxy), and it keeps what it receives under its store folder, where a
// test or a run reads it:
//   apollo/<container>/<n>.txt     the body of each POST to /<container>/data
//   kinesis/<stream>/<n>.bin       the data of each PutRecord
//   hdfs/<path>                    the files written through WebHDFS
// Start: mono IngestServer.exe <port> <store folder>
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IngestServer
{
    public class IngestServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly Thread _thread;
        private int _counter;

        public string StoreFolder { get; }
        public string Url { get; }

        /// <summary>The status Apollo's POSTs are answered with.</summary>
        public HttpStatusCode ApolloStatus { get; set; } = HttpStatusCode.OK;

        public IngestServer(int port, string storeFolder)
        {
            StoreFolder = Directory.CreateDirectory(storeFolder).FullName;
            Url = $"http://127.0.0.1:{port}/";
            // Any host name: a run reaches the stand-in as its HTTP proxy (http_proxy), with the
            // host name of the real service in each request.
            _listener.Prefixes.Add($"http://*:{port}/");
            _listener.Start();
            _thread = new Thread(Serve) { IsBackground = true };
            _thread.Start();
        }

        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 8089;
            string store = args.Length > 1 ? args[1] : "ingest-store";
            using (var server = new IngestServer(port, store))
            {
                Console.WriteLine($"Listening on {server.Url}, storing in {server.StoreFolder}");
                Thread.Sleep(Timeout.Infinite);
            }
        }

        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                try
                {
                    Handle(context.Request, context.Response);
                }
                catch (Exception e)
                {
                    Answer(context.Response, HttpStatusCode.InternalServerError, e.Message);
                }
            }
        }

        private static byte[] ReadBody(HttpListenerRequest request)
        {
            using (var memory = new MemoryStream())
            {
                request.InputStream.CopyTo(memory);
                return memory.ToArray();
            }
        }

        private static void Answer(HttpListenerResponse response, HttpStatusCode status, string body = "", string contentType = "application/json")
        {
            response.StatusCode = (int)status;
            response.ContentType = contentType;
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.Close();
        }

        private string Store(string folder, string extension, byte[] data)
        {
            string directory = Directory.CreateDirectory(Path.Combine(StoreFolder, folder)).FullName;
            string file = Path.Combine(directory, $"{Interlocked.Increment(ref _counter):D6}{extension}");
            File.WriteAllBytes(file, data);
            return file;
        }

        private void Handle(HttpListenerRequest request, HttpListenerResponse response)
        {
            string path = Uri.UnescapeDataString(request.Url.AbsolutePath);
            string target = request.Headers["X-Amz-Target"];
            if (target != null)
            {
                HandleKinesis(target, request, response);
            }
            else if (path.StartsWith("/webhdfs/v1/"))
            {
                HandleHdfs(path.Substring("/webhdfs/v1/".Length).Trim('/'), request, response);
            }
            else if (request.HttpMethod == "POST" && path.EndsWith("/data"))
            {
                string container = path.Substring(0, path.Length - "/data".Length).Trim('/');
                byte[] body = ReadBody(request);
                if (ApolloStatus == HttpStatusCode.OK)
                {
                    Store(Path.Combine("apollo", container), ".txt", body);
                }
                Answer(response, ApolloStatus);
            }
            else
            {
                Answer(response, HttpStatusCode.OK);
            }
        }

        private void HandleKinesis(string target, HttpListenerRequest request, HttpListenerResponse response)
        {
            var body = JObject.Parse(Encoding.UTF8.GetString(ReadBody(request)));
            // Only PutRecord is served. Every other Kinesis operation, such as PutRecords, gets
            // UnknownOperationException here, while Kinesis would carry it out.
            if (!target.EndsWith(".PutRecord"))
            {
                Answer(response, HttpStatusCode.BadRequest, "{\"__type\":\"UnknownOperationException\"}", "application/x-amz-json-1.1");
                return;
            }
            string stream = (string)body["StreamName"];
            byte[] data = Convert.FromBase64String((string)body["Data"] ?? "");
            // Any stream name is accepted and PartitionKey is not checked, whereas Kinesis rejects
            // an unknown stream or a missing partition key.
            string file = Store(Path.Combine("kinesis", stream), ".bin", data);
            // The sequence number is the six-digit file counter shared with the Apollo store, and
            // the shard id is fixed; Kinesis returns its own values for both.
            var answer = new JObject { ["SequenceNumber"] = Path.GetFileNameWithoutExtension(file), ["ShardId"] = "shardId-000000000000" };
            Answer(response, HttpStatusCode.OK, answer.ToString(Formatting.None), "application/x-amz-json-1.1");
        }

        /// <summary>
        /// Each entry carries only three fields, while WebHDFS also returns modification time,
        /// owner, permission, replication and block size.
        /// </summary>
        private static JObject Status(FileSystemInfo info)
        {
            bool directory = info is DirectoryInfo;
            return new JObject
            {
                ["pathSuffix"] = info.Name,
                ["type"] = directory ? "DIRECTORY" : "FILE",
                ["length"] = directory ? 0 : ((FileInfo)info).Length
            };
        }

        private void HandleHdfs(string hdfsPath, HttpListenerRequest request, HttpListenerResponse response)
        {
            string local = Path.Combine(StoreFolder, "hdfs", hdfsPath.Replace('/', Path.DirectorySeparatorChar));
            string operation = (request.QueryString["op"] ?? "").ToUpperInvariant();
            switch (operation)
            {
                case "LISTSTATUS":
                    Directory.CreateDirectory(Path.Combine(StoreFolder, "hdfs"));
                    if (!Directory.Exists(local))
                    {
                        Answer(response, HttpStatusCode.NotFound, "{\"RemoteException\":{\"exception\":\"FileNotFoundException\"}}");
                        return;
                    }
                    var entries = new DirectoryInfo(local).GetFileSystemInfos().OrderBy(i => i.Name).Select(Status);
                    Answer(response, HttpStatusCode.OK, new JObject { ["FileStatuses"] = new JObject { ["FileStatus"] = new JArray(entries) } }.ToString(Formatting.None));
                    return;
                case "GETFILESTATUS":
                    FileSystemInfo info = File.Exists(local) ? (FileSystemInfo)new FileInfo(local) : Directory.Exists(local) ? new DirectoryInfo(local) : null;
                    if (info == null)
                    {
                        Answer(response, HttpStatusCode.NotFound, "{\"RemoteException\":{\"exception\":\"FileNotFoundException\"}}");
                        return;
                    }
                    Answer(response, HttpStatusCode.OK, new JObject { ["FileStatus"] = Status(info) }.ToString(Formatting.None));
                    return;
                case "CREATE":
                    if (request.QueryString["datanode"] == null)
                    {
                        // The 307 points back at this same server, flagged by datanode=true,
                        // rather than at a separate data node.
                        response.RedirectLocation = request.Url.AbsoluteUri + "&datanode=true";
                        Answer(response, HttpStatusCode.TemporaryRedirect);
                        return;
                    }
                    Directory.CreateDirectory(Path.GetDirectoryName(local));
                    // An existing file is always replaced here, whereas WebHDFS refuses to replace
                    // it unless overwrite=true is given.
                    File.WriteAllBytes(local, ReadBody(request));
                    Answer(response, HttpStatusCode.Created);
                    return;
                case "RENAME":
                    string destination = Path.Combine(StoreFolder, "hdfs", request.QueryString["destination"].Trim('/').Replace('/', Path.DirectorySeparatorChar));
                    // Only files are renamed, so a directory source gives false here, where
                    // WebHDFS would rename it.
                    bool renamed = File.Exists(local) && !File.Exists(destination);
                    if (renamed)
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(destination));
                        File.Move(local, destination);
                    }
                    Answer(response, HttpStatusCode.OK, $"{{\"boolean\":{(renamed ? "true" : "false")}}}");
                    return;
                case "DELETE":
                    // Only files are deleted; WebHDFS also deletes directories, and non-empty ones
                    // with recursive=true.
                    bool deleted = File.Exists(local);
                    if (deleted)
                    {
                        File.Delete(local);
                    }
                    Answer(response, HttpStatusCode.OK, $"{{\"boolean\":{(deleted ? "true" : "false")}}}");
                    return;
            }
            Answer(response, HttpStatusCode.BadRequest, "{\"RemoteException\":{\"exception\":\"UnsupportedOperationException\"}}");
        }

        public void Dispose()
        {
            _listener.Stop();
            _listener.Close();
        }
    }
}
