/*
 * Holds one Plug and Play device record built by the agent and read from or written to JSON under
 * the numeric property names "2" to "7". ID mirrors the PnP device ID and is not serialized.
 * Equality and hashing use the six numbered fields but not DateTime, so two readings of an
 * unchanged device compare equal whenever they were taken.
 */
using System;
using IXVEVO.ActiveHealth.Commons.Interfaces;
using IXVEVO.ActiveHealth.Commons.Objects.Attributes;
using Newtonsoft.Json;
using IXVEVO.ActiveHealth.Commons.Objects;

namespace IXVEVO.ActiveHealth.DataClasses.PnPDevice
{
    [DataClassKey("7.3")]
    public class PnPDeviceDataClass : DataClass, IDetectable
    {
        public override DateTime DateTime { get; set; }

        public override string ClassVersion { get { return "1.2"; } }

        #region Supported Properties

        /// <summary>
        /// Only returns DevicePnPID and is left out of the JSON, so the ID is not stored twice.
        /// </summary>
        [JsonIgnore]
        public string ID
        {
            get { return DevicePnPID; }
        }

        [JsonProperty("2")]
        public string Detected { get; set; }

        [JsonProperty("3")]
        public string DeviceName { get; set; }

        [JsonProperty("4")]
        public string DevicePnPID { get; set; }

        [JsonProperty("5")]
        public string DeviceService { get; set; }

        /// <summary>
        /// Holds the raw ConfigManagerErrorCode number read from WMI.
        /// </summary>
        [JsonProperty("6")]
        public int DeviceConfigurationError { get; set; }

        /// <summary>
        /// Null when the WMI status was missing or not in the agent's accepted list.
        /// </summary>
        [JsonProperty("7")]
        public string DeviceStatus { get; set; }

        #endregion

        public override string ToString()
        {
            // Joins the class version and fields in declaration order with "; ", for example "1.2;
            // " followed by Detected. A null string shows as nothing between separators.
            return ClassVersion + "; " + Detected + "; " +
                   DeviceName + "; " + DevicePnPID + "; " +
                   DeviceService + "; " + DeviceConfigurationError + "; " +
                   DeviceStatus;
        }

        protected bool Equals(PnPDeviceDataClass other)
        {
            // string.Equals compares ordinally and case-sensitively, and two nulls count as equal.
            // DateTime is excluded. The caller must pass a non-null other.
            return string.Equals(Detected, other.Detected) && string.Equals(DeviceName, other.DeviceName) &&
                   string.Equals(DevicePnPID, other.DevicePnPID) && string.Equals(DeviceService, other.DeviceService) &&
                   DeviceConfigurationError == other.DeviceConfigurationError && string.Equals(DeviceStatus, other.DeviceStatus);
        }
        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            // Requires an exact type match, so a subclass instance never equals a base instance.
            if (obj.GetType() != GetType()) return false;
            return Equals((PnPDeviceDataClass)obj);
        }

        public override int GetHashCode()
        {
            // unchecked lets the multiply-by-397 chain wrap around instead of throwing. Each null
            // string contributes 0, and the fields match those used in Equals, so equal objects
            // hash the same.
            unchecked
            {
                var hashCode = Detected != null ? Detected.GetHashCode() : 0;
                hashCode = (hashCode * 397) ^ (DeviceName != null ? DeviceName.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (DevicePnPID != null ? DevicePnPID.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (DeviceService != null ? DeviceService.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ DeviceConfigurationError;
                hashCode = (hashCode * 397) ^ (DeviceStatus != null ? DeviceStatus.GetHashCode() : 0);
                return hashCode;
            }
        }
    }
}
