/*
 * Maps an application session record to JSON using short keys in place of property names.
 */
using IXVEVO.ActiveHealth.Commons.Json;
using Newtonsoft.Json;
using System;

namespace IXVEVO.ActiveHealth.API.Agents.HPApps
{
    public class AppSession
    {
        [JsonProperty("V")]
        public String Version { get; set; }

        /// <summary>
        /// Reads and writes this date through ActiveHealthDateTimeConverter rather than default
        /// date handling.
        /// </summary>
        [JsonProperty("DT")]
        [JsonConverter(typeof(ActiveHealthDateTimeConverter))]
        public DateTime Date { get; set; }

        [JsonProperty("1")]
        public string ApplicationName { get; set; }

        [JsonProperty("2")]
        public String SessionGuid { get; set; }

        [JsonProperty("3")]
        public int SessionLength { get; set; }
    }
}
