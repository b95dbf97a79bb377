/*
 * Reports the warranty opt-in as true only when the registry value under the constant path is the
 * string "1"; any other value, including a non-string, gives false.
 */
using System;
using log4net;

namespace IXVEVO.ActiveHealth.Commons.Utils
{
    public class WarrantyOptinUtils
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof (WarrantyOptinUtils));

        public static Boolean GetWarrantyOptin()
        {
            var optinValue = "1".Equals(RegistryUtils.ReadValue(Microsoft.Win32.Registry.LocalMachine, Properties.ActiveHealthConstants.MellaDorRegistryPath + @"\HPActiveSupport\HPSF\Warranty", "Optin"));
            LOG.DebugFormat("User chose{0} to share data", optinValue ? "" : " NOT");
            return optinValue;
        }
    }
}
