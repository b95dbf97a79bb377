/*
 * Converts objects to and from JSON with DataContractJsonSerializer, so for the [DataContract]
 * types used here only [DataMember] members are written or read; text passes through UTF-8.
 */
using System.Linq;
using System.Text;
using System.Runtime.Serialization.Json;
using System.IO;

namespace ContactTechnicalSupport.Model
{
    class JsonHelper
    {
        /// <summary>
        /// JSON Serialization
        /// </summary>
        public static string JsonSerializer<T>(T t)
        {
            DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(T));
            MemoryStream ms = new MemoryStream();
            ser.WriteObject(ms, t);
            string jsonString = Encoding.UTF8.GetString(ms.ToArray());
            ms.Close();
            return jsonString;
        }


        /// <summary>
        /// JSON Deserialization
        /// </summary>
        public static T JsonDeserialize<T>(string jsonString)
        {
            DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(T));
            MemoryStream ms = new MemoryStream(Encoding.UTF8.GetBytes(jsonString));
            return (T)ser.ReadObject(ms);
        }

        /// <summary>
        /// Reads directly from the given stream, so a response body is parsed without first being
        /// copied into a string; malformed JSON throws.
        /// </summary>
        public static T JsonDeserialize<T>(Stream stream)
        {
            DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(T));
            return (T)ser.ReadObject(stream);
        }
    }
}
