/*
 * Holds one time-service sample, serialized under short numeric JSON keys. The constructor starts
 * with the running flag true and every reading null. Equality and the hash code cover every
 * reading and the flag but not DateTime, which lets the agent skip storing a sample that only
 * differs in time.
 */
using System;
using IXVEVO.ActiveHealth.Commons.Objects;
using IXVEVO.ActiveHealth.Commons.Objects.Attributes;
using Newtonsoft.Json;

namespace IXVEVO.ActiveHealth.DataClasses.RealTimeClock
{
    [DataClassKey("7.18")]
    public class RealTimeClockDataClass : DataClass
    {
        public override DateTime DateTime { get; set; }

        public override string ClassVersion
        {
            get { return "1.1"; }
        }

        /// <summary>
        /// Each JSON key is fixed by the attribute, so renaming a property keeps stored state files
        /// readable.
        /// </summary>
        [JsonProperty("1")] public string SyncSource { get; set; }
        [JsonProperty("2")] public int? PhaseOffset { get; set; }
        [JsonProperty("3")] public long? TimeSinceLastGoodSync { get; set; }
        [JsonProperty("4")] public int? LastSyncError { get; set; }
        [JsonProperty("5")] public long? OffsetDelta { get; set; }
        [JsonProperty("6")] public bool W32TimeServiceRunning { get; set; }

        public RealTimeClockDataClass()
        {
            // Only the agent's not-running path sets this to false. A record that is only
            // constructed and never filled therefore reports a running service.
            W32TimeServiceRunning = true;
            SyncSource = null;
            PhaseOffset = null;
            TimeSinceLastGoodSync = null;
            LastSyncError = null;
            OffsetDelta = null;
        }

        #region Equals/hashcode (don't compare datetime)

        protected bool Equals(RealTimeClockDataClass other)
        {
            // On nullable values, == treats two nulls as equal and a null and a value as unequal,
            // so a bare record never equals a filled one.
            return string.Equals(SyncSource, other.SyncSource) && PhaseOffset == other.PhaseOffset && TimeSinceLastGoodSync == other.TimeSinceLastGoodSync && LastSyncError == other.LastSyncError && OffsetDelta == other.OffsetDelta && W32TimeServiceRunning == other.W32TimeServiceRunning;
        }


        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            // The exact type check keeps an instance of a derived class from comparing equal to
            // this one.
            if (obj.GetType() != GetType()) return false;
            return Equals((RealTimeClockDataClass)obj);
        }

        public override int GetHashCode()
        {
            // Unchecked lets the multiply-and-xor wrap on overflow instead of throwing. A null
            // nullable field contributes a hash of 0.
            unchecked
            {
                int hashCode = (SyncSource != null ? SyncSource.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ PhaseOffset.GetHashCode();
                hashCode = (hashCode * 397) ^ TimeSinceLastGoodSync.GetHashCode();
                hashCode = (hashCode * 397) ^ LastSyncError.GetHashCode();
                hashCode = (hashCode * 397) ^ OffsetDelta.GetHashCode();
                hashCode = (hashCode * 397) ^ W32TimeServiceRunning.GetHashCode();
                return hashCode;
            }
        }

        #endregion
    }
}
