using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace IXVEVO.ActiveHealth.Agents.Biosphere
{
    /// <summary>
    /// Datastructure for CASL Embedded Controller Audit Log.
    /// </summary>
    public class BiosphereCaslLog
    {
        /// <summary>
        /// Version of the JSON audit log.
        /// </summary>
        [JsonProperty("version")]
        public string Version { get; set; }

        /// <summary>
        /// List of log entries.
        /// </summary>
        [JsonProperty("log_entries")]
        public List<BiosphereCaslLogEntry> Entries { get; set; }

        /// <summary>
        /// Datastructure for CASL Embedded Controller Audit Log entries.
        /// </summary>
        public class BiosphereCaslLogEntry
        {
            /// <summary>
            /// Message id of the associated Embedded Controller
            /// </summary>
            [JsonProperty("id")]
            public long ID { get; set; }

            /// <summary>
            /// Status 
            /// </summary>
            [JsonProperty("status")]
            public string Status { get; set; }

            /// <summary>
            /// Date of log entry 
            /// </summary>
            [JsonProperty("timestamp")]
            [JsonConverter(typeof(BiosphereDateTimeConverter))]
            public DateTime? Timestamp { get; set; }

            /// <summary>
            /// Timestamp accuracy.
            /// </summary>
            [JsonProperty("timestamp_accuracy")]
            public string TimestampAccuracy { get; set; }

            /// <summary>
            /// -/-
            /// </summary>
            [JsonProperty("system_state")]
            public string SystemState { get; set; }

            /// <summary>
            /// -/-
            /// </summary>
            [JsonProperty("msgnum")]
            public int MsgNum { get; set; }

            /// <summary>
            /// Human readable source of the associated system message.
            /// </summary>
            [JsonProperty("source")]
            public string Source { get; set; }

            /// <summary>
            /// Event id of the operating system event as defined in the BIOS Event Table.
            /// </summary>
            [JsonProperty("event_id")]
            public long EventID { get; set; }

            /// <summary>
            /// Description of the event.
            /// </summary>
            [JsonProperty("description")]
            public string Description { get; set; }

            /// <summary>
            /// Severity level of the operating system event.
            /// </summary>
            [JsonProperty("severity")]
            public string Severity { get; set; }
        }
    }
}
