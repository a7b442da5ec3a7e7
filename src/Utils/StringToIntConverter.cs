/*
 * Reads a JSON number or numeric string as a float and writes values back as strings.
 * MappingPoint.intensity uses it through a JsonConverter attribute, which applies the converter to
 * that property whatever CanConvert answers.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TorviLor.Utils
{
    public class StringToIntConverter : JsonConverter
    {
        public override object ReadJson(JsonReader reader, Type objectType, object existingValue,
            JsonSerializer serializer)
        {
            JToken t = JToken.ReadFrom(reader);

            return t.Value<float>();
        }

        public override bool CanConvert(Type objectType)
        {
            return objectType.Equals(typeof(long));
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            serializer.Serialize(writer, value.ToString());
        }
    }
}
