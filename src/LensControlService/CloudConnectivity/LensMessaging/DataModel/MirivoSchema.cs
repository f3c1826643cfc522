/*
 * Models the mirivo block of a settings message as JSON: an "enabled" flag and a "version" string,
 * each left out of written JSON when null.
 */
using System.Text.Json.Serialization;

namespace LensControlService.CloudConnectivity.LensMessaging.DataModel
{
    /// <summary>
    /// JSON names differ from the setting names: "enabled" is tagged RoomControlPlugin and
    /// "version" is tagged MIRIVOInstalledVersion.
    /// </summary>
    public record MirivoSchema

    {
        /// <summary>
        /// RoomControlPlugin
        /// </summary>
        [SettingName(Name = "RoomControlPlugin")]
        [JsonPropertyName("enabled")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public BaseBoolProperty Enabled { get; init; }

        /// <summary>
        /// MIRIVOInstalledVersion
        /// </summary>
        [SettingName(Name = "MIRIVOInstalledVersion")]
        [JsonPropertyName("version")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public BaseStringProperty Version { get; init; }
    }
}
