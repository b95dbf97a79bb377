/*
 * HadoopClient's settings, read once in its constructor: the WebHDFS endpoint, the request user
 * name and the single-node host rewrite.
 */
using IXVEVO.Smarttce.TransferInterface.CpsConfig;

namespace IXVEVO.Smarttce.TransferInterface.Hadoop
{
    public interface IHadoopProperties : ITransferInterfaceProperties, ICpsProperties
    {
        string HdfsUser { get; }
        string HdfsEndpoint { get; }
        bool HdfsSingleNode { get; }
    }
}
