/*
 * Event record holding a DeviceData snapshot, defaulting to a new instance.
 */
using LensControlService.Utilities;

namespace LensControlService.Events;

public record DeviceAttached : IEvent
{
    public DeviceData Properties { get; init; } = new();
};
