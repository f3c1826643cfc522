using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LensControlService.Utilities.Json;

/// <summary>
/// Json converter to omit empty objects
/// </summary>
/// <typeparam name="T">Any class type</typeparam>
public class OmitEmptyObjectsConverter<T> : JsonConverter<T> where T : class, new()
{
    /// <inheritdoc />
    public override T Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
        JsonSerializer.Deserialize<T>(ref reader, options)
        ?? new T();

    /// <inheritdoc />
    public override void Write(Utf8JsonWriter writer, T value, JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        // Names and values come from DefaultJsonOptions.Serialize, not from the options passed in.
        foreach (var property in typeof(T).GetProperties())
        {
            var propertyValue = property.GetValue(value);
            // Nulls and objects whose properties all hold their defaults are skipped, but
            // primitives and enums never are, so 0 and false are still written. An empty string
            // counts as empty because its Length is 0.
            if (propertyValue != null && !this.IsObjectEmpty(propertyValue))
            {
                // JsonPropertyName wins. Otherwise the default naming policy is used, and it must
                // be set or this throws.
                var propertyName =
                    property.GetCustomAttribute<JsonPropertyNameAttribute>()?.Name
                    ?? DefaultJsonOptions.Serialize.PropertyNamingPolicy!.ConvertName(property.Name);
                writer.WritePropertyName(propertyName);
                JsonSerializer.Serialize(writer, propertyValue, property.PropertyType, DefaultJsonOptions.Serialize);
            }
        }
        writer.WriteEndObject();
    }

    /// <summary>
    /// Test if object is considered empty based on all of it's properties values
    /// </summary>
    /// <param name="obj">The object to check</param>
    /// <returns>True if all properties values are considered empty</returns>
    private bool IsObjectEmpty(object obj) =>
        !obj.GetType().IsPrimitive && !obj.GetType().IsEnum &&
        obj.GetType().GetProperties().Where(p => p.GetIndexParameters().Length == 0).All(p =>
            p.GetValue(obj) is var propValue &&
            (propValue == null || Equals(propValue, p.PropertyType.IsValueType ? Activator.CreateInstance(p.PropertyType) : null)));
}
