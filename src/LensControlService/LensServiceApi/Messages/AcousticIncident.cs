/*
 * Data shapes for an acoustic incident message. AcousticIncident wraps one AcousticIncidentInfo,
 * which holds limiter counts, thresholds, sound level estimates and string identifiers.
 */
using System.Text.Json.Serialization;

namespace LensControlService.LensServiceApi.Messages;

public record AcousticIncidentInfo
{
    public int ActiveLimiters { get; init; }

    public int Duration { get; init; }

    public float GainThreshold { get; init; }

    public int DurationThreshold { get; init; }

    public float PreLimiterSplEstimate { get; init; }

    public float PostLimiterSplEstimate { get; init; }

    public string EventTime { get; init; } = string.Empty;

    /// <summary>
    /// This property reads and writes under the JSON key deviceId, not its own name.
    /// </summary>
    [JsonPropertyName("deviceId")]
    public string DevicePath { get; init; } = string.Empty;

    public string CallId { get; init; } = string.Empty;

    public string LineType { get; init; } = string.Empty;

    public string Type { get; init; } = string.Empty;
}

public record AcousticIncident : LensClientApiMessage
{
    /// <summary>
    /// Starts as an empty info object, so it is not null when a payload omits it.
    /// </summary>
    public AcousticIncidentInfo AcousticIncidentInfo { get; init; } = new();
}
