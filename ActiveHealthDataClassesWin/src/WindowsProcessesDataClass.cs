/*
 * Holds one Windows process record, written to JSON under the short numeric keys "1" to "39"
 * rather than under the property names. Each of the nine measured metrics is stored three times: a
 * raw value, a Normalized value and a nullable Rank, alongside an overall Score and ScoreRank.
 * ScoredProperties gives reflection handles for the nine raw values, so other code can read them
 * in a loop instead of naming each property. Equals and GetHashCode cover all 39 serialized
 * properties, so two records with the same field values compare equal. IsSystemProcess is derived
 * from Username on every read and is never serialized.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using IXVEVO.ActiveHealth.Commons.Json;
using IXVEVO.ActiveHealth.Commons.Objects;
using IXVEVO.ActiveHealth.Commons.Objects.Attributes;
using Newtonsoft.Json;

namespace IXVEVO.ActiveHealth.DataClasses.WindowsProcesses
{
    [DataClassKey("7.24")]
    public class WindowsProcessesDataClass : DataClass
    {
        /// <summary>
        /// Matched by IsSystemProcess as a case-sensitive prefix of Username, so "NT
        /// AUTHORITY\SYSTEM" counts as a system process but "nt authority\system" does not.
        /// </summary>
        private const string _NT_AUTHORITY = "NT AUTHORITY";

        public override string ClassVersion => "1.1";
        /// <summary>
        /// DateTime has no JsonProperty key and is left out of both Equals and GetHashCode, so two
        /// records that differ only in DateTime compare equal and hash alike.
        /// </summary>
        public override DateTime DateTime { get; set; }

        /// <summary>
        /// The wire name is the key string, not the property name, so renaming a property keeps the
        /// JSON unchanged but changing a key does not.
        /// </summary>
        [JsonProperty("1")]
        public string ImageName { get; set; }

        [JsonProperty("2")]
        public string ProductName { get; set; }

        [JsonProperty("3")]
        public string Description { get; set; }

        [JsonProperty("4")]
        public string Username { get; set; }

        /// <summary>
        /// Unsigned, so GetHashCode casts it to int, and values above int.MaxValue wrap to negative
        /// numbers there.
        /// </summary>
        [JsonProperty("5")]
        public uint BasePriority { get; set; }

        [JsonProperty("6")]
        public string Status { get; set; }

        [JsonProperty("7")]
        public bool Elevated { get; set; }

        /// <summary>
        /// StartTime goes through ActiveHealthDateTimeConverter instead of Newtonsoft's default
        /// date handling.
        /// </summary>
        [JsonProperty("8")]
        [JsonConverter(typeof(ActiveHealthDateTimeConverter))]
        public DateTime StartTime { get; set; }

        [JsonProperty("9")]
        public bool HasWindow { get; set; }

        [JsonProperty("10")]
        public int FormulaVersion { get; set; }

        /// <summary>
        /// Nullable, and the lifted == in Equals treats null and 0 as different, although both hash
        /// to 0.
        /// </summary>
        [JsonProperty("11")]
        public int? ScoreRank { get; set; }

        /// <summary>
        /// Each double in this class that has this attribute is written through
        /// FourDecimalPlacesConverter instead of the default double handling.
        /// </summary>
        [JsonProperty("12")]
        [JsonConverter(typeof(FourDecimalPlacesConverter))]
        public double Score { get; set; }

        [JsonProperty("13")]
        [JsonConverter(typeof(FourDecimalPlacesConverter))]
        public double CpuUsage { get; set; }

        [JsonProperty("14")]
        [JsonConverter(typeof(FourDecimalPlacesConverter))]
        public double CpuUsageNormalized { get; set; }

        /// <summary>
        /// From key 13 onward the keys come in threes per metric (raw, Normalized, Rank), so
        /// CpuUsage uses 13 to 15 and IOReadsBytes uses 37 to 39. A new metric needs three new
        /// keys, an entry in ScoredProperties, and terms in Equals and GetHashCode.
        /// </summary>
        [JsonProperty("15")]
        public int? CpuUsageRank { get; set; }
        [JsonProperty("16")]
        [JsonConverter(typeof(FourDecimalPlacesConverter))]
        public double CpuTime { get; set; }
        [JsonProperty("17")]
        [JsonConverter(typeof(FourDecimalPlacesConverter))]
        public double CpuTimeNormalized { get; set; }
        [JsonProperty("18")]
        public int? CpuTimeRank { get; set; }
        [JsonProperty("19")]
        [JsonConverter(typeof(FourDecimalPlacesConverter))]
        public double MemorySize { get; set; }
        [JsonProperty("20")]
        [JsonConverter(typeof(FourDecimalPlacesConverter))]
        public double MemorySizeNormalized { get; set; }
        [JsonProperty("21")]
        public int? MemorySizeRank { get; set; }
        [JsonProperty("22")]
        [JsonConverter(typeof(FourDecimalPlacesConverter))]
        public double PeakMemory { get; set; }
        [JsonProperty("23")]
        [JsonConverter(typeof(FourDecimalPlacesConverter))]
        public double PeakMemoryNormalized { get; set; }
        [JsonProperty("24")]
        public int? PeakMemoryRank { get; set; }
        [JsonProperty("25")]
        [JsonConverter(typeof(FourDecimalPlacesConverter))]
        public double TimeRunning { get; set; }
        [JsonProperty("26")]
        [JsonConverter(typeof(FourDecimalPlacesConverter))]
        public double TimeRunningNormalized { get; set; }
        [JsonProperty("27")]
        public int? TimeRunningRank { get; set; }
        [JsonProperty("28")]
        [JsonConverter(typeof(FourDecimalPlacesConverter))]
        public double IOWrites { get; set; }
        [JsonProperty("29")]
        [JsonConverter(typeof(FourDecimalPlacesConverter))]
        public double IOWritesNormalized { get; set; }
        [JsonProperty("30")]
        public int? IOWritesRank { get; set; }
        [JsonProperty("31")]
        [JsonConverter(typeof(FourDecimalPlacesConverter))]
        public double IOReads { get; set; }
        [JsonProperty("32")]
        [JsonConverter(typeof(FourDecimalPlacesConverter))]
        public double IOReadsNormalized { get; set; }
        [JsonProperty("33")]
        public int? IOReadsRank { get; set; }
        [JsonProperty("34")]
        [JsonConverter(typeof(FourDecimalPlacesConverter))]
        public double IOWritesBytes { get; set; }
        [JsonProperty("35")]
        [JsonConverter(typeof(FourDecimalPlacesConverter))]
        public double IOWritesBytesNormalized { get; set; }
        [JsonProperty("36")]
        public int? IOWritesBytesRank { get; set; }
        [JsonProperty("37")]
        [JsonConverter(typeof(FourDecimalPlacesConverter))]
        public double IOReadsBytes { get; set; }
        [JsonProperty("38")]
        [JsonConverter(typeof(FourDecimalPlacesConverter))]
        public double IOReadsBytesNormalized { get; set; }
        [JsonProperty("39")]
        public int? IOReadsBytesRank { get; set; }

        /// <summary>
        /// Returns false for a null Username, and JsonIgnore keeps this derived flag out of the
        /// JSON.
        /// </summary>
        [JsonIgnore]
        public bool IsSystemProcess => Username != null && Username.StartsWith(_NT_AUTHORITY);

        /// <summary>
        /// Being expression-bodied, this builds a new list by reflection on every read, so callers
        /// that loop should keep the result. Only the raw values are listed, not the Normalized or
        /// Rank forms. Type.GetProperty returns null for a name that does not match a public
        /// property exactly, so a misspelled name here would put a null into the list instead of
        /// throwing.
        /// </summary>
        public static List<PropertyInfo> ScoredProperties => new string[] {
                "CpuUsage",
                "CpuTime",
                "MemorySize",
                "PeakMemory",
                "TimeRunning",
                "IOWrites",
                "IOReads",
                "IOWritesBytes",
                "IOReadsBytes"
            }
            .Select(propStr => typeof(WindowsProcessesDataClass).GetProperty(propStr))
            .ToList();

        /// <summary>
        /// Has no null check of its own; Equals(object) reaches it only after ruling out null and a
        /// different runtime type. Nullable ranks use lifted ==, so two nulls are equal while null
        /// and 3 are not.
        /// </summary>
        protected bool Equals(WindowsProcessesDataClass other)
        {
            return string.Equals(ImageName, other.ImageName) && string.Equals(ProductName, other.ProductName) && string.Equals(Description, other.Description) && string.Equals(Username, other.Username) && BasePriority == other.BasePriority && string.Equals(Status, other.Status) && Elevated == other.Elevated && StartTime.Equals(other.StartTime) && HasWindow == other.HasWindow && FormulaVersion == other.FormulaVersion && ScoreRank == other.ScoreRank && Score.Equals(other.Score) && CpuUsage.Equals(other.CpuUsage) && CpuUsageNormalized.Equals(other.CpuUsageNormalized) && CpuUsageRank == other.CpuUsageRank && CpuTime.Equals(other.CpuTime) && CpuTimeNormalized.Equals(other.CpuTimeNormalized) && CpuTimeRank == other.CpuTimeRank && MemorySize == other.MemorySize && MemorySizeNormalized.Equals(other.MemorySizeNormalized) && MemorySizeRank == other.MemorySizeRank && PeakMemory == other.PeakMemory && PeakMemoryNormalized.Equals(other.PeakMemoryNormalized) && PeakMemoryRank == other.PeakMemoryRank && TimeRunning.Equals(other.TimeRunning) && TimeRunningNormalized.Equals(other.TimeRunningNormalized) && TimeRunningRank == other.TimeRunningRank && IOWrites == other.IOWrites && IOWritesNormalized.Equals(other.IOWritesNormalized) && IOWritesRank == other.IOWritesRank && IOReads == other.IOReads && IOReadsNormalized.Equals(other.IOReadsNormalized) && IOReadsRank == other.IOReadsRank && IOWritesBytes == other.IOWritesBytes && IOWritesBytesNormalized.Equals(other.IOWritesBytesNormalized) && IOWritesBytesRank == other.IOWritesBytesRank && IOReadsBytes == other.IOReadsBytes && IOReadsBytesNormalized.Equals(other.IOReadsBytesNormalized) && IOReadsBytesRank == other.IOReadsBytesRank;
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            // An exact runtime-type match is required, so an instance of a derived class is never
            // equal to a plain WindowsProcessesDataClass even when all 39 values match.
            if (obj.GetType() != GetType()) return false;
            return Equals((WindowsProcessesDataClass)obj);
        }

        public override int GetHashCode()
        {
            // Multiplying by 397 overflows after only a few fields. Unchecked makes it wrap
            // silently rather than throw, even if the project is built with overflow checking.
            unchecked
            {
                // Folds the fields in the same order as Equals: multiply the running value by 397,
                // then XOR the next field's hash in. A null string adds 0, so a record with a null
                // ImageName starts from 0 and the next step is just ProductName's hash.
                var hashCode = (ImageName != null ? ImageName.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (ProductName != null ? ProductName.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (Description != null ? Description.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (Username != null ? Username.GetHashCode() : 0);
                // The unchecked cast means BasePriority 4294967295 contributes -1.
                hashCode = (hashCode * 397) ^ (int)BasePriority;
                hashCode = (hashCode * 397) ^ (Status != null ? Status.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ Elevated.GetHashCode();
                hashCode = (hashCode * 397) ^ StartTime.GetHashCode();
                hashCode = (hashCode * 397) ^ HasWindow.GetHashCode();
                hashCode = (hashCode * 397) ^ FormulaVersion;
                // A Nullable<int> with a value hashes as that int, so a rank of 0 and a null rank
                // both add 0. They collide here but are still told apart by Equals.
                hashCode = (hashCode * 397) ^ (ScoreRank.HasValue ? ScoreRank.GetHashCode() : 0);
                // Equal doubles give equal hashes, which keeps this consistent with Score.Equals
                // above.
                hashCode = (hashCode * 397) ^ Score.GetHashCode();
                hashCode = (hashCode * 397) ^ CpuUsage.GetHashCode();
                hashCode = (hashCode * 397) ^ CpuUsageNormalized.GetHashCode();
                hashCode = (hashCode * 397) ^ (CpuUsageRank.HasValue ? CpuUsageRank.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ CpuTime.GetHashCode();
                hashCode = (hashCode * 397) ^ CpuTimeNormalized.GetHashCode();
                hashCode = (hashCode * 397) ^ (CpuTimeRank.HasValue ? CpuTimeRank.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ MemorySize.GetHashCode();
                hashCode = (hashCode * 397) ^ MemorySizeNormalized.GetHashCode();
                hashCode = (hashCode * 397) ^ (MemorySizeRank.HasValue ? MemorySizeRank.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ PeakMemory.GetHashCode();
                hashCode = (hashCode * 397) ^ PeakMemoryNormalized.GetHashCode();
                hashCode = (hashCode * 397) ^ (PeakMemoryRank.HasValue ? PeakMemoryRank.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ TimeRunning.GetHashCode();
                hashCode = (hashCode * 397) ^ TimeRunningNormalized.GetHashCode();
                hashCode = (hashCode * 397) ^ (TimeRunningRank.HasValue ? TimeRunningRank.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ IOWrites.GetHashCode();
                hashCode = (hashCode * 397) ^ IOWritesNormalized.GetHashCode();
                hashCode = (hashCode * 397) ^ (IOWritesRank.HasValue ? IOWritesRank.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ IOReads.GetHashCode();
                hashCode = (hashCode * 397) ^ IOReadsNormalized.GetHashCode();
                hashCode = (hashCode * 397) ^ (IOReadsRank.HasValue ? IOReadsRank.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ IOWritesBytes.GetHashCode();
                hashCode = (hashCode * 397) ^ IOWritesBytesNormalized.GetHashCode();
                hashCode = (hashCode * 397) ^ (IOWritesBytesRank.HasValue ? IOWritesBytesRank.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ IOReadsBytes.GetHashCode();
                hashCode = (hashCode * 397) ^ IOReadsBytesNormalized.GetHashCode();
                hashCode = (hashCode * 397) ^ (IOReadsBytesRank.HasValue ? IOReadsBytesRank.GetHashCode() : 0);
                // Every property has a public setter, so changing any of the 39 serialized fields
                // after the object is stored in a hash-based collection changes this value.
                // Lookups for that object can then fail.
                return hashCode;
            }
        }
    }
}
