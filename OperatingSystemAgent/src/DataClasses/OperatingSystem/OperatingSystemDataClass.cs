using System;
using IXVEVO.ActiveHealth.Commons.Objects;
using IXVEVO.ActiveHealth.Commons.Objects.Attributes;
using Newtonsoft.Json;

namespace IXVEVO.ActiveHealth.DataClasses.OperatingSystem
{
    /// <summary>
    /// The key and the JsonProperty names form the stored format. Changing them stops earlier saved
    /// state from mapping onto these properties.
    /// </summary>
    [DataClassKey("7.7")]
    public class OperatingSystemDataClass : DataClass
    {
        public override string ClassVersion => "1.5";
        public override DateTime DateTime { get; set; }

        /// <summary>
        ///     The Manufacturer property indicates the manufacturer of the operating system.
        /// </summary>
        [JsonProperty("2")]
        public string Manufacturer { get; set; }

        /// <summary>
        ///     The Name property indicates the operating system name.
        /// </summary>
        [JsonProperty("3")]
        public string Name { get; set; }

        /// <summary>
        ///     The Version property indicates the operating system's version number.
        /// </summary>
        [JsonProperty("4")]
        public string Version { get; set; }

        /// <summary>
        ///     The Locale property indicates the language identifier used by the operating system.
        /// </summary>
        [JsonProperty("5")]
        public int Locale { get; set; }

        /// <summary>
        ///     The CurrentTimeZone property indicates the number of minutes the operating system is offset from Greenwich
        ///     Mean Time (GMT). The number is either positive or negative.
        /// </summary>
        [JsonProperty("6")]

        public int TimeZone { get; set; }

        /// <summary>
        ///     BootDevice is the device the operating system boots from.
        /// </summary>
        [JsonProperty("7")]
        public string BootDevice { get; set; }

        [JsonProperty("9")]
        public string LatestDotNetVersion { get; set; }

        public override string ToString()
        {
            return $"{Manufacturer}; {Name}; {Version}; {Locale}; {TimeZone}; {BootDevice}; {LatestDotNetVersion}";
        }

        /// <summary>
        /// Compares every field except DateTime, which lets the agent skip unchanged readings.
        /// Strings match by ordinal, case-sensitive comparison, and two nulls match.
        /// </summary>
        protected bool Equals(OperatingSystemDataClass other)
        {
            return string.Equals(Manufacturer, other.Manufacturer) && string.Equals(Name, other.Name) &&
                   string.Equals(Version, other.Version) &&
                   Locale == other.Locale && TimeZone == other.TimeZone &&
                   string.Equals(BootDevice, other.BootDevice) &&
                   string.Equals(LatestDotNetVersion, other.LatestDotNetVersion);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            // Requires an exact type match, so an instance of a derived type never equals an
            // instance of this one.
            if (obj.GetType() != GetType()) return false;
            return Equals((OperatingSystemDataClass) obj);
        }

        /// <summary>
        /// Uses the same fields as Equals and leaves out DateTime, so equal objects hash alike.
        /// Null strings count as 0.
        /// </summary>
        public override int GetHashCode()
        {
            // Multiplying by 397 may overflow, and unchecked lets it wrap instead of throwing in a
            // checked build.
            unchecked
            {
                var hashCode = Manufacturer != null ? Manufacturer.GetHashCode() : 0;
                hashCode = (hashCode*397) ^ (Name != null ? Name.GetHashCode() : 0);
                hashCode = (hashCode*397) ^ (Version != null ? Version.GetHashCode() : 0);
                hashCode = (hashCode*397) ^ Locale;
                hashCode = (hashCode*397) ^ TimeZone;
                hashCode = (hashCode*397) ^ (BootDevice != null ? BootDevice.GetHashCode() : 0);
                hashCode = (hashCode*397) ^ (LatestDotNetVersion != null ? LatestDotNetVersion.GetHashCode() : 0);
                return hashCode;
            }
        }
    }
}
