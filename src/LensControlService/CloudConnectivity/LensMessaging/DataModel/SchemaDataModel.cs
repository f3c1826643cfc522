/*
 * Groups the mirivo, audio_service and camera_snapshot blocks into one JSON object; any block left
 * null is skipped on write, so a message can carry any subset of them.
 */
using System.Text.Json.Serialization;

namespace LensControlService.CloudConnectivity.LensMessaging.DataModel
{
    public record MtrSchema

    {
        [JsonPropertyName("mirivo")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public MirivoSchema Mirivo { get; init; }

        [JsonPropertyName("audio_service")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public AudioServiceSchema AudioService { get; init; }

        [JsonPropertyName("camera_snapshot")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public CameraSnapshotSchema CameraSnapshot { get; init; }
    }
}
