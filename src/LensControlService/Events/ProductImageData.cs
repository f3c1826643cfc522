/*
 * JSON-mapped record for a product image, binding snake_case keys to its properties.
 */
using System.Text.Json.Serialization;

namespace LensControlService.Events;

public record ProductImageData
{
    [JsonPropertyName("key")]
    public string Key { get; init; } = null!;

    [JsonPropertyName("url")]
    public string Url { get; init; } = null!;

    [JsonPropertyName("origin_url")]
    public string OriginUrl { get; init; } = null!;
}
