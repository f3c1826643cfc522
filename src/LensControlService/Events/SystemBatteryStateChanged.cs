/*
 * An event reporting whether the system is now running on battery power.
 */
using LensControlService.Utilities;

namespace LensControlService.Events;
public record SystemBatteryStateChanged : IEvent
{
    public bool OnBattery { get; init; }
}
