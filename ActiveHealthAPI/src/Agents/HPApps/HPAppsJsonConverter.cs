using IXVEVO.ActiveHealth.Commons.Objects;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Reflection;

namespace IXVEVO.ActiveHealth.API.Agents.HPApps
{
    /// <summary>
    /// Writes a record as one flat object and reads it back, so that a history file that is loaded
    /// and rewritten keeps its records.
    /// </summary>
    class HPAppsJsonConverter : JsonConverter
    {
        //reflection is fun.
        private PropertyInfo[] _sessionProperties = typeof(AppSession).GetProperties();
        // DataClass.Instance's JSON name, under which a record's instance is written and read.
        private string _instanceName = ((JsonPropertyAttribute)Attribute.GetCustomAttribute(typeof(DataClass).GetProperty("Instance"), typeof(JsonPropertyAttribute))).PropertyName;

        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(HPAppsBaseDataClass);
        }

        public override bool CanRead
        {
            get { return true; }
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null)
            {
                return null;
            }

            // the S. keys go back into the session, the Instance key into Instance, the rest into Fields
            var sessionCollection = new JObject();
            var hpAppsDataClass = new HPAppsBaseDataClass();
            foreach (var property in JObject.Load(reader).Properties())
            {
                if (property.Name.StartsWith("S."))
                {
                    sessionCollection.Add(property.Name.Substring(2), property.Value);
                }
                else if (property.Name == _instanceName)
                {
                    hpAppsDataClass.Instance = (int)property.Value;
                }
                else
                {
                    hpAppsDataClass.Fields[property.Name] = property.Value.ToObject<object>();
                }
            }
            hpAppsDataClass.AppSession = sessionCollection.ToObject<AppSession>();
            return hpAppsDataClass;
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            HPAppsBaseDataClass hpAppsDataClass = (HPAppsBaseDataClass)value;
            // A null record or a record without a session is written as null.
            if (hpAppsDataClass == null || hpAppsDataClass.AppSession == null)
            {
                writer.WriteNull();
                return;
            }

            var metadataCollection = new JObject();

            //embed the properties from the session, as the session has multiple needs/references

            AppSession session = hpAppsDataClass.AppSession;

            //append the session properties with the S. prefix
            foreach(var property in _sessionProperties)
            {
                // Every public AppSession property must carry JsonProperty. If one does not,
                // propertyAttribute is null and the next access throws.
                var propertyAttribute = (JsonPropertyAttribute)Attribute.GetCustomAttribute(property, typeof(JsonPropertyAttribute));
                if (property.PropertyType == typeof(DateTime))
                {
                    // Dates become compact local-looking strings, for example 2021-03-04 05:06:07
                    // becomes 20210304T050607, with no time zone.
                    string dateTime = string.Format("{0:yyyyMMdd'T'HHmmss}", property.GetValue(session));
                    metadataCollection.Add("S." + propertyAttribute.PropertyName, JToken.FromObject(dateTime));
                }
                else if (property.GetValue(session) != null)
                {
                   // Session keys carry an S. prefix so they cannot collide with field keys. If a
                   // field uses the same name, JObject.Add throws. A null value is left out, as a
                   // null field is.
                   metadataCollection.Add("S." + propertyAttribute.PropertyName, JToken.FromObject(property.GetValue(session)));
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

            // The Instance value is written under DataClass.Instance's JSON name, and the cast to
            // JToken requires Instance to be a JToken.
            metadataCollection.Add(_instanceName, (JToken)hpAppsDataClass.Instance);

            metadataCollection.WriteTo(writer);
        }
    }
}
