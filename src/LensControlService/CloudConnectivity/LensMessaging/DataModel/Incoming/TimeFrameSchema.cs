/*
 * The upgrade time window as raw JSON strings; start, end and interval are not parsed here and
 * default to empty.
 */
using System.Text.Json.Serialization;

namespace LensControlService.CloudConnectivity.LensMessaging.DataModel.Incoming;

public record TimeFrameSchema
{
    [JsonPropertyName("start_time")]
    public string StartTime { get; init; } = string.Empty;

    [JsonPropertyName("end_time")]
    public string EndTime { get; init; } = string.Empty;

    /// <summary>
    /// The JSON key is interval, not check_interval.
    /// </summary>
    [JsonPropertyName("interval")]
    public string CheckInterval { get; init; } = string.Empty;
};
