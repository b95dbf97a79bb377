/*
 * Sends a local file to an AWS Kinesis stream as a single record, Snappy-compressed when
 * CompressPayload is set, behind the StorageClient upload contract. The constructor authenticates
 * through a Cognito identity pool and builds one Kinesis client that is reused for every upload.
 * Listing, deleting and renaming throw NotSupportedException, FileExists reports false and
 * connectivity is always reported as available. Upload failures are logged and returned as false
 * so the base UploadFile retry loop can try again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Amazon;
using Amazon.CognitoIdentity;
using Amazon.Kinesis;
using Amazon.Kinesis.Model;
using IXVEVO.Smarttce.TransferInterface.DependencyManagement;
using IXVEVO.Smarttce.TransferInterface.DependencyManagement.Interfaces;
using Snappier;

namespace IXVEVO.Smarttce.TransferInterface.Amazon
{
    public class AwsKinesisClient : StorageClient
    {
        private static readonly ILog LOG = Logging.GetLogger(typeof(AwsKinesisClient));

        private AmazonKinesisClient _kinesisClient;

        public AwsKinesisClient(IAmazonProperties props) : base(props)
        {
            // The identity pool is always resolved in us-east-1, whatever AwsRegionEndpoint says;
            // only the Kinesis client on the next line uses the configured region, given as a
            // system name such as "eu-west-1".
            CognitoAWSCredentials credentials = new CognitoAWSCredentials(props.AwsCognitoIdentityPool, RegionEndpoint.USEast1);
            _kinesisClient = new AmazonKinesisClient(credentials, RegionEndpoint.GetBySystemName(props.AwsRegionEndpoint));
        }

        public override List<string> ListContainers()
        {
            throw new NotSupportedException();
        }

        public override List<string> ListFiles(string container)
        {
            throw new NotSupportedException();
        }

        public override bool DeleteFile(string container, string fileName, bool wasOngoing = false)
        {
            throw new NotSupportedException();
        }

        public override bool RenameFile(string sourcePath, string destPath)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Returning false means the base UploadFile never appends a timestamp to the destination
        /// name, which this upload does not send anyway.
        /// </summary>
        public override bool FileExists(string container, string fileName)
        {
            return false;
        }

        protected override bool InternalUploadFile(string container, string destinationFileName, FileInfo fileToUpload)
        {
            using (var dataStream = new MemoryStream())
            {
                using (var fileStream = fileToUpload.OpenRead())
                {
                    try
                    {
                        if (CompressPayload)
                        {
                            // leaveOpen is true so dataStream stays usable after the Snappy stream
                            // is disposed; disposing it at the end of this block flushes the
                            // compressed data before the record is built.
                            using (SnappyStream snStream = new SnappyStream(dataStream, CompressionMode.Compress, true))
                            {
                                fileStream.CopyTo(snStream);
                            }
                        }
                        else
                        {
                            fileStream.CopyTo(dataStream);
                        }

                        // The container is used as the stream name and destinationFileName is not
                        // sent; a fresh GUID partition key places each record on a shard at
                        // random, so uploads carry no ordering.
                        PutRecordRequest putRecordRequest = new PutRecordRequest
                        {
                            StreamName = container,
                            Data = dataStream,
                            PartitionKey = Guid.NewGuid().ToString()
                        };

                        var recordResponse = _kinesisClient.PutRecord(putRecordRequest);

                        if (recordResponse.HttpStatusCode == System.Net.HttpStatusCode.OK)
                        {
                            return true;
                        }

                        // Metadata pairs are folded into one string; each pair is prefixed with ",
                        // ", so the text starts with a separator.
                        LOG.DebugFormat("Unsuccessful request ({0}), ID = {1}, Metadata: {2}", 
                            recordResponse.HttpStatusCode, 
                            recordResponse.ResponseMetadata.RequestId,
                            recordResponse.ResponseMetadata.Metadata.Aggregate("", (s1, pair) => (s1 + ", " + pair.Key + ": " + pair.Value)));
                        return false;
                    }
                    catch (Exception e)
                    {
                        // Unreadable files and SDK or network errors end up at the final return
                        // false instead of propagating.
                        LOG.Warn("Unable to send record to Kinesis: ", e);
                    }
                }
            }
            return false;
        }

        public override bool HasConnectivity()
        {
            return true;
        }
    }
}
