/*
 * Serializes any value with the contents of chosen property names replaced by a fixed mask string.
 * Write serializes the value, parses the text into a JsonDocument, and rewrites it element by
 * element, masking matching properties at every depth. Read deserializes normally and applies no
 * masking.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LensControlService.Utilities.Json;

public class JsonPropertyMaskingConverter : JsonConverter<object>
{
    private readonly HashSet<string> propertiesToMask;
    private readonly string mask;

    public JsonPropertyMaskingConverter(List<string> propertiesToMask,
        string mask = "******")
    {
        // Names are matched case-insensitively, so listing "Password" also masks "password" and
        // "PASSWORD".
        this.propertiesToMask = new HashSet<string>(propertiesToMask, StringComparer.OrdinalIgnoreCase);
        this.mask = mask;
    }

    public override bool CanConvert(Type typeToConvert)
    {
        return true;
    }

    public override object Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // The options are copied and this instance is removed from the copy. Otherwise the inner
        // Deserialize call would route straight back into this converter, because CanConvert
        // accepts every type.
        var innerOptions = new JsonSerializerOptions(options);
        innerOptions.Converters.Remove(this);
        return JsonSerializer.Deserialize<object>(ref reader, innerOptions)!;
    }

    public override void Write(Utf8JsonWriter writer, object value, JsonSerializerOptions options)
    {
        // Serialize is called without the caller's options, so their naming policy and converters
        // are not applied to the text being masked. This also keeps the call from re-entering this
        // converter.
        using var doc = JsonDocument.Parse(JsonSerializer.Serialize(value));
        this.WriteElement(writer, doc.RootElement);
    }

    private void WriteElement(Utf8JsonWriter writer, JsonElement element)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                writer.WriteStartObject();
                foreach (var property in element.EnumerateObject())
                {
                    writer.WritePropertyName(property.Name);

                    // A match replaces the whole value whatever its kind. For example,
                    // {"token":{"a":1}} becomes {"token":"******"}. Objects nested inside arrays
                    // are checked as well.
                    if (this.propertiesToMask.Contains(property.Name))
                    {
                        writer.WriteStringValue(this.mask);
                    }
                    else
                    {
                        this.WriteElement(writer, property.Value);
                    }
                }
                writer.WriteEndObject();
                break;

            case JsonValueKind.Array:
                writer.WriteStartArray();
                foreach (var item in element.EnumerateArray())
                {
                    this.WriteElement(writer, item);
                }
                writer.WriteEndArray();
                break;

            default:
                // Strings, numbers, booleans and null are copied through unchanged.
                element.WriteTo(writer);
                break;
        }
    }
}
