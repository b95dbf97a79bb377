// Stand-in for Amazon.CognitoIdentity.CognitoAWSCredentials (package AWSSDK.CognitoIdentity, not
// served here). Cognito is a sign-in service: this plain stand-in asks no server for temporary
// keys and hands the SDK credentials named after the identity pool, so that the Kinesis client
// runs against the endpoint the run points it at (AWS_ENDPOINT_URL_KINESIS).
using Amazon.Runtime;

namespace Amazon.CognitoIdentity
{
    public class CognitoAWSCredentials : AWSCredentials
    {
        private readonly ImmutableCredentials _credentials;

        public CognitoAWSCredentials(string identityPoolId, RegionEndpoint region)
        {
            IdentityPoolId = identityPoolId;
            _credentials = new ImmutableCredentials(identityPoolId ?? "", identityPoolId ?? "", null);
        }

        public string IdentityPoolId { get; }

        public override ImmutableCredentials GetCredentials()
        {
            return _credentials;
        }
    }
}
