/*
 * Event record wrapping one DeviceData instance, which is freshly constructed by default rather
 * than null.
 */
using LensControlService.Utilities;

namespace LensControlService.Events;

public record DeviceUpdated : IEvent
{
    public DeviceData Properties { get; init; } = new();
}
