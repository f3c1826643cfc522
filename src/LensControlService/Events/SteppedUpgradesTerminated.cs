/*
 * Event marking that stepped upgrades for the given device have ended.
 */
using LensControlService.Utilities;

namespace LensControlService.Events;

[AttSerializable]
public record SteppedUpgradesTerminated() : IEvent
{
    public string DeviceId { get; init; } = string.Empty;
}
