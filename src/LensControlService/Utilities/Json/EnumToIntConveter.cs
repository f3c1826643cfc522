using System.Text.Json;
using System.Text.Json.Serialization;

namespace LensControlService.Utilities.Json;

public class EnumToIntConveter : JsonConverter<ErrorCode>
{
    /// <summary>
    /// After ParseValue the reader sits on the value's last token. Any object, empty or not, maps
    /// to Unknown. A quoted number like "5" keeps its quotes in the raw text, so int.Parse throws
    /// FormatException, not JsonException.
    /// </summary>
    public override ErrorCode Read(ref Utf8JsonReader reader, Type type, JsonSerializerOptions options)
    {
        // Parse the current value in the reader into a JsonDocument
        var jsonDocument = JsonDocument.ParseValue(ref reader);

        // Check if the current value is an object
        if (reader.TokenType == JsonTokenType.EndObject)
        {
            return ErrorCode.Unknown; // Return Unknown if the JSON represents an object
        }

        // Parse the number if it is not an object
        return (ErrorCode)int.Parse(jsonDocument.RootElement.GetRawText());
    }

    public override bool CanConvert(Type typeToConvert) => true;

    public override void Write(Utf8JsonWriter writer, ErrorCode value, JsonSerializerOptions options)
    {
        // Written as a bare integer, e.g. an ErrorCode whose value is 3 becomes 3.
        JsonSerializer.Serialize(writer, (int)value, options);
    }
}
