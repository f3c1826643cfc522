/*
 * Data record for one conversation analytics sample: talk counters, transmit and receive levels,
 * noise, peaks and volumes, plus call and device identifiers. String fields default to empty.
 */
using System.Text.Json.Serialization;

namespace LensControlService.LensServiceApi.Messages;

public record ConversationAnalyticsEventInfo
{
    public string EventTime {get; init;} = string.Empty;
    public int Periodicity {get; init;}
    public int FarTalk {get; init;}
    public int NearTalk {get; init;}
    public int OverTalk {get; init;}
    public float TxLevelIn {get; init;}
    public float TxLevelOut {get; init;}
    public float RxLevelIn {get; init;}
    public float RxLevelOut {get; init;}
    public float TxNoiseIn {get; init;}
    public float TxNoiseOut {get; init;}
    public float RxNoiseIn {get; init;}
    public float RxNoiseOut {get; init;}
    public float TxPeakIn {get; init;}
    public float TxPeakOut {get; init;}
    public float RxPeakIn {get; init;}
    public float RxPeakOut {get; init;}
    public float TxVolume {get; init;}
    public float RxVolume {get; init;}
    public float SideToneVolume {get; init;}

    /// <summary>
    /// System.Text.Json reads and writes this as "deviceId" while code uses DevicePath, so renaming
    /// the property leaves the JSON name unchanged.
    /// </summary>
    [JsonPropertyName("deviceId")]
    public string DevicePath { get; init; } = string.Empty;

    public string CallId { get; init; } = string.Empty;
    public string LineType { get; init; } = string.Empty;
    public string Type { get; init; } = string.Empty;
}
