/*
 * Turns any object into JSON and back with Json.NET. Both directions share one settings builder,
 * so they agree on name casing and date format.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Broadlink.NET
{
    public static class JsonExtensions
    {
        public static string ToJson(this object value, bool camelCase, string dateFormat)
        {
            return JsonConvert.SerializeObject(value, Settings(camelCase, dateFormat));
        }

        public static T FromJson<T>(this string json, bool camelCase, string dateFormat)
        {
            return JsonConvert.DeserializeObject<T>(json, Settings(camelCase, dateFormat));
        }

        /// <summary>
        /// Builds a fresh settings object per call. False or null leaves the Json.NET defaults, so
        /// names keep their declared casing.
        /// </summary>
        private static JsonSerializerSettings Settings(bool camelCase, string dateFormat)
        {
            var settings = new JsonSerializerSettings();
            if (camelCase)
                settings.ContractResolver = new CamelCasePropertyNamesContractResolver();
            if (dateFormat != null)
                settings.DateFormatString = dateFormat;
            return settings;
        }
    }
}
