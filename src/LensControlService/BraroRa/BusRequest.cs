using System.Text.Json.Serialization;

namespace LensControlService.BraroRa;

/// <summary>
/// Represents a request that can be sent to the serial number delegate
/// </summary>
public record BusRequest
{
    /// <summary>
    /// The request id for the request. This will be echoed back in the response.
    /// </summary>
    [JsonPropertyName("request_id")]
    public required int RequestId { get; init; }

    /// <summary>
    /// The method that is being sent in the request. Examples of methods include getDeviceFirmwareDetails and executeDevicePairing.
    /// </summary>
    [JsonPropertyName("method")]
    public required string Method { get; init; } = string.Empty;

    /// <summary>
    /// The resource id for the request. This can be used to determine a device that this was for.
    /// Note that a device_id should always be sent along with a resource_id in case a device migrates to another queue
    /// handler.
    /// </summary>
    [JsonPropertyName("resource_id")]
    public required string ResourceId { get; init; } = string.Empty;

    /// <summary>
    /// The device ID for the request. This should always be sent along with the resource ID.
    /// </summary>
    [JsonPropertyName("device_id")]
    public string DeviceId { get; init; } = string.Empty;

    /// <summary>
    /// The params for the request. The object under this is dependent on the method contained in the request object.
    /// </summary>
    public BusRequestParams Params { get; init; }
}

/// <summary>
/// Represents parameters that can be sent with a device enumeration request. Note that the object may not always be
/// included but can be if GetValues doesn't end up wanting to be set.
/// </summary>
public record BusRequestParams
{
    /// <summary>
    /// Defaults to false when not provided because we cannot distinguish between not having Params at all and having an
    /// empty Params object, so something that has an empty Params section would evaluate as false for GetValues in most
    /// cases since it gets initialized with no value rather than remaining as undefined.
    /// </summary>
    [JsonPropertyName("get_values")]
    public required bool GetValues { get; init; }
}
