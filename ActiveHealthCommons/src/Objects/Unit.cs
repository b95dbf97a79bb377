/*
 * Describes the machine that reported data, with identity fields serialized under short JSON keys.
 * CreateDefault fills a Unit from WMI queries, stored properties and the shared
 * ActiveHealthContext. It resolves the ActiveHealth ID first because FindUuid uses it as the last
 * fallback. The account name comes from FindAccountName through an interface, so the precedence
 * rules can run on any supplied inputs. IsValidUuid screens out placeholder UUIDs before a
 * hardware UUID is accepted. Equality covers twelve string fields and leaves out DateTime and
 * CollectionID.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Management;
using System.Reflection;
using IXVEVO.ActiveHealth.Commons.Objects.Attributes;
using IXVEVO.ActiveHealth.Commons.Properties;
using IXVEVO.ActiveHealth.Commons.Utils;
using Microsoft.Win32;
using Newtonsoft.Json;

namespace IXVEVO.ActiveHealth.Commons.Objects
{
    [DataClassKey("1.10")]
    public class Unit : DataClass
    {
        #region Constants

        protected const string LIGHTHOUSE_ACCOUNT_PREFIX = "TM";
        protected const string DORDALIO_ACCOUNT_PREFIX = "DORDALIO";
        protected const string ACCOUNT_DEFAULT = "IXVEVO BETA";

        #endregion

        #region Properties

        // ReSharper disable once InheritdocConsiderUsage
        /// <inheritdoc />
        [JsonIgnore]
        public override string ClassVersion
        {
            // Returns the serialized "V" value, so a deserialized Unit reports the version it was
            // written with, not the attribute key.
            get { return UnitClassVersion; }
        }

        /// <summary>
        /// Newtonsoft includes this internal member because it carries JsonProperty.
        /// </summary>
        [JsonProperty("V")]
        internal string UnitClassVersion { get; set; }

        // ReSharper disable once InheritdocConsiderUsage
        /// <inheritdoc />
        public override DateTime DateTime { get; set; }

        /// <summary>
        /// The serialized form uses these short keys rather than the property names, so renaming a
        /// property keeps the JSON unchanged, but changing a key does not.
        /// </summary>
        [JsonProperty("3")]
        public string SerialNumber { get; set; }

        [JsonProperty("4")]
        public string ProductID { get; set; }

        [JsonProperty("5")]
        public string Uuid { get; set; }

        [JsonProperty("6")]
        public string EventCountryCode { get; set; }

        [JsonProperty("7")]
        public string DataProviderName { get; set; }

        [JsonProperty("8")]
        public string DataProviderVersion { get; set; }

        [JsonProperty("9")]
        public string AccountName { get; set; }

        [JsonProperty("10")]
        public string ActiveHealthID { get; set; }

        [JsonProperty("11")]
        public string Model { get; set; }

        [JsonProperty("12")]
        public string Manufacturer { get; set; }

        [JsonProperty("13")]
        public string PlatformID { get; set; }

        [JsonProperty("14")]
        public string CollectionID { get; set; }

        #endregion

        #region Methods

        /// <summary>
        /// The static string.Equals comparison is ordinal and treats two nulls as equal. It is
        /// reached only from Equals(object) after the null check, so other is never null here.
        /// </summary>
        protected bool Equals(Unit other)
        {
            return string.Equals(UnitClassVersion, other.UnitClassVersion) &&
                   string.Equals(SerialNumber, other.SerialNumber) && string.Equals(ProductID, other.ProductID) &&
                   string.Equals(Uuid, other.Uuid) && string.Equals(EventCountryCode, other.EventCountryCode) &&
                   string.Equals(DataProviderName, other.DataProviderName) &&
                   string.Equals(DataProviderVersion, other.DataProviderVersion) &&
                   string.Equals(AccountName, other.AccountName) &&
                   string.Equals(ActiveHealthID, other.ActiveHealthID) && string.Equals(Model, other.Model) &&
                   string.Equals(Manufacturer, other.Manufacturer) && string.Equals(PlatformID, other.PlatformID);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj))
            {
                return false;
            }
            if (ReferenceEquals(this, obj))
            {
                return true;
            }
            // Requires exactly the same runtime type, so a subclass instance never equals a plain
            // Unit.
            if (obj.GetType() != GetType())
            {
                return false;
            }
            return Equals((Unit) obj);
        }

        public override int GetHashCode()
        {
            // The multiply by 397 overflows freely. It covers the same twelve fields as
            // Equals(Unit), so equal objects hash alike.
            unchecked
            {
                var hashCode = (UnitClassVersion != null ? UnitClassVersion.GetHashCode() : 0);
                hashCode = (hashCode*397) ^ (SerialNumber != null ? SerialNumber.GetHashCode() : 0);
                hashCode = (hashCode*397) ^ (ProductID != null ? ProductID.GetHashCode() : 0);
                hashCode = (hashCode*397) ^ (Uuid != null ? Uuid.GetHashCode() : 0);
                hashCode = (hashCode*397) ^ (EventCountryCode != null ? EventCountryCode.GetHashCode() : 0);
                hashCode = (hashCode*397) ^ (DataProviderName != null ? DataProviderName.GetHashCode() : 0);
                hashCode = (hashCode*397) ^ (DataProviderVersion != null ? DataProviderVersion.GetHashCode() : 0);
                hashCode = (hashCode*397) ^ (AccountName != null ? AccountName.GetHashCode() : 0);
                hashCode = (hashCode*397) ^ (ActiveHealthID != null ? ActiveHealthID.GetHashCode() : 0);
                hashCode = (hashCode*397) ^ (Model != null ? Model.GetHashCode() : 0);
                hashCode = (hashCode*397) ^ (Manufacturer != null ? Manufacturer.GetHashCode() : 0);
                hashCode = (hashCode*397) ^ (PlatformID != null ? PlatformID.GetHashCode() : 0);
                return hashCode;
            }
        }

        /// <summary>
        /// Precedence is Lighthouse, then DORDALIO, then the plain account name. Examples: Lighthouse
        /// with an empty Lighthouse name and ActiveHealth name "Ops" gives "TM - Ops", and with
        /// both empty gives "TM".
        /// </summary>
        protected static string FindAccountName(IAccountNameProvider nameProvider)
        {
            // Holds " - name" or null, never an empty suffix, so the ?? chain below can skip a
            // missing name.
            var activeHealthAccountName = string.IsNullOrEmpty(nameProvider.ActiveHealthAccountName) ? null : $" - {nameProvider.ActiveHealthAccountName}";

            if (nameProvider.LighthouseInstalled)
            {
                var lighthouseAccountName = string.IsNullOrEmpty(nameProvider.LighthouseAccountName) ? null : $" - {nameProvider.LighthouseAccountName}";

                // A non-empty Lighthouse name wins over the ActiveHealth name. A Lighthouse name
                // "East" with ActiveHealth name "Ops" gives "TM - East".
                return $"{LIGHTHOUSE_ACCOUNT_PREFIX}{lighthouseAccountName ?? activeHealthAccountName ?? ""}";
            }

            if (nameProvider.Dordalio)
            {
                // Concatenating with a null suffix still yields "DORDALIO", so this branch always
                // returns at least the prefix.
                return DORDALIO_ACCOUNT_PREFIX + activeHealthAccountName;
            }


            // No prefix applies here. An empty name is returned as an empty string, and only null
            // falls back to the default.
            return nameProvider.ActiveHealthAccountName ?? ACCOUNT_DEFAULT;
        }

        /// <summary>
        /// The WMI UUID is used only if it parses as a GUID and passes the dummy checks. Next comes
        /// the DORDALIO registry value, then the ActiveHealth ID.
        /// </summary>
        private static string FindUuid(string wmiUuid, string activeHealthId)
        {
            // TryParse rejects null and non-GUID text, so those go straight to the fallbacks.
            Guid uuid;
            if (Guid.TryParse(wmiUuid, out uuid) && IsValidUuid(wmiUuid))
            {
                return wmiUuid;
            }

            if (ActiveHealthContext.Instance.IsDordalio)
            {
                try
                {
                    // Reads the 32-bit registry view. Any exception here is swallowed and falls
                    // through to the ActiveHealth ID, as does a key without a UUID value.
                    using (var openBaseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
                    using (var subKey      = openBaseKey.CreateSubKey("Software\\MellaDor\\System Properties"))
                    {
                        // CreateSubKey opens the key and creates it if absent. A non-string UUID
                        // value fails the cast and lands in the catch.
                        return (string) subKey.GetValue("UUID") ?? activeHealthId;
                    }
                }
                catch {}
            }

            return activeHealthId;
        }

        protected static bool IsValidUuid(string uuid)
        {
            // Compared before hyphens are stripped, so only this exact hyphenated form is rejected
            // here.
            if (uuid == "03000200-0400-0500-0006-000700080009")
            {
                return false;
            }

            var dummyString = "1234567890ABCDEF"; //use this string to check for common dummmy UUIDs

            var dummyList = new System.Collections.Generic.List<char>(dummyString.ToCharArray());

            if (string.IsNullOrEmpty(uuid))
            {
                return false;
            }
            else
            {
                // Normalizing lets the checks below match dummyString case-insensitively and find
                // runs that cross a hyphen.
                uuid = uuid.Replace("-", "").ToUpper();
                // Looks for any dummy character other than the first one.
                // "AAAAAAAA-AAAA-AAAA-AAAA-AAAAAAAAAAAA" contains none and is rejected.
                if (uuid.IndexOfAny(dummyList.Where(c => c != uuid[0]).ToArray()) < 0)
                {
                    return false; //check to see if the UUID is nothing but one char repeated
                }
                else
                {
                    var threshold = 3; //threshold for the minimum number of unique chars in the UUID

                    // A UUID can pass the check above and still fail here.
                    // "ABABABAB-ABAB-ABAB-ABAB-ABABABABABAB" contains B but has only 2 distinct
                    // characters.
                    if (new System.Collections.Generic.HashSet<char>(uuid.ToCharArray()).Count <= threshold)
                    {
                        return false; //check to see if the UUID has 3 or fewer unique characters in it
                    }
                    else
                    {
                        var seriesLength = 10; //the minimum length of linear sequence to look for in UUID

                        // Window starts run from 0 to 5. At i = 0 the ascending window is
                        // "1234567890" and the descending one is "FEDCBA0987".
                        for (var i = 0; i < (dummyString.Length - seriesLength); i++)
                        {
                            if (uuid.Contains(dummyString.Substring(i, seriesLength)))
                            {
                                return false; //look for a series of incremental characters in the dummy string
                            }

                            var dummyStringReverse = new string(dummyString.Reverse().ToArray());
                            var dummyStringReverseSubstring = dummyStringReverse.Substring(i, seriesLength);

                            if (uuid.Contains(dummyStringReverseSubstring))
                            {
                                return false; //look for a series of decrementing characters in the dummy string
                            }
                        }

                        var duplicateLength = 12; //the minimum length of duplicate character sequence to look for in UUID

                        // Builds a 12-character run of each of the 16 dummy characters, such as
                        // "000000000000", and rejects a UUID containing any of them.
                        for (var i = 0; i < dummyString.Length; i++)
                        {
                            var duplicateChars = "";
                            for (var j = 0; j < duplicateLength; j++)
                            {
                                duplicateChars += dummyString[i];
                            }

                            if (uuid.Contains(duplicateChars))
                            {
                                return false; //look for series of duplicated characters in the dummy string
                            }
                        }
                    }

                    //if all tests returned false, the UUID passes all dummy checks and is deemed valid
                    return true;
                }
            }
        }

        /// <summary>
        /// Resolving activeHealthId before the WMI UUID matters, because FindUuid falls back to it.
        /// </summary>
        public static Unit CreateDefault()
        {
            var result = new Unit();

            // Fixes the version that ClassVersion reports for freshly built units.
            result.UnitClassVersion = "1.5";
            result.Instance = 1;
            result.DateTime = DateTime.Now;
            result.DataProviderName = ActiveHealthConstants.ApplicationName;
            // Version of the assembly holding Unit, not of the host process.
            result.DataProviderVersion =
                FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).ProductVersion;

            var productId = WmiUtils.GetSingleWmiValue(@"root\wmi:MS_SystemInformation", "SystemSKU");
            // Keeps only the text before the first '#'; "ABC123#XYZ" becomes "ABC123".
            result.ProductID = productId.IndexOf('#') < 0 ? productId : productId.Substring(0, productId.IndexOf('#'));

            result.EventCountryCode = RegionInfo.CurrentRegion.TwoLetterISORegionName;

            result.AccountName = FindAccountName(new DefaultAccountNameProvider());

            var activeHealthId = BaseActiveHealthProperties.ActiveHealthID;

            // With no stored ID, a new uppercase GUID is generated and written through
            // BaseActiveHealthPropertiesIni.
            if (string.IsNullOrEmpty(activeHealthId))
            {
                activeHealthId = Guid.NewGuid().ToString().ToUpper();
                BaseActiveHealthPropertiesIni.ActiveHealthID = activeHealthId;
            }

            result.ActiveHealthID = activeHealthId;

            var computerSystemProductSearcher = new AgentDataQuery("SELECT * FROM Win32_ComputerSystemProduct");
            string wmiUuid = null;
            // Only the first row is read. With no rows, SerialNumber stays null and the null
            // wmiUuid makes FindUuid fall back.
            if(computerSystemProductSearcher.MoveNext())
            {
                result.SerialNumber = computerSystemProductSearcher.ReadString("IdentifyingNumber");
                wmiUuid = computerSystemProductSearcher.ReadString("UUID");
            }

            result.Uuid = FindUuid(wmiUuid, activeHealthId);

            var computerSystemSearcher = new AgentDataQuery("SELECT * FROM Win32_ComputerSystem");
            // With no rows, Model and Manufacturer stay null.
            if (computerSystemSearcher.MoveNext())
            {
                result.Model = computerSystemSearcher.ReadString("Model");
                result.Manufacturer = computerSystemSearcher.ReadString("Manufacturer");
            }
            result.PlatformID = WmiUtils.GetSingleWmiValue(@"root\cimv2:Win32_BaseBoard", "Product");
            // A new value on every call; it is excluded from equality, so it does not make
            // otherwise matching units differ.
            result.CollectionID = Guid.NewGuid().ToString().ToUpper();
            return result;
        }

        #endregion

        #region Internal classes

        /// <summary>
        /// Each property reads the current global state when accessed; nothing is cached.
        /// </summary>
        protected class DefaultAccountNameProvider : IAccountNameProvider
        {
            public string ActiveHealthAccountName
            {
                get { return BaseActiveHealthProperties.AccountName; }
            }

            public string LighthouseAccountName
            {
                get { return LighthouseInformation.AccountName; }
            }

            public bool Dordalio
            {
                get { return ActiveHealthContext.Instance.IsDordalio; }
            }

            public bool LighthouseInstalled
            {
                get { return LighthouseInformation.Installed; }
            }
        }

        /// <summary>
        /// FindAccountName reads its four inputs only through this interface.
        /// </summary>
        protected interface IAccountNameProvider
        {
            string ActiveHealthAccountName { get; }

            string LighthouseAccountName { get; }

            bool Dordalio { get; }

            bool LighthouseInstalled { get; }
        }
        #endregion
    }
}
