/*
 * Wrappers for typed setting values; each serializes as an object that holds its PropertyData
 * under "_data".
 */
using System.Text.Json.Serialization;

namespace LensControlService.CloudConnectivity.LensMessaging.DataModel
{
    public record BaseStringProperty
    {
        [JsonPropertyName("_data")]
        public PropertyData<string> Data { get; init; }
    }

    /// <summary>
    /// The int and bool wrappers use nullable type arguments, so the type argument admits null.
    /// </summary>
    public record BaseIntProperty
    {
        [JsonPropertyName("_data")]
        public PropertyData<int?> Data { get; init; }
    }

    public record BaseBoolProperty
    {
        [JsonPropertyName("_data")]
        public PropertyData<bool?> Data { get; init; }
    }
}
