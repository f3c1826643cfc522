/*
 * Serializes and parses pipe messages with Newtonsoft.Json under shared settings. Null members are
 * left out when writing, and members typed object are read through a converter that turns whole
 * numbers into int. Deserialize logs and returns null for JSON the parser rejects.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Serilog;
using System;

namespace DisplayManagerMessaging
{
    /// <summary>
    /// JSON of the messages on the display server pipe. Whole numbers in untyped values (a setting's value)
    /// are read as int, the type the display features take.
    /// </summary>
    public static class JsonHelper
    {
        private static readonly JsonSerializerSettings _settings = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore,
            Converters = { new UntypedValueConverter() },
        };

        public static string Serialize(object value)
        {
            return JsonConvert.SerializeObject(value, _settings);
        }

        public static T Deserialize<T>(string json) where T : class
        {
            try
            {
                return JsonConvert.DeserializeObject<T>(json, _settings);
            }
            catch (JsonException ex)
            {
                Log.Warning(ex, "Invalid JSON message");
                return null;
            }
        }

        private class UntypedValueConverter : JsonConverter
        {
            public override bool CanWrite => false;

            /// <summary>
            /// Applies only to members declared as object, such as a setting's Value.
            /// </summary>
            public override bool CanConvert(Type objectType) => objectType == typeof(object);

            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            {
                var token = JToken.ReadFrom(reader);
                // For example, 42 is read as int 42, while 3000000000 is outside the int range and
                // keeps the parser's own numeric type.
                if (token.Type == JTokenType.Integer && (long)token >= int.MinValue && (long)token <= int.MaxValue)
                {
                    return (int)token;
                }
                // Strings, bools and floats come back as plain values; objects and arrays stay as
                // JToken.
                return token is JValue value ? value.Value : token;
            }

            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                throw new NotSupportedException();
            }
        }
    }
}
