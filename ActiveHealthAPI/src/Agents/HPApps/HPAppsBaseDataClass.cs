using IXVEVO.ActiveHealth.Commons.Interfaces;
using IXVEVO.ActiveHealth.Commons.Objects;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace IXVEVO.ActiveHealth.API.Agents.HPApps
{
    /// <summary>
    /// this class is used to have a strongly typed baseline. 
    /// I can't do much because there's no way to set this object
    /// for an interface that is an implementation of IDataClass
    /// </summary>

    [JsonConverter(typeof(HPAppsJsonConverter))]
    internal class HPAppsBaseDataClass : DataClass, IDataClassKeyOverrider
    {
        /// <summary>
        /// when an object is deserialized, we need to initialize this
        /// so we don't get null object reference exceptions when attempting to assign properties
        /// </summary>
        public HPAppsBaseDataClass()
        {
            // Fields starts as an empty dictionary, so assigning entries after construction or
            // deserialization needs no null check.
            Fields = new Dictionary<string, object>();
        }

        #region overrides

        /// <summary>
        /// adding the Json attribute to prevent serialization in our String
        /// </summary>
        [JsonIgnore]
        public override string ClassVersion
        {
            get
            {
               // Any read of ClassVersion on this type throws. The JsonIgnore above keeps the
               // serializer from reading it.
               throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Hidden from JSON. HPAppsJsonConverter writes its own date fields in yyyyMMdd'T'HHmmss
        /// form instead.
        /// </summary>
        [JsonIgnore]
        public override DateTime DateTime { get; set; }

        #endregion

        /// <summary>
        /// dynamic fields
        /// the metadata is backed with a database store, and these
        /// fields are dynamic based upon the metadata
        /// </summary>
        [JsonIgnore]
        public Dictionary<string, object> Fields { get; set; }

        #region IDataClassKeyOverrider Members

        /// <summary>
        /// just for being able to properly save them to the history file
        /// </summary>
        /// 
        [JsonIgnore]
        public string Key { get; set; }

        #endregion

        /// <summary>
        /// just to have direct access to the appsession instead of 
        /// having to access it via Instance, which is another collection of items
        /// </summary>
        /// 
        [JsonIgnore]
        public AppSession AppSession { get; set; }

        /// <summary>
        /// Ignored in JSON like the other members here. The converter only emits session
        /// properties, non-null Fields entries and Instance.
        /// </summary>
        [JsonIgnore]
        internal string AppName { get; set; }
    }
}
