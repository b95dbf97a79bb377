/*
 * Runs each storage client against a local ingest server on a free port, with files under a
 * per-test temporary folder. The tests cover Apollo uploads, the backlog and flush after a
 * failure, a Kinesis put, and HDFS containers, listing and errors. The constructor starts the
 * server, writes a CPS file naming APOLLO as the cloud destination, and writes a two-line payload
 * whose name holds a space. Received reads what the server stored. Dispose stops the server before
 * deleting the folder it writes under.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using ActiveHealth.Tests.Support;
using IXVEVO.Smarttce.TransferInterface;
using IXVEVO.Smarttce.TransferInterface.Amazon;
using IXVEVO.Smarttce.TransferInterface.ApolloDataPlatform;
using IXVEVO.Smarttce.TransferInterface.Hadoop;
using Xunit;

namespace ActiveHealth.Tests.TransferInterface
{
    public class StorageClientTests : IDisposable
    {
        /// <summary>
        /// One object serves all three property interfaces, so each ConnectionBuilder setter can be
        /// given the same instance.
        /// </summary>
        private class Properties : IApolloProperties, IAmazonProperties, IHadoopProperties
        {
            public string CloudClientBaseFolder { get; set; }
            public string CpsApplicationName => "StorageTests";
            public string CpsApplicationVersion => "1.0";
            public string CpsBaseFolder { get; set; }
            public bool CpsForceCached => true;
            public bool CpsItgEnvironment => false;
            public string AdpEndpoint { get; set; }
            public string AdpUid => "1.0";
            public string AdpApplication => "HPActiveHealth";
            public string AdpContent => "json";
            public bool AdpStructured => true;
            public string AdpSecretKey => "secret";
            public string AdpValidHashes => null;
            public string AwsRegionEndpoint => "us-west-2";
            public string AwsCognitoIdentityPool => "us-west-2:pool";
            public string HdfsUser => "activehealth";
            public string HdfsEndpoint { get; set; }
            public bool HdfsSingleNode => true;
        }

        private readonly TestFolder _folder = new TestFolder();
        private readonly IngestServer.IngestServer _server;
        private readonly Properties _properties;
        private readonly string _payload;

        public StorageClientTests()
        {
            // The server stores what it receives under the test folder, so disposing the folder
            // removes it.
            _server = new IngestServer.IngestServer(TestFolder.FreePort(), Path.Combine(_folder.Path, "server"));
            _properties = new Properties
            {
                CloudClientBaseFolder = Path.Combine(_folder.Path, "Transfer Interface"),
                CpsBaseFolder = Path.Combine(_folder.Path, "CPS"),
                AdpEndpoint = _server.Url,
                HdfsEndpoint = _server.Url
            };
            CpsFiles.Write(_properties.CpsBaseFolder, _properties.CpsApplicationName, _properties.CpsApplicationVersion, ("CloudDestination", "APOLLO"));
            _payload = _folder.File("out/batch 1.json", "{\"a\":1}\n{\"b\":2}");
        }

        private string[] Received(string folder)
        {
            string path = Path.Combine(_server.StoreFolder, folder);
            // A missing folder gives an empty array, so Assert.Empty works before anything has
            // arrived.
            return Directory.Exists(path) ? Directory.GetFiles(path, "*", SearchOption.AllDirectories) : new string[0];
        }

        [Fact]
        public void ApolloUploadArrivesAndIsFiledAsUploaded()
        {
            using (StorageClient client = new ConnectionBuilder().SetApolloProperties(_properties).Build(ConnectionPolicy.APOLLO2))
            {
                // The APOLLO2 policy still reports its connection type as APOLLO.
                Assert.Equal(ConnectionType.APOLLO, ConnectionBuilder.GetConnectionType(client));

                Assert.True(client.UploadFile("HPActiveHealth", new FileInfo(_payload), out FileInfo uploaded));

                string received = Assert.Single(Received("apollo/HPActiveHealth"));
                Assert.Equal("{\"a\":1}\n{\"b\":2}", File.ReadAllText(received));
                // After success, the file is reported under Uploaded in the client base folder,
                // keeping its name with the space.
                Assert.Equal(Path.Combine(_properties.CloudClientBaseFolder, "Uploaded", "batch 1.json"), uploaded.FullName);
                Assert.Empty(client.FolderManager.BacklogFiles);
            }
        }

        [Fact]
        public void ApolloFailureGoesToRetryLaterAndIsFlushedLater()
        {
            using (StorageClient client = new ConnectionBuilder().SetApolloProperties(_properties).Build(ConnectionPolicy.Apollo))
            {
                // The server answers 503 from here on, so the upload fails and the file is queued
                // in the backlog.
                _server.ApolloStatus = HttpStatusCode.ServiceUnavailable;
                Assert.False(client.UploadFile("HPActiveHealth", new FileInfo(_payload), 2));
                Assert.Single(client.FolderManager.BacklogFiles);
                Assert.Empty(Received("apollo"));

                _server.ApolloStatus = HttpStatusCode.OK;
                // Once the server answers OK again, flushing sends the backlog file and empties
                // the backlog.
                Assert.True(client.FlushFailedFiles("HPActiveHealth"));

                Assert.Single(Received("apollo/HPActiveHealth"));
                Assert.Empty(client.FolderManager.BacklogFiles);
                // The original payload is still at its path after the flush.
                Assert.True(File.Exists(_payload));
            }
        }

        [Fact]
        public void ApolloUploadKeepsTextBeyondAscii()
        {
            string payload = _folder.File("out/batch 2.json", "{\"user\":\"Zo\u00eb\"}");
            using (StorageClient client = new ConnectionBuilder().SetApolloProperties(_properties).Build(ConnectionPolicy.APOLLO2))
            {
                Assert.True(client.UploadFile("HPActiveHealth", new FileInfo(payload)));
            }
            Assert.Equal("{\"user\":\"Zo\u00eb\"}", File.ReadAllText(Assert.Single(Received("apollo/HPActiveHealth"))));
        }

        [Fact]
        public void KinesisPutRecordCarriesTheFile()
        {
            // The AWS SDK reads this variable as the Kinesis endpoint, which sends the put to the
            // local server; the variable stays set for the rest of the process.
            Environment.SetEnvironmentVariable("AWS_ENDPOINT_URL_KINESIS", _server.Url);
            using (StorageClient client = new ConnectionBuilder().SetAmazonProperties(_properties).Build(ConnectionPolicy.KINESIS))
            {
                Assert.Equal(ConnectionType.AMAZON_KINESIS, ConnectionBuilder.GetConnectionType(client));
                Assert.True(client.UploadFile("activehealth-stream", new FileInfo(_payload)));
            }
            string received = Assert.Single(Received("kinesis/activehealth-stream"));
            Assert.Equal(File.ReadAllBytes(_payload), File.ReadAllBytes(received));
        }

        [Fact]
        public void HdfsUploadIsRenamedIntoTheContainerAndListed()
        {
            // The container exists only as a folder in the server's hdfs store, which
            // ListContainers then reports.
            Directory.CreateDirectory(Path.Combine(_server.StoreFolder, "hdfs", "smarttce"));
            using (StorageClient client = new ConnectionBuilder().SetHadoopProperties(_properties).Build(ConnectionPolicy.HADOOP))
            {
                Assert.Equal(ConnectionType.HDFS, ConnectionBuilder.GetConnectionType(client));
                Assert.Equal(new[] { "smarttce" }, client.ListContainers());

                Assert.True(client.UploadMultipleFiles("smarttce", new[] { _payload }.ToList()));

                // The space in "batch 1.json" becomes an underscore in the stored name.
                Assert.Equal(new[] { "batch_1.json" }, client.ListFiles("smarttce"));
                Assert.True(client.FileExists("smarttce", "batch_1.json"));
                Assert.Equal("{\"a\":1}\n{\"b\":2}", File.ReadAllText(Path.Combine(_server.StoreFolder, "hdfs", "smarttce", "batch_1.json")));
                // The current uploads list is empty once the upload has completed.
                Assert.Equal("", File.ReadAllText(client.FolderManager.CurrentUploadsFile.FullName));
            }
        }

        [Fact]
        public void AnHdfsErrorCarriesTheServersText()
        {
            using (StorageClient client = new ConnectionBuilder().SetHadoopProperties(_properties).Build(ConnectionPolicy.HADOOP))
            {
                // The exception carries the server's error text, which names FileNotFoundException
                // for a missing container.
                Assert.Contains("FileNotFoundException", Assert.Throws<Exception>(() => client.ListFiles("missing")).Message);
            }
        }

        [Fact]
        public void BuildWithoutThePolicysPropertiesThrows()
        {
            // Only Apollo properties are set, so building the HADOOP policy finds no Hadoop
            // properties and throws ArgumentNullException.
            Assert.Throws<ArgumentNullException>(() => new ConnectionBuilder().SetApolloProperties(_properties).Build(ConnectionPolicy.HADOOP));
        }

        public void Dispose()
        {
            // The server is stopped before its store folder is deleted.
            _server.Dispose();
            _folder.Dispose();
        }
    }
}
