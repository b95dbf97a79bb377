/*
 * Creates the storage client for a chosen connection policy from property objects set beforehand
 * through chained setters. Build dispatches to one builder per policy. Each builder rejects
 * missing properties, runs AuthorizationController.DoAuthorization on them and only then
 * constructs the client. GetConnectionType goes the other way and maps a client back to a
 * ConnectionType by its exact runtime type.
 */
using System;
using IXVEVO.Smarttce.TransferInterface.Amazon;
using IXVEVO.Smarttce.TransferInterface.ApolloDataPlatform;
using IXVEVO.Smarttce.TransferInterface.AuthorizationControl;
using IXVEVO.Smarttce.TransferInterface.DependencyManagement.Interfaces;
using IXVEVO.Smarttce.TransferInterface.Hadoop;

namespace IXVEVO.Smarttce.TransferInterface
{

    /// <summary>
    /// This class is responsible for instantiating the Cloud Storage class according to the
    /// configuration file
    /// </summary>
    /// 
    public class ConnectionBuilder
    {

        private static readonly ILog LOG = DependencyManagement.Logging.GetLogger(typeof(ConnectionBuilder));

        /// <summary>
        /// Each stays null until its setter runs. Only the one matching the policy later passed to
        /// Build must be set; the others may stay unset.
        /// </summary>
        private IApolloProperties _apolloProperties = null;
        private IHadoopProperties _hadoopProperties = null;
        private IAmazonProperties _amazonProperties = null;


        /// <summary>
        /// Setters return this so calls chain, e.g. new
        /// ConnectionBuilder().SetHadoopProperties(p).Build(ConnectionPolicy.HADOOP). Calling a
        /// setter again replaces the earlier value.
        /// </summary>
        public ConnectionBuilder SetApolloProperties(IApolloProperties properties) {
            _apolloProperties = properties;
            return this;
        }

        public ConnectionBuilder SetHadoopProperties(IHadoopProperties properties) {
            _hadoopProperties = properties;
            return this;
        }

        public ConnectionBuilder SetAmazonProperties(IAmazonProperties properties) {
            _amazonProperties = properties;
            return this;
        }

        public StorageClient Build(ConnectionPolicy policy) {

            switch (policy) {

                case ConnectionPolicy.AMAZON_KINESIS:
                    return this.BuildAwsKinesisClient();

                case ConnectionPolicy.APOLLO:
                    return this.BuildApolloClient();

                case ConnectionPolicy.HADOOP:
                    return this.BuildHadoopClient();
            }

            // Reached for any ConnectionPolicy value without a case above, including integers cast
            // to the enum that name no member.
            throw new ArgumentException("Unkown cloud connection policy!");
        }

        private StorageClient BuildAwsKinesisClient() {

            if (_amazonProperties == null) {
                throw new ArgumentNullException("Amazon properties weren't set");
            }
          
            // Authorization runs before the client is constructed, so if it throws, the exception
            // propagates and no client is created.
            AuthorizationController.DoAuthorization(_amazonProperties);

            return new AwsKinesisClient(_amazonProperties);
        }

        private StorageClient BuildApolloClient() {

            if (_apolloProperties == null) {
                throw new ArgumentNullException("Apollo properties weren't set");
            }

            AuthorizationController.DoAuthorization(_apolloProperties);

            return new ApolloClient(_apolloProperties);
        }

        private StorageClient BuildHadoopClient() {

            if (_hadoopProperties == null) {
                throw new ArgumentNullException("Hadoop properties weren't set");
            }

            AuthorizationController.DoAuthorization(_hadoopProperties);

            return new HadoopClient(_hadoopProperties);
        }

        /// <summary>
        /// Returns ConnectionType enum according to provided instance of StorageClient
        /// </summary>
        /// 
        /// <param name="cloudStorageInstance">The given cloud storage instance.</param>
        /// 
        /// <returns>Returns ConnectionType Enum</returns>
        public static ConnectionType GetConnectionType(StorageClient cloudStorageInstance) {

            // A null instance is reported as INVALID rather than throwing.
            if(cloudStorageInstance == null) {
                return ConnectionType.INVALID;

            } else if (cloudStorageInstance.GetType().Equals(typeof(AwsKinesisClient))) {
                return ConnectionType.AMAZON_KINESIS;

            } else if (cloudStorageInstance.GetType().Equals(typeof(HadoopClient))) {
                return ConnectionType.HDFS;

            } else if (cloudStorageInstance.GetType().Equals(typeof(ApolloClient))) {
                return ConnectionType.APOLLO;
            }

            throw new Exception("Unknown cloud storage instance");
        }
    }
}
