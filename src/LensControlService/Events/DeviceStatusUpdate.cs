/*
 * Event record carrying a device identifier and a set of setting statuses; record equality
 * compares that set by reference.
 */
using LensControlService.Utilities;

namespace LensControlService.Events;

public record DeviceStatusUpdate : IEvent
{
    public string DeviceId { get; init; } = string.Empty;
    public HashSet<SettingStatus> Statuses { get; init; } = new();
}
