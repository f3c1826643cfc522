/*
 * Models three swipe sensor settings as an immutable record, each serialized by System.Text.Json
 * under a snake_case key and labelled by a SettingName attribute; values are set only during
 * initialization.
 */
using System.Text.Json.Serialization;

namespace LensControlService.CloudConnectivity.LensMessaging.DataModel;

public record CustomSchema
{
    private readonly BaseStringProperty customSwipeSensorIdle;
    private readonly BaseStringProperty customSwipeSensorInCall;
    private readonly BaseStringProperty customSwipeSensorStreamingMedia;

    /// <summary>
    /// When this value is null, serialization omits the swipe_sensor_idle key instead of writing
    /// null; the other two properties behave the same way.
    /// </summary>
    [JsonPropertyName("swipe_sensor_idle")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [SettingName(Name = "Custom Swipe Sensor Idle")]
    public BaseStringProperty CustomSwipeSensorIdle
    {
        get => this.customSwipeSensorIdle;
        // The init-only setter writes the readonly backing field, so the value is fixed after
        // construction; a with expression can still produce a copy that replaces it.
        init => this.customSwipeSensorIdle = value;
    }

    [JsonPropertyName("swipe_sensor_in_call")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [SettingName(Name = "Custom Swipe Sensor In Call")]
    public BaseStringProperty CustomSwipeSensorInCall
    {
        get => this.customSwipeSensorInCall;
        init => this.customSwipeSensorInCall = value;
    }

    [JsonPropertyName("swipe_sensor_streaming_media")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [SettingName(Name = "Custom Swipe Sensor Streaming Media")]
    public BaseStringProperty CustomSwipeSensorStreamingMedia
    {
        get => this.customSwipeSensorStreamingMedia;
        init => this.customSwipeSensorStreamingMedia = value;
    }
}
