namespace IXVEVO.Smarttce.TransferInterface.CpsConfig
{
    /// <summary>
    /// Which configuration file to fetch and where its cached copy is kept.
    /// </summary>
    public interface ICpsProperties
    {
        string CpsApplicationName { get; }
        string CpsApplicationVersion { get; }
        string CpsBaseFolder { get; }
        bool CpsForceCached { get; }
        bool CpsItgEnvironment { get; }
    }
}
