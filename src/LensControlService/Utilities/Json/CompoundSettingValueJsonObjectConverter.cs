/*
 * Reads a loosely typed setting value from a few JSON shapes: a string, a 64-bit integer, a
 * boolean, an array of strings, or null. Any other token, including an object or a non-integer
 * number, raises JsonException. Writing defers to the serializer using the value's runtime type.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LensControlService.Utilities.Json;

public class CompoundSettingValueJsonObjectConverter : JsonConverter<object>
{
    public override object Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        switch (reader.TokenType)
        {
            case JsonTokenType.String:
                return reader.GetString()!;

            case JsonTokenType.Number:
                // A value of 3 comes back as a long. A value of 3.5 or 1e30 fails TryGetInt64 and
                // throws, so numbers are never returned as int or double.
                if (reader.TryGetInt64(out var longValue))
                {
                    return longValue;
                }
                throw new JsonException("Expected an integer value.");

            case JsonTokenType.True:
            case JsonTokenType.False:
                return reader.GetBoolean();

            case JsonTokenType.StartArray:
                var list = new List<string>();
                // The loop stops with the reader on EndArray, which is where a converter must
                // leave it. For example, ["a","b"] becomes a List<string> holding "a" and "b".
                // Numbers, nested arrays or null entries throw.
                while (reader.Read() && reader.TokenType != JsonTokenType.EndArray)
                {
                    if (reader.TokenType != JsonTokenType.String)
                    {
                        throw new JsonException("Expected a string value in the array.");
                    }
                    var entry = reader.GetString() ?? throw new JsonException("Expected a string value in the array.");
                    list.Add(entry);
                }
                return list;

            case JsonTokenType.Null:
                return null!;

            default:
                throw new JsonException($"Unexpected token type: {reader.TokenType}");
        }
    }

    public override void Write(Utf8JsonWriter writer, object value, JsonSerializerOptions options)
    {
        // Passing value.GetType() instead of object makes the serializer use the concrete type. A
        // List<string> is therefore written as a JSON array.
        JsonSerializer.Serialize(writer, value, value.GetType(), options);
    }
}
