/*
 * Defines a TWA event message, where TwaEvent carries one TwaEventInfo record of measurement and
 * call details.
 */
namespace LensControlService.LensServiceApi.Messages;

/// <summary>
/// Details of a TWA event
/// </summary>
public record TwaEventInfo
{
    public int Periodicity { get; init; }
    public float PreLimiterSplEstimate { get; init; }
    public float PostLimiterSplEstimate { get; init; }
    public int TwaDuration { get; init; }
    public float TwaThreshold { get; init; }
    /// <summary>
    /// System.Text.Json reads and writes this property under the JSON name deviceId rather than
    /// DevicePath.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("deviceId")]
    public string DevicePath { get; init; } = string.Empty;
    public string EventTime { get; init; } = string.Empty;
    public string CallId { get; init; } = string.Empty;
    public string LineType { get; init; } = string.Empty;
    public string Type { get; init; } = string.Empty;
}
/// <summary>
/// Event for TWA
/// </summary>
public record TwaEvent : LensClientApiMessage
{
    /// <summary>
    /// Starts as an empty info record, so it is non-null unless explicitly set otherwise.
    /// </summary>
    public TwaEventInfo TwaEventInfo { get; init; } = new();

}
