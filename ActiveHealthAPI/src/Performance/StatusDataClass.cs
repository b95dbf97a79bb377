/*
 * Holds one status snapshot: the sizes of four folders, how many agents ran and their elapsed
 * time, and optional peak and average CPU, memory and IO figures. It derives from DataClass and is
 * tagged with the key "7.23". Newtonsoft.Json writes each measured property under a short numeric
 * name. Equals and GetHashCode both use the same fourteen measured properties and ignore DateTime
 * and ClassVersion, so equal snapshots hash alike.
 */
using System;
using IXVEVO.ActiveHealth.Commons.Objects;
using IXVEVO.ActiveHealth.Commons.Objects.Attributes;
using Newtonsoft.Json;

namespace IXVEVO.ActiveHealth.API.Performance
{
  [DataClassKey("7.23")]
    public class StatusDataClass : DataClass
    {
        public override String ClassVersion
        {
            get
            {
                return "1.0";
            }
        }

        public override DateTime DateTime { get; set; }

        /// <summary>
        /// The numeric JSON names, not the C# property names, appear in serialized output, so
        /// changing one of these strings changes the field name written and read.
        /// </summary>
        [JsonProperty("1")]
        public double ProgramDataFolderSize { get; set; }  
        
        [JsonProperty("2")]
        public double TransferInterfaceFolderSize { get; set; }

        [JsonProperty("3")]
        public double HistoryFolderSize { get; set; }

        [JsonProperty("4")]
        public double LogsFolderSize { get; set; }

        [JsonProperty("5")]
        public int AgentsRun { get; set; }

        [JsonProperty("6")]
        public long AgentsElapsedTime { get; set; }

        /// <summary>
        /// These nullable figures may be left null; two nulls compare equal in Equals.
        /// </summary>
        [JsonProperty("7")]
        public Double? PeakCpuUsage { get; set; }

        [JsonProperty("8")]
        public Double? AverageCpuUsage { get; set; }

        [JsonProperty("9")]
        public Double? PeakMemoryUsage { get; set; }

        [JsonProperty("10")]
        public Double? AverageMemoryUsage { get; set; }

        [JsonProperty("11")]
        public Double? PeakIORead { get; set; }

        [JsonProperty("12")]
        public Double? AverageIORead { get; set; }

        [JsonProperty("13")]
        public Double? PeakIOWrite { get; set; }

        [JsonProperty("14")]
        public Double? AverageIOWrite { get; set; }

        public override string ToString()
        {
            // Only some fields are printed: DateTime, PeakCpuUsage, AverageMemoryUsage, PeakIORead
            // and PeakIOWrite are left out, and a null value becomes an empty string between
            // commas.
            return ClassVersion + ", " +
                ProgramDataFolderSize + ", " + 
                TransferInterfaceFolderSize + ", " +
                HistoryFolderSize + ", " +
                LogsFolderSize + ", " +
                AgentsRun + ", " +
                AgentsElapsedTime + ", " + 
                PeakMemoryUsage + ", " + 
                AverageCpuUsage + ", " + 
                AverageIORead + ", " +
                AverageIOWrite;
        }

        protected bool Equals(StatusDataClass other)
        {
            // Equals is used on the double values rather than ==, so two NaN values still count as
            // equal, which keeps this in line with GetHashCode.
            return AgentsElapsedTime == other.AgentsElapsedTime && AgentsRun == other.AgentsRun && AverageCpuUsage.Equals(other.AverageCpuUsage) && AverageIORead.Equals(other.AverageIORead) && AverageIOWrite.Equals(other.AverageIOWrite) && AverageMemoryUsage.Equals(other.AverageMemoryUsage) && HistoryFolderSize.Equals(other.HistoryFolderSize) && LogsFolderSize.Equals(other.LogsFolderSize) && PeakCpuUsage.Equals(other.PeakCpuUsage) && PeakIORead.Equals(other.PeakIORead) && PeakIOWrite.Equals(other.PeakIOWrite) && PeakMemoryUsage.Equals(other.PeakMemoryUsage) && ProgramDataFolderSize.Equals(other.ProgramDataFolderSize) && TransferInterfaceFolderSize.Equals(other.TransferInterfaceFolderSize);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            // The exact-type check means a subclass instance never equals a StatusDataClass, so
            // a.Equals(b) and b.Equals(a) always agree.
            if (obj.GetType() != this.GetType()) return false;
            return Equals((StatusDataClass) obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Each step multiplies the running hash by 397 and XORs in the next field;
                // unchecked lets the multiplication wrap on overflow instead of throwing.
                int hashCode = ProgramDataFolderSize.GetHashCode();
                hashCode = (hashCode*397) ^ TransferInterfaceFolderSize.GetHashCode();
                hashCode = (hashCode*397) ^ HistoryFolderSize.GetHashCode();
                hashCode = (hashCode*397) ^ LogsFolderSize.GetHashCode();
                // An int is its own hash, so AgentsRun is mixed in directly.
                hashCode = (hashCode*397) ^ AgentsRun;
                hashCode = (hashCode*397) ^ AgentsElapsedTime.GetHashCode();
                // A null nullable value hashes as 0, matching its equality with another null.
                hashCode = (hashCode*397) ^ PeakCpuUsage.GetHashCode();
                hashCode = (hashCode*397) ^ AverageCpuUsage.GetHashCode();
                hashCode = (hashCode*397) ^ PeakMemoryUsage.GetHashCode();
                hashCode = (hashCode*397) ^ AverageMemoryUsage.GetHashCode();
                hashCode = (hashCode*397) ^ PeakIORead.GetHashCode();
                hashCode = (hashCode*397) ^ AverageIORead.GetHashCode();
                hashCode = (hashCode*397) ^ PeakIOWrite.GetHashCode();
                hashCode = (hashCode * 397) ^ AverageIOWrite.GetHashCode();
                return hashCode;
            }
        }
    }
}
