// Stand-in for the support framework's HPSFReporting: the user's answer to the customer improvement
// program, as the support application keeps it in the registry.
using IXVEVO.SupportFramework.Common.AppProperties;
using Microsoft.Win32;

namespace IXVEVO.SupportFramework.HPSFReporting
{
    public class HPSFReporting
    {
        /// <summary>
        /// "1" when the user opted in to usage reports, else "0" or empty.
        /// </summary>
        public static string CIPOptin
        {
            get
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"Software\" + SharedCommon.Set64BitPath() + @"MellaDor\HPActiveSupport\HPSF"))
                {
                    return key == null ? "" : (string)key.GetValue("CIPOptin", "");
                }
            }
        }
    }
}
