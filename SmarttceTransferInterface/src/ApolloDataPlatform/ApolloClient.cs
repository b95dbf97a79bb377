/*
 * Uploads small text files to the Apollo data platform over HTTPS, signing each POST with an HMAC
 * of its body. The constructor forces TLS 1.2 and sends one throwaway request whose certificate
 * callback compares a PBKDF2 digest of the server's public key against a configured list, ending
 * the process when none matches. It then clears entries left in the base class's current-uploads
 * list. InternalUploadFile builds headers through CreateRequest, signs the exact body bytes and
 * counts only HTTP 200 as success; the other storage operations return fixed values.
 */
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using IXVEVO.Smarttce.TransferInterface.DependencyManagement;
using System;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using IXVEVO.Smarttce.TransferInterface.CpsConfig;
using IXVEVO.Smarttce.TransferInterface.Utils;
using System.Linq;
using Snappier;
using IXVEVO.Smarttce.TransferInterface.DependencyManagement.Interfaces;

namespace IXVEVO.Smarttce.TransferInterface.ApolloDataPlatform
{
    public class ApolloClient : StorageClient
    {
        /// <summary>
        /// 2*1024*1024 = 2,097,152 bytes, overriding the base 512 MB limit through MaxSize.
        /// </summary>
        private const int INTERNAL_MAX_SIZE = 2*1024*1024; //2MB is the bare minimum so far

        private static readonly ILog LOG = Logging.GetLogger(typeof(ApolloClient));

        // sha512 with pbkdf2 hash
        private static byte[] HASH_SALT =
        {
            0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00
        };

        private string _endpoint;
        private string _secretKey;
        private string _app;
        private string _uid;
        private string _content;
        /// <summary>
        /// A pipe-separated list of accepted key digests; when it is null, no certificate can pass
        /// the pin check.
        /// </summary>
        private string _validHashes;
        private bool _structured;

        public override int MaxSize
        {
            get { return INTERNAL_MAX_SIZE; }
        }

        /// <summary>
        /// PBKDF2 (Rfc2898DeriveBytes) with 2048 iterations producing 64 bytes, which Base64 turns
        /// into an 88-character string; the entries in _validHashes must be produced the same way
        /// to match.
        /// </summary>
        private string Hash(string password, byte[] salt)
        {
            using (var deriver = new Rfc2898DeriveBytes(password, salt, 2048))
            {
                return Convert.ToBase64String(deriver.GetBytes(64));
            }
        }

        /// <summary>
        /// TLS validation callback: it passes only when SecurityUtils accepts the certificate and
        /// the key digest equals one listed entry; every other path logs fatally and ends the
        /// process with exit code 9999.
        /// </summary>
        private bool CheckpointCallback(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            LOG.Info("Validating Apollo server...");
            if (SecurityUtils.VerifyCertificate(certificate, true))
            {
                using (var sha = new SHA512Managed())
                {
                    // SHA-512 of the raw public key bytes, Base64 encoded, becomes the password
                    // fed to Hash with the fixed salt.
                    string calculatedChecksum = Hash(Convert.ToBase64String(sha.ComputeHash(certificate.GetPublicKey())), HASH_SALT);
                    if (_validHashes != null)
                    {
                        try
                        {
                            // Comparison is exact per segment, so whitespace around a '|' stops
                            // that entry from ever matching.
                            var words = _validHashes.Split('|');
                            foreach (var hash in words)
                            {
                                if (hash == calculatedChecksum)
                                {
                                    return true;
                                }
                            }
                        } catch ( Exception e)
                        {
                            LOG.Warn("Unable to get CPS hash from previous file", e);
                        }
                    }
                }
            }
            LOG.Fatal("-- SECURITY EMERGENCY -- Apollo server not recognized, man-in-the-middle attack probable. Quitting...");
            Environment.Exit(9999); //bailout!
            return false;
        }

        public ApolloClient(IApolloProperties apolloProps) : base(apolloProps)
        {
            this._endpoint = apolloProps.AdpEndpoint;
            this._app = apolloProps.AdpApplication;
            this._uid = apolloProps.AdpUid;
            this._structured = apolloProps.AdpStructured;
            this._content = apolloProps.AdpContent;
            this._secretKey = apolloProps.AdpSecretKey;
            this._validHashes = apolloProps.AdpValidHashes;

            // This sets the protocol for every ServicePointManager connection in the process, not
            // just Apollo's.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            //setup the callback as a dummy request
            var request = (HttpWebRequest)WebRequest.Create(this._endpoint);

            //attach the certificate validation callback
            request.ServerCertificateValidationCallback += CheckpointCallback;
            try
            {
                // The request exists only to trigger the TLS handshake so CheckpointCallback runs
                // once at startup; any response or error is discarded.
                request.GetResponse();
            } catch (Exception) { }

            // Runs after the fields are set; for each listed entry DoCleanup calls DeleteFile,
            // which returns false here, and then removes the entry from the list.
            this.DoCleanup();
        }

        public override bool HasConnectivity()
        {
            return true; //blindly return if there is connectivity, handle connectivity when uploading
        }

        protected override bool InternalUploadFile(string container, string destinationFileName, FileInfo fileToUpload)
        {
            // We don't use container on ADP, all files go to app specific for such container.

            try
            {
                // One DateTime feeds both the apollo-date header and the signing key, so both
                // carry the same second-resolution string.
                var utcTime = DateTime.UtcNow;
                string utcFormattedTime = AdpUtils.FormattedUtcTimeForAuthorization(utcTime);

                if (fileToUpload.Length <= MaxSize)
                {
                    HttpWebRequest req = CreateRequest(container, HttpMethod.POST, utcTime);
                    SecurityUtils.AddCheckpointForNextConnection();

                    //get the data
                    //ADP Specific requirements:  Each message must be a single line
                    byte[] buffer = AdpUtils.GetBytesFromEncodedString(String.Join("\n", File.ReadAllLines(fileToUpload.FullName)), Encoding.UTF8);

                    //setup for authorization: a header, so it is added before the request stream is written
                    DoAuthenticationForRequest(this._secretKey, req, buffer, utcFormattedTime);

                    //Send the request to the server.
                    var stream = req.GetRequestStream();

                    //now write the data
                    stream.Write(buffer, 0, buffer.Length);
                    // Closing the request stream completes the body before GetResponse waits for
                    // the reply.
                    stream.Close();

                    // Statuses outside the 2xx range make GetResponse throw a WebException,
                    // handled below; the status check that follows catches other 2xx codes such as
                    // 201 or 204.
                    var transferResponse = req.GetResponse();

                    var statusCode = ((HttpWebResponse)transferResponse).StatusCode;
                    transferResponse.Close();

                    if (statusCode != HttpStatusCode.OK)
                    {
                        LOG.WarnFormat("WARNING: Attempt to send [{0}] returned HttpStatusCode {1}. Better try to send the file again. ", fileToUpload.Name, statusCode);
                        return false;
                    }
                }
            } catch (Exception ex)
            {
                (ex as WebException)?.Response?.Close();
                // The WebException response is closed on the line above, before logging, so its
                // connection is released.
                LOG.ErrorFormat ("Error while uploading file {0} \n {1}", fileToUpload, ex.ToString());
                return false;
            }

            return true;
        }

        private void DoAuthenticationForRequest(string secretKey, HttpWebRequest request, byte[] buffer, string utcFormattedTime)
        {
            // The token covers the exact bytes in buffer, so the same array must be the one
            // written to the request stream afterwards.
            request.Headers.Add("apollo-authorization", AdpUtils.assembleAuthToken(secretKey, buffer, utcFormattedTime));
        }

        // Create the web request. Synchronized, as AdpUtils.FormattedUtcTimeForAuthorization showed race conditions
        // when called from different threads simultaneously.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        private HttpWebRequest CreateRequest(string resource, HttpMethod method, DateTime utcTime)
        {
            // Standard relative resolution: a base ending in "/api" combined with "x" yields
            // ".../x", while "/api/" yields ".../api/x"; "/data" is then appended.
            string uri = new Uri(new Uri(_endpoint), resource).ToString();

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri + "/data");
            
            //now add the parameters for ADP
            request.Method = method.ToString();
            request.Headers.Add("apollo-app", this._app);
            request.Headers.Add("apollo-uid", this._uid);
            // The flag is sent as the lowercase literal "true" or "false".
            request.Headers.Add("apollo-struc", this._structured ? "true" : "false");
            request.Headers.Add("apollo-content", this._content);
            // The same utcTime formatted here is formatted again for the signing key, so header
            // and token agree.
            request.Headers.Add("apollo-date", AdpUtils.FormattedUtcTimeForAuthorization(utcTime));

            return request;
        }

        public override bool DeleteFile(string container, string fileName, bool wasOngoing = false)
        {
            /* not implemented yet */
            return false;
        }

        public override bool RenameFile(string sourcePath, string destPath)
        {
            /* not implemented yet */
            return false;
        }

        /// <summary>
        /// Returns an empty list without contacting the server.
        /// </summary>
        public override List<string> ListFiles(string container)
        {
            /* not implemented yet */
            return new List<string>();
        }

        /// <summary>
        /// Because this returns false, UploadFile never renames the destination file.
        /// </summary>
        public override bool FileExists(string container, string fileName)
        {
            /* not implemented yet */
            return false;
        }

        public override List<string> ListContainers()
        {
            LOG.Debug("Entering list files");

            // The configured application is the only container, so UploadMultipleFiles proceeds
            // only when the caller passes AdpApplication as the container.
            return new List<string> { _app };
        }

        /// <summary>
        /// A private set of verb objects backed by strings; ToString supplies the value given to
        /// request.Method, and only POST is used here.
        /// </summary>
        private class HttpMethod
        {
            public static HttpMethod GET = new HttpMethod("GET");
            public static HttpMethod POST = new HttpMethod("POST");
            public static HttpMethod PUT = new HttpMethod("PUT");
            public static HttpMethod DELETE = new HttpMethod("DELETE");
            public static HttpMethod HEAD = new HttpMethod("HEAD");

            private string _asString;
            private HttpMethod(string asString)
            {
                _asString = asString;
            }

            public override string ToString()
            {
                return _asString;
            }
        }
    }
}
