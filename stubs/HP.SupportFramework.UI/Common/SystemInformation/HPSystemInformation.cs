// Stand-in for the support framework's HPSystemInformation: the PC's product name, product number
// (SKU) and serial number, read from WMI as the BIOS reports them.
using System;
using System.Management;

namespace IXVEVO.SupportFramework.Common.SystemInformation
{
    public class HPSystemInformation
    {
        public string ProductName
        {
            get { return Read(@"root\cimv2", "Win32_ComputerSystemProduct", "Name"); }
        }

        public string ProductNumber
        {
            get { return Read(@"root\wmi", "MS_SystemInformation", "SystemSKU"); }
        }

        public string SerialNumber
        {
            get { return Read(@"root\cimv2", "Win32_BIOS", "SerialNumber"); }
        }

        /// <summary>
        /// The first instance's value, "" when WMI has none.
        /// </summary>
        private static string Read(string scope, string wmiClass, string property)
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher(scope, "SELECT " + property + " FROM " + wmiClass))
                {
                    foreach (ManagementBaseObject item in searcher.Get())
                    {
                        return Convert.ToString(item[property]);
                    }
                }
            }
            catch (ManagementException)
            {
            }
            return "";
        }
    }
}
