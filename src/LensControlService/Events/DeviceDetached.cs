/*
 * Event record holding a detached device's DeviceData, defaulting to a new instance.
 */
using LensControlService.Utilities;

namespace LensControlService.Events;

public record DeviceDetached : IEvent
{
    public DeviceData Properties { get; init; } = new();
}
