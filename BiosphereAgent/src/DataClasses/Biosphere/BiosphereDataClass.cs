using System;
using IXVEVO.ActiveHealth.Commons.Objects.Attributes;
using Newtonsoft.Json;

namespace IXVEVO.ActiveHealth.DataClasses.Biosphere
{
    /// <summary>
    /// Biosphere data class.
    /// </summary>
    [DataClassKey("7.5")]
    public class BiosphereDataClass : Commons.Objects.DataClass
    {
        /// <summary>
        /// ClassVersion is used by the web interface.
        /// </summary>
        public override string ClassVersion { get { return "1.1"; } }

        /// <summary>
        /// DateTime of the issue is written to the log file in this format.
        /// </summary>
        public override DateTime DateTime { get; set; }

        /// <summary>
        /// The message is added to keep compatibility
        /// </summary>
        [JsonProperty("1")]
        public int MessageNumber { get; set; }
            
        /// <summary>
        /// The message is added to keep compatibility.
        /// </summary>
        [JsonProperty("2")]
        public string DateTimeAccuracy { get; set; }

        /// <summary>
        /// The message is added to keep compatibility.
        /// </summary>
        [JsonProperty("3")]
        public string SystemState { get; set; }

        /// <summary>
        /// Human readable source of the associated system message.
        /// </summary>
        [JsonProperty("4")]
        public string Source { get; set; }

        /// <summary>
        /// Event id of the operating system event as defined in the BIOS Event Table.
        /// </summary>
        [JsonProperty("5")]
        public long BSEventID { get; set; }
                        
        /// <summary>
        /// Description of the event.
        /// </summary>
        [JsonProperty("6")]
        public string Description { get; set; }
        
        /// <summary>
        /// DateTime is left out, so two entries that differ only in timestamp compare as equal.
        /// </summary>
        protected bool Equals(BiosphereDataClass other)
        {
            return MessageNumber == other.MessageNumber && 
                   string.Equals(DateTimeAccuracy, other.DateTimeAccuracy) 
                   && string.Equals(SystemState, other.SystemState) 
                   && string.Equals(Source, other.Source)
                   && BSEventID == other.BSEventID
                   && string.Equals(Description, other.Description);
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
            // Comparing exact runtime types means a subclass instance is never equal to a base
            // instance, even when all fields match.
            if (obj.GetType() != this.GetType())
            {
                return false;
            }
            return Equals((BiosphereDataClass)obj);
        }

        public override int GetHashCode()
        {
            // Multiplying by 397 and combining with XOR is allowed to overflow and wrap; unchecked
            // keeps this from throwing in a checked build.
            unchecked
            {
                // Null strings contribute 0, which matches how string.Equals treats two nulls as
                // equal.
                int hashCode = MessageNumber;
                hashCode = (hashCode * 397) ^ (DateTimeAccuracy != null ? DateTimeAccuracy.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (SystemState != null ? SystemState.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (Source != null ? Source.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ BSEventID.GetHashCode();
                hashCode = (hashCode * 397) ^ (Description != null ? Description.GetHashCode() : 0);
                return hashCode;
            }
        }
    }
}
