/*
 * Models the audio service block of a settings message as JSON: an "enabled" flag and a "version"
 * string, each omitted from written JSON when null.
 */
using System.Text.Json.Serialization;

namespace LensControlService.CloudConnectivity.LensMessaging.DataModel
{
    /// <summary>
    /// Init-only members fix an instance once it is built, and record equality compares member
    /// values.
    /// </summary>
    public record AudioServiceSchema

    {
        /// <summary>
        /// AudioServiceEnabled
        /// </summary>
        [SettingName(Name = "AudioServiceEnabled")]
        [JsonPropertyName("enabled")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public BaseBoolProperty Enabled { get; init; }

        /// <summary>
        /// AudioServiceVersion
        /// </summary>
        [SettingName(Name = "AudioServiceVersion")]
        [JsonPropertyName("version")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public BaseStringProperty Version { get; init; }
    }
}
