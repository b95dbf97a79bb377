/*
 * Reads Biosphere audit-log timestamps in a two-digit-year format and maps the all-zero
 * placeholder to null instead of a parse failure.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace IXVEVO.ActiveHealth.Agents.Biosphere
{
    /// <summary>
    /// Date format that is used by Biosphere.
    /// </summary>
    public class BiosphereDateTimeConverter : IsoDateTimeConverter
    {
        private const string DATE_FORMAT = "yy-MM-dd HH:mm:ss";

        public BiosphereDateTimeConverter()
        {
            DateTimeFormat = DATE_FORMAT;
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // The agent stores a null timestamp as the default DateTime and keeps such entries
            // only when no earlier state was saved.
            if (reader.Value.ToString().Equals("00-00-00 00:00:00"))
            {
                return null;
            }
            else
            {
                return base.ReadJson(reader, objectType, existingValue, serializer);
            }
        }
    }
}
