/*
 * Builds the JSON request body for the working-hours query from application settings, registry
 * values, warranty dates and the local time zone. All the work happens in the constructor, so each
 * instance captures the state at the moment it is created, and CCLSClient serializes a fresh one
 * for every request. Values that fail validation are left null. Members marked EmitDefaultValue =
 * false are then dropped from the JSON, while the other members are written even when null.
 */
using IXVEVO.SupportFramework.Common.AppProperties;
using IXVEVO.SupportFramework.HPSFWarranty;
using IXVEVO.SupportFramework.ServiceManager;
using System;
using System.Globalization;
using Microsoft.Win32;
using System.Text.RegularExpressions;
using IXVEVO.SupportFramework.Common;
using IXVEVO.SupportFramework.Common.Utilities;
using System.Runtime.Serialization;
using IXVEVO.SupportAssistant.Engine.Contact;

namespace ContactTechnicalSupport.Model
{
    [DataContract]
    class GetWorkingHoursParameters
    {
        [DataMember]
        public string Country { get; set; }

        [DataMember]
        public string Language { get; set; }

        [DataMember]
        public string Modifier { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string ProductBigSeriesOid { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string ProductSeriesOid { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string ProductNameOid { get; set; }

        [DataMember]
        public string ServiceType { get; set; }

        [DataMember]
        public string Slc { get; set; }

        [DataMember]
        public string Offset { get; set; }

        [DataMember]
        public string DateTime { get; set; }

        [DataMember]
        public string Bod { get; set; }

        [DataMember]
        public string WarrantyLevel { get; set; }

        [DataMember]
        public string ProductLine { get; set; }

        [DataMember]
        public string UseCase { get; set; }

        [DataMember]
        public string AppVersion { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string Install { get; set; }

        [DataMember]
        public string ResponseFmt { get; set; }


        public GetWorkingHoursParameters()
        {
            this.UseCase = "DORDALIO8";
            this.AppVersion = SupportAssistantCommon.ApplicationVersion;
            // Local time in a fixed en-US format, with a literal T and a hyphen rather than a
            // colon between hours and minutes. It carries no seconds and no offset; the offset
            // travels separately in Offset.
            this.DateTime = System.DateTime.Now.ToString("yyyy-MM-ddTHH-mm", CultureInfo.GetCultureInfo("en-US"));
            this.ServiceType = UIFeature.OptionRealType;
            this.Modifier = "";
            this.Slc = "";
            this.WarrantyLevel = GetWarrantyLevel(RegistrationInfo.Instance.SelectDeviceSN);
            this.ProductLine = Product.GetProductLine();
            this.ResponseFmt = "1";

            string userInstallType = SupportAssistantCommon.AnalysisAutoInstall;
            // An empty install type becomes null so that the member is left out of the JSON.
            this.Install = !string.IsNullOrEmpty(userInstallType) ? userInstallType : null;


            RegistryKey hpsfRegKey = Registry.LocalMachine.OpenSubKey(@"Software\" + SharedCommon.Set64BitPath() + @"MellaDor\HPActiveSupport\HPSF");

            if (hpsfRegKey != null)
            {
                string userCountry = hpsfRegKey.GetValue("Country", "") as string;
                // Only a two-letter ASCII code is accepted: "US" is kept, while "USA", "U1" or an
                // empty value leave Country null.
                if (!string.IsNullOrEmpty(userCountry) && userCountry.Length == 2 && Regex.IsMatch(userCountry, @"^[A-Za-z]+$"))
                {
                    this.Country = userCountry;
                }
            }

            string uiLanguage = SupportAssistantCommon.UILanguage;
            // Keeps the first two characters, so "en-US" gives "en"; a null or empty language
            // sends an empty string.
            this.Language = string.IsNullOrEmpty(uiLanguage) ? "" : uiLanguage.Substring(0, 2);

            // Per-device key named by the selected serial number. When it is missing, all three
            // product ids stay null and are omitted from the JSON.
            RegistryKey deviceRegistryKey = Registry.LocalMachine.OpenSubKey(@"Software\" + SharedCommon.Set64BitPath() + @"MellaDor\HPActiveSupport\Devices\" + RegistrationInfo.Instance.SelectDeviceSN);
            string productNameOid = string.Empty, productSeriesOid = string.Empty, productBigSeriesOid = string.Empty;

            if (deviceRegistryKey != null)
            {
                productNameOid = deviceRegistryKey.GetValue("ProductNameOid", null) as string;
                // Each id is kept only when it is all digits; anything else becomes null and drops
                // out of the JSON.
                if (!string.IsNullOrEmpty(productNameOid) && Regex.IsMatch(productNameOid, @"^[0-9]+$"))
                {
                    this.ProductNameOid = productNameOid;
                }
                else
                {
                    this.ProductNameOid = null;
                }

                productSeriesOid = deviceRegistryKey.GetValue("ProductSeriesOid", null) as string;
                if (!string.IsNullOrEmpty(productSeriesOid) && Regex.IsMatch(productSeriesOid, @"^[0-9]+$"))
                {
                    this.ProductSeriesOid = productSeriesOid;
                }
                else
                {
                    this.ProductSeriesOid = null;
                }

                productBigSeriesOid = deviceRegistryKey.GetValue("ProductBigSeriesOid", null) as string;
                if (!string.IsNullOrEmpty(productBigSeriesOid) && Regex.IsMatch(productBigSeriesOid, @"^[0-9]+$"))
                {
                    this.ProductBigSeriesOid = productBigSeriesOid;
                }
                else
                {
                    this.ProductBigSeriesOid = null;
                }
            }

            // Offset is a sign, two-digit hours and two-digit minutes, with one hour added while
            // daylight saving time is in effect now. A base of +05:30 gives "+0530", and a base of
            // -05:00 in summer gives -4 hours, written as "-0400". A base of -03:30 gives "-0330",
            // because the minutes are made positive and the sign comes from formatting the
            // negative hours.
            TimeSpan span = TimeZoneInfo.Local.BaseUtcOffset;
            int offsetHours = span.Hours;
            if (TimeZoneInfo.Local.IsDaylightSavingTime(System.DateTime.Now))
            {
                offsetHours = span.Hours + 1;
            }
            this.Offset = string.Format("{0:D2}{1:D2}", offsetHours, System.Math.Abs(span.Minutes));
            if (offsetHours >= 0)
            {
                this.Offset = "+" + this.Offset;
            }


            System.DateTime warrantyExpirationDate = HPWarranty.GetWarrantyDate(HPWarranty.WarrantyCategory.OSHardware, RegistrationInfo.Instance.SelectDeviceSN);
            // Empty when no OSHardware warranty date is known, which the warranty lookup signals
            // with DateTime.MinValue. The date is in the Gregorian calendar, whatever the culture.
            this.Bod = warrantyExpirationDate != System.DateTime.MinValue ? warrantyExpirationDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : "";
        }

        /// <summary>
        /// An active Hardware warranty returns "IW" at once, and an active SafetyStandard one
        /// returns "XW"; an expired one of either sets "OW" and the checks go on. OSHardware is
        /// checked only when no Hardware date exists, and it counts as "IW" until six months past
        /// its end. For example, with no Hardware date, an expired SafetyStandard and an OSHardware
        /// end three months ago, the result is "IW". With no dates at all, the result stays "UN".
        /// </summary>
        private string GetWarrantyLevel(string serialNumber)
        {
            string warrantyLevel = "UN";
            System.DateTime oHwWarrantyExpDate = HPWarranty.GetWarrantyDate(HPWarranty.WarrantyCategory.Hardware, serialNumber);
            if (oHwWarrantyExpDate != System.DateTime.MinValue)
            {
                if (System.DateTime.Today <= oHwWarrantyExpDate)
                {
                    warrantyLevel = "IW";
                    return warrantyLevel;
                }
                else
                {
                    warrantyLevel = "OW";
                }
            }

            System.DateTime oSftStdWarrantyExpDate = HPWarranty.GetWarrantyDate(HPWarranty.WarrantyCategory.SafetyStandard, serialNumber);
            if (oSftStdWarrantyExpDate != System.DateTime.MinValue)
            {
                if (System.DateTime.Today <= oSftStdWarrantyExpDate)
                {
                    warrantyLevel = "XW";
                    return warrantyLevel;
                }
                else
                {
                    warrantyLevel = "OW";
                }
            }

            System.DateTime oOSHwWarrantyExpDate = HPWarranty.GetWarrantyDate(HPWarranty.WarrantyCategory.OSHardware, serialNumber);
            if (oHwWarrantyExpDate == System.DateTime.MinValue && oOSHwWarrantyExpDate != System.DateTime.MinValue)
            {
                if (System.DateTime.Today <= oOSHwWarrantyExpDate.AddMonths(6))
                {
                    warrantyLevel = "IW";
                }
                else
                {
                    warrantyLevel = "OW";
                }
            }
            return warrantyLevel;
        }
    }
}
