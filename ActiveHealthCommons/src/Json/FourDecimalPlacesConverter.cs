/*
 * A Json.NET converter for double and double?: it rounds to four decimal places when writing and
 * reads numbers back unchanged.
 */
using System;
using Newtonsoft.Json;

namespace IXVEVO.ActiveHealth.Commons.Json
{
    /// <summary>
    /// Writes a double rounded to four decimal places.
    /// </summary>
    public class FourDecimalPlacesConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(double) || objectType == typeof(double?);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null)
            {
                return null;
            }
            return Convert.ToDouble(reader.Value, System.Globalization.CultureInfo.InvariantCulture);
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            // Math.Round rounds a midpoint to the even digit by default. For example, 1.23456 is
            // written as 1.2346.
            writer.WriteValue(Math.Round((double)value, 4));
        }
    }
}
