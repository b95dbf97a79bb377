/*
 * Resolves the product name, line, number and serial for either this machine or a device selected
 * elsewhere. Each getter branches on RegistrationInfo.Instance.SelectDeviceSN. When it is empty,
 * values come from the Devices registry key or HPSystemInformation; otherwise they come from the
 * Devices\{serial} subkey. Product line and number values read from the registry must match a
 * character pattern, and a failed match or missing key yields an empty string.
 */
using IXVEVO.SupportAssistant.Engine.Contact;
using IXVEVO.SupportFramework.Common.AppProperties;
using IXVEVO.SupportFramework.Common.SystemInformation;
using Microsoft.Win32;
using System.Text.RegularExpressions;

namespace ContactTechnicalSupport.Model
{
    public class Product
    {
        /// <summary>
        /// With no Devices key, the local machine's name comes from HPSystemInformation, but a
        /// selected device gets "". With the key present, the name is read from the key itself for
        /// the local machine, or from the device's subkey, and is "" when the value or subkey is
        /// missing.
        /// </summary>
        public static string GetProductFullName()
        {
            RegistryKey parentKey = Registry.LocalMachine.OpenSubKey(string.Format("Software\\{0}MellaDor\\HPActiveSupport\\Devices", SharedCommon.Set64BitPath()));

            if (parentKey == null)
            {
                if (string.IsNullOrEmpty(RegistrationInfo.Instance.SelectDeviceSN))
                {
                    HPSystemInformation hpSysInfo = new HPSystemInformation();
                    return hpSysInfo.ProductName;
                }

                
                return "";
            }

            string productName = "";

            if (string.IsNullOrEmpty(RegistrationInfo.Instance.SelectDeviceSN))
            {
                productName = (string)parentKey.GetValue("ProductName", "");
            }
            else
            {
                RegistryKey subKey = parentKey.OpenSubKey(RegistrationInfo.Instance.SelectDeviceSN);

                if (subKey != null)
                {
                    productName = (string)subKey.GetValue("ProductName", "");
                    subKey.Close();
                }
            }

            parentKey.Close();
            return productName;
        }

        public static string GetProductLine()
        {
            if (string.IsNullOrEmpty(RegistrationInfo.Instance.SelectDeviceSN))
            {
                string productLine = SharedCommon.ProductLine;
                if (!string.IsNullOrEmpty(productLine))
                {
                    // For the local machine, a line containing touchsmart in any case maps to TS.
                    // Otherwise the last two characters are upper-cased, so "Pavilion dv" gives
                    // "DV". An empty line gives "KV".
                    if (productLine.ToLowerInvariant().Contains("touchsmart"))
                        return "TS";

                    return productLine.Substring(productLine.Length - 2).ToUpper();
                }
                return "KV";
            }

            RegistryKey subKey = Registry.LocalMachine.OpenSubKey(string.Format("Software\\{0}MellaDor\\HPActiveSupport\\Devices\\{1}", SharedCommon.Set64BitPath(), RegistrationInfo.Instance.SelectDeviceSN));

            if (subKey != null)
            {
                string productLine = (string)subKey.GetValue("ProductLineCode", "");
                subKey.Close();
                // ProductLineCode must be non-empty ASCII letters and digits; anything else,
                // including a missing value, returns "".
                if (Regex.IsMatch(productLine, "^[A-Za-z0-9]+$"))
                {
                    return productLine;
                }
            }
            return "";
        }

        public static string GetProductNumber()
        {
            if (string.IsNullOrEmpty(RegistrationInfo.Instance.SelectDeviceSN))
            {
                string productNumber = "";

                RegistryKey parentKey = Registry.LocalMachine.OpenSubKey(string.Format("Software\\{0}MellaDor\\HPActiveSupport\\Devices", SharedCommon.Set64BitPath()));

                if (parentKey != null)
                {
                    string pn = (string)parentKey.GetValue("ProductNumber", "");

                    // The registry value is used only if it holds just letters, digits and '#';
                    // otherwise HPSystemInformation supplies the number.
                    if (Regex.IsMatch(pn, "^[A-Za-z0-9#]+$"))
                        productNumber = pn;
                }
                
                if (string.IsNullOrEmpty(productNumber))
                {
                    HPSystemInformation hpSysInfo = new HPSystemInformation();
                    productNumber = hpSysInfo.ProductNumber;
                }

                // Local numbers are cut at the first '#', so "AB123#XYZ" becomes "AB123". The
                // selected-device branch below returns the value with its '#' part intact.
                if (!string.IsNullOrEmpty(productNumber) && productNumber.Contains("#"))
                {
                    productNumber = productNumber.Substring(0, productNumber.IndexOf('#'));
                }
                return productNumber;
            }

            RegistryKey subKey = Registry.LocalMachine.OpenSubKey(string.Format("Software\\{0}MellaDor\\HPActiveSupport\\Devices\\{1}", SharedCommon.Set64BitPath(), RegistrationInfo.Instance.SelectDeviceSN));

            if (subKey != null)
            {
                string productNumber = (string)subKey.GetValue("ProductNumber", "");

                if (Regex.IsMatch(productNumber, "^[A-Za-z0-9#]+$"))
                    return productNumber;
            }

            return "";
        }

        /// <summary>
        /// For a selected device, its serial is returned as stored, with no registry lookup.
        /// </summary>
        public static string GetSerialNumber()
        {
            if (string.IsNullOrEmpty(RegistrationInfo.Instance.SelectDeviceSN))
            {
                HPSystemInformation hpSysInfo = new HPSystemInformation();
                return hpSysInfo.SerialNumber;
            }
            else
            {
                return RegistrationInfo.Instance.SelectDeviceSN;
            }
        }
    }
}
