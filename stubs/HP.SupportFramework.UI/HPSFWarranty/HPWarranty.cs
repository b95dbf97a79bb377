// Stand-in for the support framework's HPWarranty: the warranty end dates the support application's
// warranty check keeps in the registry, per device (Devices\<serial number>\Warranty, or HPSF\Warranty
// for this PC), one value per category in the form yyyy-MM-dd.
using System;
using System.Globalization;
using IXVEVO.SupportFramework.Common.AppProperties;
using Microsoft.Win32;

namespace IXVEVO.SupportFramework.HPSFWarranty
{
    public static class HPWarranty
    {
        public enum WarrantyCategory { Hardware, SafetyStandard, OSHardware }

        /// <summary>
        /// The category's end date, DateTime.MinValue when none is known.
        /// </summary>
        public static DateTime GetWarrantyDate(WarrantyCategory category, string serialNumber)
        {
            string key = @"Software\" + SharedCommon.Set64BitPath() + @"MellaDor\HPActiveSupport\" +
                (string.IsNullOrEmpty(serialNumber) ? @"HPSF\Warranty" : @"Devices\" + serialNumber + @"\Warranty");
            using (RegistryKey warranty = Registry.LocalMachine.OpenSubKey(key))
            {
                DateTime date;
                string value = warranty == null ? "" : Convert.ToString(warranty.GetValue(category.ToString(), ""));
                return DateTime.TryParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out date) ? date : DateTime.MinValue;
            }
        }
    }
}
