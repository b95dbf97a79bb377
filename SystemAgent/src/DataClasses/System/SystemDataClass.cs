/*
 * Holds one system snapshot, serialized to JSON under short numeric keys, with value equality over
 * its hardware fields. The agent uses that equality to decide whether a new snapshot should be
 * sent. Equals and GetHashCode cover the same fields, and both leave out the DateTime timestamp,
 * so two snapshots taken at different times but describing the same machine compare equal.
 */
using IXVEVO.ActiveHealth.Commons.Json;
using IXVEVO.ActiveHealth.Commons.Objects;
using IXVEVO.ActiveHealth.Commons.Objects.Attributes;
using Newtonsoft.Json;

namespace IXVEVO.ActiveHealth.DataClasses.System
{
    [DataClassKey("7.6")]
    public class SystemDataClass : DataClass
    {
        public override string ClassVersion
        {
            get { return "1.5"; }
        }

        /// <summary>
        /// Left out of Equals, GetHashCode and ToString, so changing only this value never makes
        /// two snapshots differ.
        /// </summary>
        public override global::System.DateTime DateTime
        {
            get;
            set;
        }

        /// <summary>
        /// Each property is written under the numeric key given here rather than under its name, so
        /// a property can be renamed without changing the stored JSON, but changing a key makes
        /// older state files no longer match it.
        /// </summary>
        [JsonProperty("2")]
        public string Name
        {
            get;
            set;
        }

        [JsonProperty("3")]
        public string Manufacturer
        {
            get;
            set;
        }

        [JsonProperty("4")]
        public string Model
        {
            get;
            set;
        }

        [JsonProperty("5")]
        public string Type
        {
            get;
            set;
        }

        [JsonProperty("6")]
        public int Processors
        {
            get;
            set;
        }

        /// <summary>
        /// Nullable dates pass through a custom converter; two null values compare equal in Equals.
        /// </summary>
        [JsonProperty("7"), JsonConverter(typeof(ActiveHealthDateTimeConverter))]
        public global::System.DateTime? MfgDate
        {
            get;
            set;
        }

        [JsonProperty("8")]
        public string Processor1
        {
            get;
            set;
        }

        [JsonProperty("9")]
        public string Processor2
        {
            get;
            set;
        }

        [JsonProperty("10")]
        public string PlatformID
        {
            get;
            set;
        }

        [JsonProperty("11")]
        public string CTNumber
        {
            get;
            set;
        }

        [JsonProperty("12"), JsonConverter(typeof(ActiveHealthDateTimeConverter))]
        public global::System.DateTime? BornOnDate
        {
            get;
            set;
        }

        [JsonProperty("13")]
        public string CTAssembly
        {
            get;
            set;
        }

        [JsonProperty("14")]
        public string CTRevision
        {
            get;
            set;
        }

        [JsonProperty("15")]
        public string CTSupplier
        {
            get;
            set;
        }

        /// <summary>
        /// Unlike the other dates this one is not nullable, so an unset value stays at
        /// DateTime.MinValue and still takes part in equality.
        /// </summary>
        [JsonProperty("16"), JsonConverter(typeof(ActiveHealthDateTimeConverter))]
        public global::System.DateTime CTMfgWeek
        {
            get;
            set;
        }

        /// <summary>
        /// Used for debug logging; it omits MfgDate, BornOnDate and both processor names, so two
        /// snapshots with the same text can still be unequal.
        /// </summary>
        public override string ToString()
        {
            return ClassVersion + "; " + Name + "; " + Manufacturer + "; " + Model + "; "
                + Type + "; " + Processors + "; " + PlatformID + "; " + CTNumber + "; " + CTAssembly + "; "
                + CTRevision + "; " + CTSupplier + "; " + CTMfgWeek;
        }

        /// <summary>
        /// Compares every field except DateTime; other must not be null, which the public overload
        /// checks before calling it.
        /// </summary>
        protected bool Equals(SystemDataClass other)
        {
            return string.Equals(Name, other.Name)
                && string.Equals(Manufacturer, other.Manufacturer)
                && string.Equals(Model, other.Model)
                && string.Equals(Type, other.Type)
                && Processors == other.Processors
                && MfgDate.Equals(other.MfgDate)
                && string.Equals(Processor1, other.Processor1)
                && string.Equals(Processor2, other.Processor2)
                && string.Equals(PlatformID, other.PlatformID)
                && string.Equals(CTNumber, other.CTNumber)
                && BornOnDate.Equals(other.BornOnDate)
                && string.Equals(CTAssembly, other.CTAssembly)
                && string.Equals(CTRevision, other.CTRevision)
                && string.Equals(CTSupplier, other.CTSupplier)
                && CTMfgWeek.Equals(other.CTMfgWeek);
        }

        /// <summary>
        /// Requires the exact same runtime type, so an instance of a derived type never equals a
        /// plain SystemDataClass, even with identical fields.
        /// </summary>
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
            if (obj.GetType() != this.GetType())
            {
                return false;
            }
            return Equals((SystemDataClass)obj);
        }

        /// <summary>
        /// Folds the same fields Equals uses, so equal snapshots always give equal hashes; null
        /// strings contribute 0, and unchecked lets the multiply-by-397 steps wrap around instead
        /// of throwing on overflow.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked
            {
                int hashCode = (Name != null ? Name.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (Manufacturer != null ? Manufacturer.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (Model != null ? Model.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (Type != null ? Type.GetHashCode() : 0);
                // The int count is mixed in directly, with no separate hash call.
                hashCode = (hashCode * 397) ^ Processors;
                hashCode = (hashCode * 397) ^ MfgDate.GetHashCode();
                hashCode = (hashCode * 397) ^ (Processor1 != null ? Processor1.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (Processor2 != null ? Processor2.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (PlatformID != null ? PlatformID.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (CTNumber != null ? CTNumber.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ BornOnDate.GetHashCode();
                hashCode = (hashCode * 397) ^ (CTAssembly != null ? CTAssembly.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (CTRevision != null ? CTRevision.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (CTSupplier != null ? CTSupplier.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ CTMfgWeek.GetHashCode();
                return hashCode;
            }
        }
    }
}
