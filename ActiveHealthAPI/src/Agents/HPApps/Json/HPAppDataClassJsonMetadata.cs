/*
 * Holds one data class's metadata as read from JSON, with the name, id, version and fields keys
 * mapped onto these properties.
 */
using IXVEVO.ActiveHealth.API.Agents.HPApps.Meta;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace IXVEVO.ActiveHealth.API.Agents.HPApps.Json
{
    internal class HPAppDataClassJsonMetadata
    {
        [JsonProperty("name")]
        internal string Name { get; set; }
        /// <summary>
        /// The JSON key is id, while the property is named Key.
        /// </summary>
        [JsonProperty("id")]
        internal string Key { get; set; }
        [JsonProperty("version")]
        internal string Version { get; set; }
        [JsonProperty("fields")]
        internal List<HPAppFieldMetadata> Fields { get; set; }
    }
}
