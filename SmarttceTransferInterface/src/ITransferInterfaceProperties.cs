namespace IXVEVO.Smarttce.TransferInterface
{
    /// <summary>
    /// The settings every storage client needs: where its upload, retry and log folders live.
    /// </summary>
    public interface ITransferInterfaceProperties
    {
        string CloudClientBaseFolder { get; }
    }

    /// <summary>
    /// The client ConnectionBuilder.Build creates. The second name of each pair is the one some
    /// callers use for the same client.
    /// </summary>
    public enum ConnectionPolicy
    {
        AMAZON_KINESIS,
        APOLLO,
        HADOOP,
        AMAZON_KINESIS_OVER_APOLLO,
        KINESIS = AMAZON_KINESIS,
        Amazon = AMAZON_KINESIS,
        APOLLO2 = APOLLO,
        Apollo = APOLLO,
        Hadoop = HADOOP
    }

    /// <summary>
    /// The kind of a built client, as ConnectionBuilder.GetConnectionType tells it.
    /// </summary>
    public enum ConnectionType
    {
        INVALID,
        AMAZON_KINESIS,
        HDFS,
        APOLLO,
        Amazon = AMAZON_KINESIS,
        Hadoop = HDFS,
        Apollo = APOLLO
    }
}
