using LensControlService.Utilities;

namespace LensControlService.Events;

/// <summary>
/// Represents a request to remove all DFU schedules for a specific device.
/// </summary>
public record RemoveAllDfuScheduleRequested : IEvent
{
    /// <summary>
    /// Gets the unique identifier of the device for which all DFU schedules should be removed.
    /// </summary>
    public string DeviceId { get; init; } = string.Empty;

    /// <summary>
    /// Gets a value indicating whether DFU triggering is disabled for the device. Always true since we remove all schedules due to user action.
    /// </summary>
    public bool DfuDisabledForDevice { get; init; } = true;
}
