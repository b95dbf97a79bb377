/*
 * Holds one memory sample and defines how it is printed and compared. Properties are serialized
 * under short numeric JSON names. Equality and hashing cover the five counters and the page-file
 * name but not the timestamp, so two samples taken at different times with identical readings
 * compare equal.
 */
using IXVEVO.ActiveHealth.Commons.Objects;
using IXVEVO.ActiveHealth.Commons.Objects.Attributes;
using Newtonsoft.Json;

namespace IXVEVO.ActiveHealth.DataClasses.Memory
{
    [DataClassKey("7.8")]
    public class MemoryDataClass : DataClass
    {
        /// <inheritdoc />
        public override string ClassVersion
        {
            get { return "1.2"; }
        }

        /// <inheritdoc />
        public override System.DateTime DateTime { get; set; }

        /// <summary>
        /// The number is the serialized key, so renaming the property leaves the output unchanged,
        /// while changing the number changes the format.
        /// </summary>
        [JsonProperty("3")]
        public long TotalPhysical { get; set; }

        [JsonProperty("4")]
        public long FreePhysical { get; set; }

        [JsonProperty("5")]
        public long TotalVirtual { get; set; }

        [JsonProperty("6")]
        public long FreeVirtual { get; set; }

        [JsonProperty("7")]
        public long PageFileSpace { get; set; }

        [JsonProperty("8")]
        public string PageFile { get; set; }

        public override string ToString()
        {
            // The values appear in declaration order, without the timestamp.
            return ClassVersion + ", " + TotalPhysical + ", " + FreePhysical + ", "
                   + TotalVirtual + ", " + FreeVirtual + ", " + PageFileSpace + ", " + PageFile;
        }

        protected bool Equals(MemoryDataClass other)
        {
            // string.Equals treats two null page-file names as equal.
            return TotalPhysical == other.TotalPhysical && FreePhysical == other.FreePhysical && TotalVirtual == other.TotalVirtual && FreeVirtual == other.FreeVirtual && PageFileSpace == other.PageFileSpace && string.Equals(PageFile, other.PageFile);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            // This requires an exact type match, so a subclass instance never equals a plain
            // MemoryDataClass.
            if (obj.GetType() != GetType()) return false;
            return Equals((MemoryDataClass) obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Multiplying by 397 before each XOR makes field order matter, so swapped values
                // usually hash differently. The unchecked block lets overflow wrap instead of
                // throwing.
                int hashCode = TotalPhysical.GetHashCode();
                hashCode = (hashCode*397) ^ FreePhysical.GetHashCode();
                hashCode = (hashCode*397) ^ TotalVirtual.GetHashCode();
                hashCode = (hashCode*397) ^ FreeVirtual.GetHashCode();
                hashCode = (hashCode*397) ^ PageFileSpace.GetHashCode();
                hashCode = (hashCode*397) ^ (PageFile != null ? PageFile.GetHashCode() : 0);
                return hashCode;
            }
        }
    }
}
