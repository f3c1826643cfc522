/*
 * Reads a nullable boolean given either as a JSON boolean or as a string, treating an empty string
 * as null. It always writes the value back as the string "true" or "false", or as JSON null.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LensControlService.Utilities.Json;

public class StringToNullableBooleanConverter : JsonConverter<bool?>
{
    public override bool? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if(reader.TokenType == JsonTokenType.String)
        {
            string? stringValue = reader.GetString();

            if(string.IsNullOrEmpty(stringValue))
            {
                return null;
            }

            // bool.TryParse ignores case and surrounding whitespace, so "True" and " false "
            // parse. Values such as "yes" or "1" throw.
            if(bool.TryParse(stringValue, out bool booleanValue))
            {
                return booleanValue;
            }
            throw new JsonException($"The value '{stringValue}' is not a valid boolean string.");
        }
        else if(reader.TokenType == JsonTokenType.True || reader.TokenType == JsonTokenType.False)
        {
            return reader.GetBoolean();
        }
        // A number, an object or an array reaching this point raises JsonException.
        throw new JsonException($"Unexpected token parsing boolean. Expected String or Boolean, got {reader.TokenType}.");
    }

    public override void Write(Utf8JsonWriter writer, bool? value, JsonSerializerOptions options)
    {
        if(value.HasValue)
        {
            // ToString yields "True" or "False", which is lowered to "true" or "false". The value
            // is written as a quoted string, not as a JSON boolean.
            writer.WriteStringValue(value.Value.ToString().ToLowerInvariant());
        }
        else
        {
            writer.WriteNullValue();
        }
    }


}
