using System.Text.Json.Serialization;

namespace LensControlService.CloudConnectivity.LensMessaging.DataModel;

/// <summary>
/// Message for response to upload snapshot in Lens app.
/// </summary>
public class UploadSnapshotResponseMessage : ILensMessage
{
    /// <inheritdoc />
    public required string FrameId { get; init; }

    /// <inheritdoc />
    public string Name { get; init; } = "UPLOAD_SCREENSHOT";

    /// <inheritdoc />
    public string Type { get; init; } = "response";

    /// <summary>
    /// Payload is written under the JSON key "value". Because it is required, every object
    /// initializer must set it.
    /// </summary>
    [JsonPropertyName("value")]
    public required UploadSnapshotData Payload { get; init; }
}
