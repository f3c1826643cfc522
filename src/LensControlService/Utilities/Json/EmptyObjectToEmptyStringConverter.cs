using System.Text.Json;
using System.Text.Json.Serialization;

namespace LensControlService.Utilities.Json;

public class EmptyObjectToEmptyStringConverter : JsonConverter<string>
{
    /// <summary>
    /// After ParseValue the reader sits on the value's last token, so EndObject means the value was
    /// an object. Any object, e.g. {"a":1}, becomes "". JSON null also ends as "", while numbers
    /// make the string deserialization throw.
    /// </summary>
    public override string Read(ref Utf8JsonReader reader, Type type, JsonSerializerOptions options)
    {
        // Parse the current value in the reader into a JsonDocument
        var jsonDocument = JsonDocument.ParseValue(ref reader);

        // Check if the current value is an object
        if (reader.TokenType == JsonTokenType.EndObject)
        {
            return string.Empty; // Return empty string if the JSON represents an object
        }

        // Deserialize normally if it is not an object
        return JsonSerializer.Deserialize<string>(jsonDocument.RootElement.GetRawText(), options) ?? string.Empty;
    }

    public override bool CanConvert(Type typeToConvert) => true;

    public override void Write(Utf8JsonWriter writer, string value, JsonSerializerOptions options)
    {
        JsonSerializer.Serialize(writer, value, options);
    }
}
