/*
 * Keeps a per-application, per-version XML configuration on disk, refreshes it from a
 * configuration service over HTTPS and answers typed lookups of its CfgLabel entries. Load chooses
 * between the cached file and a download. That choice depends on the forced-cache setting, a
 * per-process record of completed downloads and the file's own DaysBeforeCPSExpiration age. A
 * failed download falls back to any outdated copy. During the download the server's public key is
 * hashed and compared with values from the cached file or, failing that, a bundled list. A server
 * matching the bundled list's check ends the process when it does not match.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using IXVEVO.Smarttce.TransferInterface.DependencyManagement.Interfaces;
using IXVEVO.Smarttce.TransferInterface.Utils;

namespace IXVEVO.Smarttce.TransferInterface.CpsConfig
{
    /// <summary>
    /// Holds the configuration for all clients
    /// </summary>
    public class CpsConfigFile
    {
        private static readonly ILog LOG = DependencyManagement.Logging.GetLogger(typeof(CpsConfigFile));

        /// <summary>
        /// Shared by every instance; guards the download record and the write of a downloaded file
        /// so instances for the same path do not interleave them.
        /// </summary>
        private static object _LOCK = new object();
        /// <summary>
        /// Keyed by the configuration file's full path. A true entry means this process already
        /// downloaded that file, so MustReload skips further downloads of it until the process
        /// ends.
        /// </summary>
        private static Dictionary<string, bool> _HAS_ALREADY_DOWNLOADED_FILE = new Dictionary<string, bool>();

        /// <summary>
        /// Base folder, application name and version fill the slots, e.g. C:\cfg, App and 1.0 give
        /// C:\cfg\App\1.0\config.xml.
        /// </summary>
        private const string CONFIGURATION_PATH_FORMAT = "{0}\\{1}\\{2}\\config.xml";

        private const string AUTHORIZATION_URL_FORMAT_ITG = "https://itg-cs.configservice.example/config-service/get_config?app_name={0}&app_version={1}";
        private const string AUTHORIZATION_URL_FORMAT = "https://cs.configservice.example/config-service/get_config?app_name={0}&app_version={1}";

        /// <summary>
        /// Fallback accepted key hashes in the Base64 form Hash produces. They are consulted only
        /// when no cached file exists or reading its CPSHash label throws.
        /// </summary>
        private static string[] BUNDLED_HASHES =
        {
            "IPGj1HF59l8mfyrKcBTT/IE0JGXJUC4NhtEU1eJtX/LmUWZqWEKKu0dC1rEAEVB5ib4jd/n87YvFrd4/Jpa6iQ==",
            "i6nIiuLxjXwSPc0xvKr/eza/VpeAAA+P3Iv+6B1wNnuaueDpk66T5HBMOngg8p7KvjY2+Yd+r+fsL1PRjBgDRw==",
            "/2URUTdyPaa5qCTWM5P2UZsF0jDT5lpU+xwImgEuxF5LMD9psBq8Hoh4DeGM30GkLWLjIF0/SSjaJ677CoI51A=="
        };

        private static byte[] HASH_SALT = new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
        private readonly FileInfo _configurationFile;

        /// <summary>
        /// Holds an open file descriptor for a local backup of the configuration file, plus a hash of its publisher.
        /// </summary>
        private CpsXmlFileDescriptor _xmlDescriptor;

        private bool _targetItg;
        private bool _forceCached;

        public string AppName { get; protected set; }
        public string AppVersion { get; protected set; }
        public FileInfo BackingFile { get { return _configurationFile; } }

        /// <summary>
        /// Assigning ServicePointManager.SecurityProtocol applies to the whole process and replaces
        /// any other enabled protocols. With load false, Load must run before any Read method or
        /// CloseFile, since they use the descriptor Load creates.
        /// </summary>
        public CpsConfigFile(ICpsProperties properties, bool load = true) {
            // Enables TLS1.2 which CPS requires
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            AppName = properties.CpsApplicationName;
            AppVersion = properties.CpsApplicationVersion;
            _targetItg = properties.CpsItgEnvironment;
            _forceCached = properties.CpsForceCached;

            LOG.DebugFormat("Creating file for {0} {1}{2}", AppName, AppVersion, _targetItg ? " (ITG)" : "");
            _configurationFile = new FileInfo(String.Format(CONFIGURATION_PATH_FORMAT, properties.CpsBaseFolder, AppName, AppVersion));
            LOG.DebugFormat("Configuration file path is {0}", _configurationFile.FullName);

            if (load) {
                Load();
            }
        }

        /// <summary>
        /// Tries to download a new configuration. The cached one, if one exists, is used as the base copy to download into, as some
        /// clients might have extra configuration parameters not listed in the CPS home version of the XML.
        /// </summary>
        public void Load() {
            // Recreated on every Load; MustReload, CheckpointCallback and the Read methods all
            // work through this descriptor.
            _xmlDescriptor = new CpsXmlFileDescriptor(_configurationFile);

            // With a forced cache no download is attempted even for an expired file, and a missing
            // file is an error.
            if (_forceCached) {
                if (_xmlDescriptor.FileExists) {
                    LOG.InfoFormat("Forcefully using cached configuration file for {0} {1}", AppName, AppVersion);
                    return;
                } else {
                    throw new Exception("A cached version was forced and one wasn't found on the disk!");
                }
            }

            if (MustReload()) {
                LOG.InfoFormat("Reloading configuration file for {0} {1}", AppName, AppVersion);

                bool downloaded = DownloadConfigFile();
                // Load either returns with a file on disk or throws. After a failed download, only
                // an existing cached file, however old, avoids the exception below.
                if (!downloaded) {
                    // A download failed; if we've got an outdated version, let's use it.
                    if (_xmlDescriptor.FileExists) {
                        LOG.WarnFormat("Using OUTDATED cached configuration file for {0} {1}", AppName, AppVersion);
                        return;
                    } else {
                        throw new Exception("Couldn't download configuration file and one doesn't exist in the disk!");
                    }
                }
            } else {
                LOG.InfoFormat("Using cached configuration file for {0} {1}", AppName, AppVersion);
            }
        }

        /// <summary>
        /// Checks in order. A missing file always needs a download, and a file this process already
        /// downloaded never does. Otherwise the age limit stored in the file itself decides.
        /// </summary>
        private bool MustReload() {
            if (!_xmlDescriptor.FileExists) {
                return true;
            }

            lock (_LOCK) {
                bool alreadyReloaded;
                if (_HAS_ALREADY_DOWNLOADED_FILE.TryGetValue(_configurationFile.FullName, out alreadyReloaded) && alreadyReloaded) {
                    LOG.DebugFormat("Already downloaded file {0} during this execution, won't download again", _configurationFile.FullName);
                    return false;
                }
            }

            int? daysBeforeExpiration = ReadIntProperty("DaysBeforeCPSExpiration");
            if (daysBeforeExpiration == null) {
                return true;
            }

            // For example, with 7 days and a file last written 10 days ago, now is past write time
            // plus 7 days, so it reloads. A file written 3 days ago keeps the cache.
            return DateTime.UtcNow > _xmlDescriptor.XmlFile.LastWriteTimeUtc.AddDays(daysBeforeExpiration.Value);
        }

        /// <summary>
        /// PBKDF2 through Rfc2898DeriveBytes with 2048 iterations. The 64 derived bytes encode to
        /// an 88-character Base64 string, the form of every accepted hash.
        /// </summary>
        private string Hash(string password, byte[] salt) {
            using (Rfc2898DeriveBytes derive = new Rfc2898DeriveBytes(password, salt, 2048)) {
                return Convert.ToBase64String(derive.GetBytes(64));
            }
        }

        /// <summary>
        /// Runs during the TLS handshake of the download request; returning true accepts the
        /// server.
        /// </summary>
        private bool CheckpointCallback(object sender, X509Certificate certificate, X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors) {
            LOG.Debug("Validating CPS server...");
            if (SecurityUtils.VerifyCertificate(certificate, true)) {
                String publicKey;
                String hashedKey;
                using (SHA512 sha512 = new SHA512Managed()) {
                    // The public key is first reduced to a Base64 SHA-512 digest, and that string
                    // is the password given to Hash.
                    publicKey = Convert.ToBase64String(sha512.ComputeHash(certificate.GetPublicKey()));
                    hashedKey = Hash(publicKey, HASH_SALT);
                }
                // A cached file's '|'-separated CPSHash list replaces the bundled list entirely.
                // No match returns false, which fails only this download without ending the
                // process. A missing label becomes an empty string, which matches nothing.
                if (_xmlDescriptor.FileExists) {
                    try {
                        // Validate with the current key
                        String[] acceptedHashes = (ReadStringProperty("CPSHash") ?? "").Split('|');
                        foreach (String key in acceptedHashes) {
                            if (key == hashedKey) {
                                return true;
                            }
                        }
                        return false;
                    } catch (Exception e) {
                        LOG.Warn("Unable to get CPS hash from previous file", e);
                    }
                }

                foreach (String key in BUNDLED_HASHES) {
                    // Validate with the fallback keys
                    if (key == hashedKey) {
                        return true;
                    }
                }
            }

            // Reached when the certificate check fails or no bundled hash matches;
            // Environment.Exit ends the whole process with exit code 9999.
            LOG.Fatal("-- SECURITY EMERGENCY -- CPS Server not recognized, man-in-the-middle attack probable. Quitting...");
            // SECURITY EMERGENCY - cancel everything - man-in-the-middle attack!
            Environment.Exit(9999);

            return false;
        }

        private bool DownloadConfigFile() {
            string downloadUrl = String.Format(_targetItg ? AUTHORIZATION_URL_FORMAT_ITG : AUTHORIZATION_URL_FORMAT, AppName, AppVersion);
            LOG.DebugFormat("Downloading CPS file from {0}", downloadUrl);

            try {
                HttpWebRequest request = CreateRequest(downloadUrl);
                // The callback is attached to this request only, so other HTTP traffic in the
                // process is not checked by it.
                request.ServerCertificateValidationCallback += CheckpointCallback;

                HttpWebResponse response = GetResponseFromRequest(request);

                if (response.StatusCode == HttpStatusCode.OK) {
                    // save to the right path -- create path if it doesn't exist
                    string xmlContent;
                    // Reading the body, creating the folder, writing the file and marking the path
                    // as downloaded all happen under the shared lock. This way the record is set
                    // only after the new file is written.
                    lock (_LOCK) {
                        xmlContent = ReadContentFromResponse(response);
                        _configurationFile.Directory.Create();
                        _xmlDescriptor.WriteAndRefreshXml(xmlContent);
                        _HAS_ALREADY_DOWNLOADED_FILE[_configurationFile.FullName] = true;
                    }

                    return true;
                } else {
                    LOG.WarnFormat("Non-OK return from CPS server: {0} - {1}", response.StatusCode, response.StatusDescription);
                    response.Close();
                }
            } catch (Exception e) {
                LOG.Warn("Unable to download CPS file", e);
            }

            return false;
        }

        public void CloseFile() {
            if (_xmlDescriptor.FileExists) {
                _xmlDescriptor.Reader.Close();
            }
        }

        /// <summary>
        /// Case-insensitive: "True" or "TRUE" give true, any other text gives false, and a missing
        /// label gives null.
        /// </summary>
        public bool? ReadBoolProperty(string name) {
            string stringValue = ReadStringProperty(name);
            if (stringValue != null) {
                return stringValue.ToLower().Equals("true");
            } else {
                return null;
            }
        }

        /// <summary>
        /// A missing label and any text int.Parse rejects, such as "12a" or a value above
        /// Int32.MaxValue, both give null.
        /// </summary>
        public int? ReadIntProperty(string name) {
            string stringValue = ReadStringProperty(name);
            try {
                return stringValue != null ? (int?)int.Parse(stringValue) : null;
            } catch (Exception) {
                return null;
            }
        }

        /// <summary>
        /// double.Parse uses the current culture, so "2.5" does not read as 2.5 where the comma is
        /// the decimal separator. Unparseable text gives null.
        /// </summary>
        public double? ReadDoubleProperty(string name) {
            string stringValue = ReadStringProperty(name);
            try {
                return stringValue != null ? (double?)double.Parse(stringValue) : null;
            } catch (Exception) {
                return null;
            }
        }

        public string ReadStringProperty(string name) {
            // Selects the first CfgLabel with that name attribute anywhere in the document; the
            // cfg prefix is resolved through the descriptor's NamespaceManager.
            string xPathProperty = string.Format("//cfg:CfgLabel[@name='{0}']", name);
            XmlNode node = _xmlDescriptor.Document.SelectSingleNode(xPathProperty, _xmlDescriptor.NamespaceManager);
            if (node != null) {
                return node.InnerText;
            } else {
                return null;
            }
        }

        #region CPS Connection

        /// <summary>
        /// Closes the response on both paths; a null stream yields an empty string.
        /// </summary>
        protected string ReadContentFromResponse(HttpWebResponse response) {
            var stream = response.GetResponseStream();

            if (stream == null) {
                response.Close();
                return "";
            }

            var reader = new StreamReader(stream);
            var content = reader.ReadToEnd();
            response.Close();
            return content;
        }

        /// <summary>
        /// KeepAlive false closes the connection after the response instead of keeping it for
        /// reuse.
        /// </summary>
        private HttpWebRequest CreateRequest(string url) {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "GET";
            request.KeepAlive = false;

            return request;
        }

        private HttpWebResponse GetResponseFromRequest(HttpWebRequest request) {
            try {
                return (HttpWebResponse)request.GetResponse();
            } catch (WebException e) {
                // This wraps the WebException so the status and the server's text appear in the
                // message; reading the text closes the error response.
                throw new Exception(string.Format("Error while executing a request. Server returned '{0}' with message: {1}",
                    e.Status, e.Response == null ? "" : ReadContentFromResponse((HttpWebResponse)e.Response)), e);
            }
        }

        #endregion
    }
}
