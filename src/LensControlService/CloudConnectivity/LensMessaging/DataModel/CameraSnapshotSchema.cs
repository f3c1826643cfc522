/*
 * Models the camera snapshot block of a settings message, holding one "enabled" flag that is
 * omitted from written JSON when null.
 */
using System.Text.Json.Serialization;

namespace LensControlService.CloudConnectivity.LensMessaging.DataModel
{
    public record CameraSnapshotSchema
    {
        /// <summary>
        /// SnapshotEnabled
        /// </summary>
        [SettingName(Name = "SnapshotEnabled")]
        [JsonPropertyName("enabled")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public BaseBoolProperty CameraSnapshotEnabled { get; init; }
    }
}
