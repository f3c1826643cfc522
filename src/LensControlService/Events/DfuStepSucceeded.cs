/*
 * Event record raised when one intermediate firmware update step succeeds, carrying the device and
 * product identifiers, the current and target versions, and the device's data.
 */
using LensControlService.Utilities;

namespace LensControlService.Events;

/// <summary>
/// An intermediate device update step succeeded.
/// </summary>
public record DfuStepSucceeded : IEvent
{
    public string DeviceId { get; init; } = string.Empty;

    public string Pid { get; init; } = string.Empty;

    public string CurrentVersion { get; init; } = string.Empty;

    public string TargetVersion { get; init; } = string.Empty;

    public bool IsExplicitVersion { get; init; }

    public DeviceData DeviceData { get; init; } = new();
}
