/*
 * Extends the shared transfer and configuration-file properties with the Apollo data platform's
 * endpoint, identity and content settings, plus a secret key and valid hashes, all read-only.
 */
using IXVEVO.Smarttce.TransferInterface.CpsConfig;

namespace IXVEVO.Smarttce.TransferInterface.ApolloDataPlatform
{
    public interface IApolloProperties : ITransferInterfaceProperties, ICpsProperties
    {
        string AdpEndpoint { get; }
        string AdpUid { get; }
        string AdpApplication { get; }
        string AdpContent { get; }
        bool AdpStructured { get; }
        string AdpSecretKey { get; }
        string AdpValidHashes { get; }
    }
}
