/*
 * Carries the swipe-sensor policy values from an incoming payload as nullable strings with no
 * defaults, so any key absent from the JSON stays null, unlike the empty-string defaults in
 * AudioPolicyUpdates.
 */
using System.Text.Json.Serialization;
using SystemEventMonitor;

namespace LensControlService.CloudConnectivity.LensMessaging.DataModel.Incoming;

public record CustomPolicyUpdates
{
    [JsonPropertyName("swipe_sensor_idle")]
    [SettingName(Name = "Custom Swipe Sensor Idle")]
    public string? CustomSwipeSensorIdle { get; init; }

    [JsonPropertyName("swipe_sensor_in_call")]
    [SettingName(Name = "Custom Swipe Sensor In Call")]
    public string? CustomSwipeSensorInCall { get; init; }

    [JsonPropertyName("swipe_sensor_streaming_media")]
    [SettingName(Name = "Custom Swipe Sensor Streaming Media")]
    public string? CustomSwipeSensorStreamingMedia { get; init; }
}
