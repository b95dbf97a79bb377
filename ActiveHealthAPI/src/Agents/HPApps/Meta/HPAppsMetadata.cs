/*
 * Holds app metadata in memory. Each app maps data-class keys to that class's metadata, and each
 * class maps version strings to its list of fields.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace IXVEVO.ActiveHealth.API.Agents.HPApps.Meta
{
    internal class HPAppDataClassMetadata
    {
        public HPAppDataClassMetadata()
        {
            // Starts empty, so versions can be added without a null check.
            FieldsByVersion = new Dictionary<string, List<HPAppFieldMetadata>>();
        }

        internal string Key { get; set; }
        internal string Name { get; set; }
        internal Dictionary<String, List<HPAppFieldMetadata>> FieldsByVersion { get; set; }
    }

    /// <summary>
    /// Describes one field, read from JSON under the id, name, type and nullable keys.
    /// </summary>
    internal class HPAppFieldMetadata
    {
        [JsonProperty("id")]
        public string ID { get; set; }
        [JsonProperty("name")]
        public string Name { get; set; }
        [JsonProperty("type")]
        public string Type { get; set; }
        [JsonProperty("nullable")]
        public bool Nullable { get; set; }
    }   

    internal class HPAppMetadata
    {
        internal HPAppMetadata()
        {
            DataClasses = new Dictionary<string, HPAppDataClassMetadata>();
        }
        internal string AppName { get; set; }
        internal string HistoryFileName
        {
            get
            {
                // For an AppName of X this gives HPApp-X. A null AppName gives HPApp- because
                // concatenation treats null as empty.
                return "HPApp-" + AppName;
            }
        }
        internal Dictionary<string, HPAppDataClassMetadata> DataClasses { get; set; }
    }
}
