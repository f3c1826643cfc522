/*
 * Carries a settings update as an immutable event record whose init-only properties are fixed once
 * the record is created.
 */
namespace LensControlService.Events;

/// <summary>
/// Event triggered when settingsSection is updated
/// </summary>
public record ApplicationSettingsUpdated : IEvent
{
    /// <summary>
    /// Nullable flags and counts stay null unless assigned, so a consumer can tell an unset value
    /// from false or zero.
    /// </summary>
    public bool? ReportAcousticEvents { get; init; }
    public bool? DisableSoftwareUpdate { get; init; }
    /// <summary>
    /// These strings default to empty rather than null, unlike TelemetryReportsServer, so an unset
    /// value reads as an empty string.
    /// </summary>
    public string StartTime { get; init; } = string.Empty;
    public string EndTime { get; init; } = string.Empty;
    public string CheckInterval { get; init; } = string.Empty;
    public int? PostponeUpdateTimes { get; init; }
    public bool? TelemetryReportsEnabled { get; init; }
    public string? TelemetryReportsServer { get; init; }
    public bool? Preload { get; init; }
}
