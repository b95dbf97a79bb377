using Newtonsoft.Json.Converters;

namespace IXVEVO.ActiveHealth.Commons.Json
{
    /// <summary>
    /// The date format of the records, for example 20210304T050607; DateTime? is read and written
    /// the same way.
    /// </summary>
    public class ActiveHealthDateTimeConverter : IsoDateTimeConverter
    {
        private const string DATE_FORMAT = "yyyyMMdd'T'HHmmss";

        public ActiveHealthDateTimeConverter()
        {
            DateTimeFormat = DATE_FORMAT;
        }
    }
}
