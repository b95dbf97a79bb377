using IXVEVO.ActiveHealth.Commons.Objects;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Reflection;

namespace IXVEVO.ActiveHealth.API.Agents.HPApps
{
    /// <summary>
    /// A serialize-only converter. CanRead is false, so Json.NET uses its default deserialization
    /// and never calls ReadJson.
    /// </summary>
    class HPAppsJsonConverter : JsonConverter
    {
        //reflection is fun.
        private PropertyInfo[] _sessionProperties = typeof(AppSession).GetProperties();

        public override bool CanConvert(Type objectType)
        {
            // The purpose of this Converter is to override serialization, which will happen RARELY,
            // so it doesn't matter that deserialization won't be handled.
            return objectType == typeof(HPAppsBaseDataClass);
        }

        public override bool CanRead
        {
            get { return false; }
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            HPAppsBaseDataClass hpAppsDataClass = (HPAppsBaseDataClass)value;
            // A null record or a record without a session writes nothing, which can leave the JSON
            // without a value at that position.
            if (hpAppsDataClass == null || hpAppsDataClass.AppSession == null)
            {
                // I don't know how to handle this
                return;
            }

            var metadataCollection = new JObject();

            //embed the properties from the session, as the session has multiple needs/references

            AppSession session = hpAppsDataClass.AppSession;

            //append the session properties with the S. prefix
            foreach(var property in _sessionProperties)
            {
                // Every public AppSession property must carry JsonProperty. If one does not,
                // property2 is null and the next access throws.
                var property2 = (JsonPropertyAttribute)Attribute.GetCustomAttribute(property, typeof(JsonPropertyAttribute));
                if (property.PropertyType == typeof(DateTime))
                {
                    // Dates become compact local-looking strings, for example 2021-03-04 05:06:07
                    // becomes 20210304T050607, with no time zone.
                    string dateTime = string.Format("{0:yyyyMMdd'T'HHmmss}", property.GetValue(session));
                    metadataCollection.Add("S." + property2.PropertyName, JToken.FromObject(dateTime));
                }
                else
                {
                   // Session keys carry an S. prefix so they cannot collide with field keys. If a
                   // field uses the same name, JObject.Add throws.
                   metadataCollection.Add("S." + property2.PropertyName, JToken.FromObject(property.GetValue(session)));
                }
            }

            //for each field not null or empty, create a property
            foreach (var kvp in hpAppsDataClass.Fields)
            {
                if (kvp.Value != null)
                {
                    if (kvp.Value.GetType() == typeof(DateTime))
                    {
                        string dateTime = string.Format("{0:yyyyMMdd'T'HHmmss}", kvp.Value);
                        metadataCollection.Add(kvp.Key, JToken.FromObject(dateTime));
                    }
                    else
                    {
                        metadataCollection.Add(kvp.Key, JToken.FromObject(kvp.Value));
                    }
                }
            }

            // This JObject is ultimately what gets serialized, in place of this class instance

            var dateTimePropertyAttribute = (JsonPropertyAttribute)Attribute.GetCustomAttribute(typeof(DataClass).GetProperty("Instance"), typeof(JsonPropertyAttribute));
            // The Instance value is written under DataClass.Instance's JSON name, and the cast to
            // JToken requires Instance to be a JToken.
            metadataCollection.Add(dateTimePropertyAttribute.PropertyName, (JToken)hpAppsDataClass.Instance);

            metadataCollection.WriteTo(writer);
        }
    }
}
