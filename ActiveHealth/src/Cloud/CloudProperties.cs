/*
 * Supplies settings for the data-transfer layer, some fixed and some read from a configuration
 * file. They cover the endpoint, application name and format for one ingestion service, and the
 * region and identity pool for AWS. The endpoint and application name depend on the test flag and
 * the release mode. The hash and identity pool values are read from a new ActiveHealthCpsFile on
 * every access and are never cached.
 */
using IXVEVO.ActiveHealth.Commons.Properties;
using IXVEVO.ActiveHealth.Commons.Security;
using IXVEVO.ActiveHealth.Core.Enums;
using IXVEVO.ActiveHealth.Core.Objects;
using IXVEVO.Smarttce.TransferInterface;
using IXVEVO.Smarttce.TransferInterface.ApolloDataPlatform;
using IXVEVO.Smarttce.TransferInterface.Amazon;
using IXVEVO.Smarttce.TransferInterface.CpsConfig;

namespace IXVEVO.ActiveHealth.Core.Cloud
{
    internal class CloudProperties : BaseCloudProperties, IApolloProperties, IAmazonProperties, ITransferInterfaceProperties, ICpsProperties
    {
        // From ITransferInterfaceProperties
        public new ConnectionPolicy ConnectionPolicy => ConnectionPolicy.AMAZON_KINESIS_OVER_APOLLO;

        /// <summary>
        /// The new modifier hides the base members, so a caller holding a BaseCloudProperties
        /// reference gets the base values, not these.
        /// </summary>
        public new string AdpEndpoint
        {
            get
            {
                // The production endpoint is used only when test mode is off and the release mode
                // is not PRERELEASE. With PRERELEASE and test mode off, AdpApplication still
                // returns the production name while this property returns the test endpoint.
                return (!BaseActiveHealthProperties.TestMode && ActiveHealthProperties.ReleaseMode != ReleaseMode.PRERELEASE)
                    ? "https://ingest.example"
                    : "http://ingest-test.example";
            }
        }

        public new string AdpUid => ActiveHealthConstants.ApplicationMajorMinorVersion;

        public new string AdpApplication
        {
            get
            {
                if (BaseActiveHealthProperties.TestMode)
                {
                    return ActiveHealthProperties.ReleaseMode == ReleaseMode.PRERELEASE ? "HPActiveHealth_Test_Prerelease" : "HPActiveHealth_Test";
                }
                return "HPActiveHealth";
            }
        }
        public new string AdpContent => "json";
        public new bool AdpStructured => true;
        public new string AdpSecretKey => "<ADP_SECRET_KEY>";
        public new string AdpValidHashes
        {
            get
            {
                // The value is returned as stored, without the decryption applied to the identity
                // pool below.
                ActiveHealthCpsFile file = new ActiveHealthCpsFile(this, true);
                string encryptedHashesString = file.ReadStringProperty("ApolloHash");
                return encryptedHashesString;
            }
        }

        // From IAmazonProperties
        public string AwsRegionEndpoint => "us-west-2";
        public string AwsCognitoIdentityPool
        {
            get
            {
                ActiveHealthCpsFile file = new ActiveHealthCpsFile(this, true);
                string encryptedCredential = file.ReadStringProperty("CognitoIdentityPool");
                // The stored value is XOR-decrypted using the full name of the CryptoUtils type as
                // the key, so renaming that class or moving it to another namespace changes the
                // result.
                return CryptoUtils.DecryptWithXor(encryptedCredential, typeof(CryptoUtils).FullName);
            }
        }
    }
}
