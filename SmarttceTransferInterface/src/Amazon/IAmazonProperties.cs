/*
 * Adds the AWS region endpoint and Cognito identity pool to the shared transfer and
 * configuration-file properties.
 */
using IXVEVO.Smarttce.TransferInterface.CpsConfig;

namespace IXVEVO.Smarttce.TransferInterface.Amazon
{
    public interface IAmazonProperties : ITransferInterfaceProperties, ICpsProperties
    {
        string AwsRegionEndpoint { get; }
        string AwsCognitoIdentityPool { get; }
    }
}
