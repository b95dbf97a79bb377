using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using IXVEVO.ActiveHealth.Commons.Interfaces;
using IXVEVO.ActiveHealth.Commons.Objects;
using IXVEVO.ActiveHealth.Commons.Objects.Attributes;
using Newtonsoft.Json;

namespace IXVEVO.ActiveHealth.API.DataGeneration
{
    /// <summary>
    /// One batch file: the unit the data was collected on, and the data classes grouped by their
    /// key (the DataClassKey of their type, or the key a record overrides it with).
    /// </summary>
    public class Event
    {
        [JsonProperty("Unit")]
        public Unit Unit { get; set; }

        [JsonIgnore]
        public List<DataClass> DataClasses { get; set; }

        [JsonProperty("DataClasses")]
        private Dictionary<string, List<DataClass>> DataClassesByKey
        {
            get { return DataClasses.GroupBy(KeyOf).ToDictionary(group => group.Key, group => group.ToList()); }
        }

        private static string KeyOf(DataClass dataClass)
        {
            var overrider = dataClass as IDataClassKeyOverrider;
            return overrider != null ? overrider.Key : dataClass.GetType().GetCustomAttribute<DataClassKeyAttribute>().Key;
        }
    }
}
