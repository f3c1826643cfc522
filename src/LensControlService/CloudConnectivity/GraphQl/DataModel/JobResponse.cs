/*
 * Records that deserialize firmware, matched-version and product catalog query results, each
 * wrapping a hardware product shape.
 */
using System.Text.Json.Serialization;

namespace LensControlService.CloudConnectivity.GraphQl.DataModel;

public record FirmwareResponse
{
    public HardwareProduct? HardwareProduct { get; init; }
    /// <summary>
    /// The attribute binds this property to the named JSON field rather than to a name derived from
    /// the property.
    /// </summary>
    [JsonPropertyName("getSteppedProductSoftwareByDeviceId")]
    public GetSteppedProductSoftwareByDeviceId? GetSteppedProductSoftwareByDeviceId { get; init; }
}

public record MatchedFirmwareResponse
{
    /// <summary>
    /// Starts as an empty string, so it stays empty when the field is absent; an explicit JSON null
    /// still sets it to null.
    /// </summary>
    [JsonPropertyName("getSoftServeMatchedVersion")]
    public string? MatchedVersion { get; init; } = string.Empty;
    public HardwareProduct? HardwareProduct { get; init; }
}

public record ProductCatalogResponse
{
    public HardwareProductDetails? HardwareProduct { get; init; }
}
