/*
 * Lets Json.NET build a DirectoryFunctions_GraphAPI wherever a DirectoryFunctions is expected:
 * CanConvert matches only that exact declared type, ReadJson deserializes the JSON as the GraphAPI
 * type, and writing goes back to the serializer unchanged.
 */
using Newtonsoft.Json;
using System;

namespace MailSignatureAzure
{
    public class DirectoryConverterAzure : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return (objectType == typeof(SELSARIO.MailSignature.DirectoryFunctions));
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            return serializer.Deserialize(reader, typeof(SELSARIO.MailSignature.DirectoryFunctions_GraphAPI));
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            serializer.Serialize(writer, value);
        }
    }
}
