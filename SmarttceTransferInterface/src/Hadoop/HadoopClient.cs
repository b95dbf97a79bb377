/*
 * Maps the storage client operations onto WebHDFS REST calls. Each call builds its URL with
 * OperationUrl, sends it through Send, and reads the JSON answer in one of two ways: by
 * deserializing it into the HdfsObjects types, or, for DELETE and RENAME, by looking for a true
 * boolean in the text. An upload takes two requests. CREATE is sent with redirects off so the data
 * node's address can be read from its Location header, the file bytes are then sent to that
 * address, and the file is finally renamed out of the ongoing folder. Endpoint, user and
 * single-node flag are fixed at construction and shared by every call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization.Json;
using IXVEVO.Smarttce.TransferInterface.DependencyManagement;
using IXVEVO.Smarttce.TransferInterface.DependencyManagement.Interfaces;
using IXVEVO.Smarttce.TransferInterface.Hadoop.HdfsObjects;

namespace IXVEVO.Smarttce.TransferInterface.Hadoop
{
    /// <summary>
    /// Stores the files in HDFS through its WebHDFS REST interface. A container is a folder at the
    /// root; a file is first written under its "ongoing" folder and renamed into place when whole.
    /// An upload cut short stays in the current uploads list, and the next client deletes it.
    /// </summary>
    public class HadoopClient : StorageClient
    {
        private static readonly ILog LOG = Logging.GetLogger(typeof(HadoopClient));

        private readonly string _endpoint;
        private readonly string _user;
        private readonly bool _singleNode;

        public HadoopClient(IHadoopProperties properties) : base(properties)
        {
            _endpoint = properties.HdfsEndpoint.TrimEnd('/');
            _user = properties.HdfsUser;
            _singleNode = properties.HdfsSingleNode;

            // Called last, after the fields are set, so that any operation of this client it
            // reaches already has its endpoint and user.
            this.DoCleanup();
        }

        private string OperationUrl(string path, string operation, string extra = "")
        {
            return $"{_endpoint}/webhdfs/v1/{path.TrimStart('/')}?op={operation}&user.name={Uri.EscapeDataString(_user ?? "")}{extra}";
        }

        private HttpWebResponse Send(string url, string method, bool allowRedirect = true)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = method;
            // Only CREATE turns redirects off, so that it can read the data node from the redirect
            // instead of following it.
            request.AllowAutoRedirect = allowRedirect;
            if (method == "PUT")
            {
                // These PUTs (RENAME and CREATE's first step) carry no body, so an explicit zero
                // length is sent.
                request.ContentLength = 0;
            }
            return GetResponseFromRequest(request);
        }

        private static T Parse<T>(string json)
        {
            using (var stream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(json)))
            {
                // DataContractJsonSerializer matches the JSON keys to the DataMember names, such
                // as "pathSuffix" and "type".
                return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(stream);
            }
        }

        private List<FileStatus> ListStatus(string path)
        {
            var content = ReadContentFromResponse(Send(OperationUrl(path, "LISTSTATUS"), "GET"));
            // A missing FileStatuses object or entry list gives an empty list rather than null, so
            // callers can filter at once.
            return Parse<HdfsJsonWrapper>(content).FileStatuses?.Entries ?? new List<FileStatus>();
        }

        private bool BooleanOperation(string url, string method)
        {
            try
            {
                // Spaces are removed so that both {"boolean": true} and {"boolean":true} match.
                // Any other answer, or any exception, gives false.
                return ReadContentFromResponse(Send(url, method)).Replace(" ", "").Contains("\"boolean\":true");
            }
            catch (Exception e)
            {
                LOG.Warn($"{method} {url} failed", e);
                return false;
            }
        }

        public override List<string> ListContainers()
        {
            // PathSuffix is the entry's name relative to the listed folder, so each directory at
            // the root is returned as a container name.
            return ListStatus("/").Where(s => s.Type == "DIRECTORY").Select(s => s.PathSuffix).ToList();
        }

        public override List<string> ListFiles(string container)
        {
            // Only FILE entries are kept, which leaves out the ongoing folder, a directory inside
            // the container.
            return ListStatus(container).Where(s => s.Type == "FILE").Select(s => s.PathSuffix).ToList();
        }

        public override bool DeleteFile(string container, string fileName, bool wasOngoing = false)
        {
            // With wasOngoing, container "logs" and file "a.zip" give
            // "logs/<ONGOING_FOLDER>/a.zip", the half-written copy.
            string path = wasOngoing ? $"{container}/{ONGOING_FOLDER}/{fileName}" : $"{container}/{fileName}";
            return BooleanOperation(OperationUrl(path, "DELETE"), "DELETE");
        }

        public override bool RenameFile(string sourcePath, string destPath)
        {
            // The destination is made absolute and escaped, and "%2F" is turned back into "/" so
            // that slashes stay path separators; "logs/a b.zip" gives "/logs/a%20b.zip".
            return BooleanOperation(OperationUrl(sourcePath, "RENAME", "&destination=/" + Uri.EscapeDataString(destPath.TrimStart('/')).Replace("%2F", "/")), "PUT");
        }

        public override bool FileExists(string container, string fileName)
        {
            try
            {
                var content = ReadContentFromResponse(Send(OperationUrl($"{container}/{fileName}", "GETFILESTATUS"), "GET"));
                // A directory at that path gives false, and so does any exception.
                return Parse<FileStatusWrapper>(content).FileStatus?.Type == "FILE";
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// WebHDFS answers CREATE with a redirect to the data node that takes the bytes. On a single
        /// node install that node's host name is the endpoint's.
        /// </summary>
        protected override bool InternalUploadFile(string container, string destinationFileName, FileInfo fileToUpload)
        {
            string ongoingPath = $"{container}/{ONGOING_FOLDER}/{destinationFileName}";
            // Recorded before the first request and removed only after the rename succeeds, so a
            // failure at any step leaves the entry in place.
            AddToCurrentUploads(container, destinationFileName);
            try
            {
                string dataNodeUrl;
                // overwrite=true replaces a copy already sitting in the ongoing folder under the
                // same name.
                using (var redirect = Send(OperationUrl(ongoingPath, "CREATE", "&overwrite=true"), "PUT", false))
                {
                    dataNodeUrl = redirect.Headers[HttpResponseHeader.Location];
                }
                if (string.IsNullOrEmpty(dataNodeUrl))
                {
                    LOG.WarnFormat("No data node was given for {0}", ongoingPath);
                    return false;
                }
                if (_singleNode)
                {
                    dataNodeUrl = new UriBuilder(dataNodeUrl) { Host = new Uri(_endpoint).Host }.Uri.ToString();
                }

                var request = (HttpWebRequest)WebRequest.Create(dataNodeUrl);
                request.Method = "PUT";
                request.ContentType = "application/octet-stream";
                using (var requestStream = request.GetRequestStream())
                using (var fileStream = fileToUpload.OpenRead())
                {
                    // The whole file is written before the response is asked for.
                    fileStream.CopyTo(requestStream);
                }
                using (var response = GetResponseFromRequest(request))
                {
                    // 201 Created is the usual answer to a finished write, and 200 OK is accepted
                    // too.
                    if (response.StatusCode != HttpStatusCode.Created && response.StatusCode != HttpStatusCode.OK)
                    {
                        LOG.WarnFormat("Data node answered {0} for {1}", response.StatusCode, ongoingPath);
                        return false;
                    }
                }

                // If the rename fails, the bytes stay in the ongoing folder and the upload stays
                // listed.
                if (!RenameFile(ongoingPath, $"{container}/{destinationFileName}"))
                {
                    return false;
                }
                RemoveFromCurrentUploads(container, destinationFileName);
                return true;
            }
            catch (Exception e)
            {
                LOG.Warn($"Unable to upload {fileToUpload.FullName} to HDFS", e);
                return false;
            }
        }

        public override bool HasConnectivity()
        {
            try
            {
                // The listing itself is discarded; only whether the call throws matters.
                ListStatus("/");
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
