using System;
using IXVEVO.ActiveHealth.Commons.Json;
using Newtonsoft.Json;

namespace IXVEVO.ActiveHealth.Commons.Objects
{
    /// <summary>
    /// One record of collected data. The subclasses give their fields numeric JSON keys; the keys
    /// here are the ones every record shares.
    /// </summary>
    public abstract class DataClass
    {
        [JsonProperty("V")]
        public abstract string ClassVersion { get; }

        [JsonProperty("DT")]
        [JsonConverter(typeof(ActiveHealthDateTimeConverter))]
        public abstract DateTime DateTime { get; set; }

        /// <summary>
        /// Which of several records of one collection this is.
        /// </summary>
        [JsonProperty("I")]
        public int Instance { get; set; }
    }
}
