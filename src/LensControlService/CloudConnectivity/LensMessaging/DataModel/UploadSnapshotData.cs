/*
 * Carries a snapshot upload's required status code and file data, serialized as JSON "status" and
 * "file".
 */
using System.Text.Json.Serialization;

namespace LensControlService.CloudConnectivity.LensMessaging.DataModel;

/// <summary>
/// Upload snapshot data.
/// </summary>
public record UploadSnapshotData
{
    [JsonPropertyName("status")]
    public required int StatusCode { get; init; }

    [JsonPropertyName("file")]
    public required string Data { get; init; }
}
