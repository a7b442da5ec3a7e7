/*
 * Holds shared Json.NET settings and string extension methods for serialising and parsing with
 * them.
 */
namespace TorviLor.Utils
{
    using System.Collections.Generic;

    using Newtonsoft.Json;
    using Newtonsoft.Json.Converters;
    using Newtonsoft.Json.Serialization;

    // Static, with extension methods: ConfigHandler calls str.Deserialize<T>() and msg.Serialize().
    public static class JsonSupport
    {
        /// <summary>
        /// Property names become camel case, so IsEnable is written as isEnable, and enums are
        /// written as names. AllowIntegerValues false makes reading an enum from a number fail.
        /// </summary>
        public static JsonSerializerSettings SerializerSettings = new JsonSerializerSettings
        {
            ContractResolver = new CamelCasePropertyNamesContractResolver(),
            Converters = new List<JsonConverter>
            {
                new StringEnumConverter()
                {
                    AllowIntegerValues = false
                }
            }
        };

        public static T Deserialize<T>(this string str)
        {
            return JsonConvert.DeserializeObject<T>(str, SerializerSettings);
        }

        public static string Serialize(this object msg)
        {
            return JsonConvert.SerializeObject(msg, SerializerSettings);
        }
    }
}
