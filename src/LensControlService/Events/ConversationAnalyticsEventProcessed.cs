/*
 * Holds one processed conversation analytics sample: talk counters; transmit and receive level,
 * noise and peak readings; volumes; and call identifiers. Every member is init-only with a zero or
 * empty default, so unset fields read as 0 or an empty string rather than null.
 */
using System;

namespace LensControlService.Events;

public record ConversationAnalyticsEventProcessed
{
    /// <summary>
    /// Kept as a string, and nothing here parses or checks its format.
    /// </summary>
    public string IncidentTime { get; init; } = string.Empty;
    public int Periodicity { get; init; } = default;
    public int FarTalk { get; init; } = default;
    public int NearTalk { get; init; } = default;
    public int OverTalk { get; init; } = default;
    public float TxLevelIn { get; init; } = default;
    public float TxLevelOut { get; init; } = default;
    public float RxLevelIn { get; init; } = default;
    public float RxLevelOut { get; init; } = default;
    public float TxNoiseIn { get; init; } = default;
    public float TxNoiseOut { get; init; } = default;
    public float RxNoiseIn { get; init; } = default;
    public float RxNoiseOut { get; init; } = default;
    public float TxPeakIn { get; init; } = default;
    public float TxPeakOut { get; init; } = default;
    public float RxPeakIn { get; init; } = default;
    public float RxPeakOut { get; init; } = default;
    public float TxVolume { get; init; } = default;
    public float RxVolume { get; init; } = default;
    public float SideToneVolume { get; init; } = default;
    public string CallId { get; init; } = string.Empty;
    public string LineType { get; init; } = string.Empty;
    public string Type { get; init; } = string.Empty;
}
