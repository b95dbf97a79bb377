using IXVEVO.ActiveHealth.Commons.Properties;
using IXVEVO.Smarttce.TransferInterface.Utils;
using System;

namespace IXVEVO.ActiveHealth.API.Configuration
{
    /// <summary>
    /// Static pass-throughs to BaseActiveHealthPropertiesIni. Reads and writes go straight to the
    /// shared settings.
    /// </summary>
    public sealed class ActiveHealthGeneralConfiguration
    {
        public static bool TransmissionEnabled
        {
            get
            {
                return BaseActiveHealthPropertiesIni.TransmissionEnabled;
            }
            set
            {
                BaseActiveHealthPropertiesIni.TransmissionEnabled = value;
            }
        }

        public static bool CpsUpdateEnabled
        {
            get
            {
                return BaseActiveHealthPropertiesIni.CpsUpdateEnabled;
            }
            set
            {
                BaseActiveHealthPropertiesIni.CpsUpdateEnabled = value;
            }
        }
        /// <summary>
        /// returns the test mode property. 
        /// The static constructor is responsible for ensuring this has a proper value at startup.
        /// 
        /// Validates that the assembly is signed by IXVEVO - this check lives here in order to avoid having duplicated code in
        /// BaseActiveHealthPropertiesIni (since the constants class depends on it)
        /// </summary>
        public static bool TestMode
        {
            get
            {
                // Both the getter and the setter validate the calling assembly first and throw on
                // failure. Code that cannot pass that check can neither read nor change test mode.
                if (!SecurityUtils.ValidateHPAssembly())
                {
                    throw new Exception("Assembly isn't signed by IXVEVO, access denied");
                }
                return BaseActiveHealthPropertiesIni.TestMode;
            }
            set
            {
                if (!SecurityUtils.ValidateHPAssembly())
                {
                    throw new Exception("Assembly isn't signed by IXVEVO, access denied");
                }
                BaseActiveHealthPropertiesIni.TestMode = value;
            }
        }

        /// <summary>
        /// Values are passed through unvalidated, so null or empty names reach the settings store
        /// as they are.
        /// </summary>
        public static string AccountName
        {
            get
            {
                return BaseActiveHealthPropertiesIni.AccountName;
            }
            set
            {
                BaseActiveHealthPropertiesIni.AccountName = value;
            }
        }

        public static bool JsonRetention
        {
            get
            {
                return BaseActiveHealthPropertiesIni.JsonRetention;
            }
            set
            {
                BaseActiveHealthPropertiesIni.JsonRetention = value;
            }
        }
    }
}
