/*
 * Supplies transfer-interface and CPS configuration values: application name and version from
 * constants, folders under the common data path, and caching and test-environment flags derived
 * from the effective properties.
 */
namespace IXVEVO.ActiveHealth.Commons.Properties
{
    using IXVEVO.Smarttce.TransferInterface;
    using System.IO;

    public class BaseCloudProperties : ITransferInterfaceProperties, IXVEVO.Smarttce.TransferInterface.CpsConfig.ICpsProperties
    {
        public string CpsApplicationName => ActiveHealthConstants.CpsApplicationName;

        public string CpsApplicationVersion => ActiveHealthConstants.CpsApplicationVersion;

        public string CpsBaseFolder => Path.Combine(ActiveHealthConstants.CommonDataFolderPath, "CPS Configuration Files");

        public string CloudClientBaseFolder
        {
            get
            {
                return Path.Combine(ActiveHealthConstants.CommonDataFolderPath, "Transfer Interface");
            }
        }
        /// <summary>
        /// True when either CPS update or transmission is effectively off; for example,
        /// transmission on but CPS update off gives true.
        /// </summary>
        public bool CpsForceCached
        {
            get
            {
                return !BaseActiveHealthProperties.CpsUpdateEnabled || !BaseActiveHealthProperties.TransmissionEnabled;
            }
        }

        public bool CpsItgEnvironment => BaseActiveHealthProperties.TestMode;
    }
}
