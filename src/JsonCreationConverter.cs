/*
 * Base for Json.NET converters that pick the concrete object from the JSON itself. ReadJson loads
 * the object, asks the subclass's Create for an instance, then fills it through the serializer.
 * Writing is left to the default serializer.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;

namespace RaldaNo.HereMap.DataProvider
{
    internal abstract class JsonCreationConverter<T> : JsonConverter
    {
        protected abstract T Create(Type objectType, JObject jsonObject);

        public override bool CanConvert(Type objectType)
        {
            return typeof(T).IsAssignableFrom(objectType);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            var jsonObject = JObject.Load(reader);
            var target = Create(objectType, jsonObject);
            // A fresh reader over the loaded JObject is needed because JObject.Load has already
            // consumed the original reader.
            serializer.Populate(jsonObject.CreateReader(), target);
            return target;
        }

        public override bool CanWrite => false;

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }
    }
}
