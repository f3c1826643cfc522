using System.Text.Json.Serialization;

namespace LensControlService.BraroRa;

/// <summary>
/// A response to a request from the æther service
/// </summary>
public record BusResponse
{
    /// <summary>
    /// Whether the request was handled successfully.
    /// </summary>
    public required bool Successful { get; init; }

    /// <summary>
    /// The error description for a request that was not successful, defaults to an empty string.
    /// </summary>
    [JsonPropertyName("error_desc")]
    public string ErrorMessage { get; init; } = string.Empty;

    /// <summary>
    /// The resource id that the response is for, defaults to an empty string.
    /// </summary>
    [JsonPropertyName("resource_id")]
    public string ResourceId { get; init; } = string.Empty;

    /// <summary>
    /// The reply type of the response, defaults to an empty string.
    /// </summary>
    [JsonPropertyName("reply_type")]
    public string ReplyType { get; init; } = string.Empty;

    /// <summary>
    /// The request ID that was used for the request. This gets sent along so that æther can verify that the request is
    /// for the right thing.
    /// </summary>
    [JsonPropertyName("request_id")]
    public required int RequestId { get; init; }

    /// <summary>
    /// The device ID that the response is for, defaults to an empty string.
    /// </summary>
    [JsonPropertyName("device_id")]
    public string DeviceId { get; init; } = string.Empty;

    /// <summary>
    /// The handler that handled the request, defaults to an empty string.
    /// </summary>
    [JsonPropertyName("handled_by")]
    public string HandledBy { get; init; } = string.Empty;

    /// <summary>
    /// The method that was used for the request. This gets sent along so that æther can verify that the request is for the right thing.
    /// </summary>
    public required string Method { get; init; } = string.Empty;
}
