/*
 * Event naming a plugin and permitted connection types, which default to All.
 */
using CallControl.Plugins;
using LensControlService.Events;

namespace CallControl.Events;

public class ActiveDeviceRequested : IEvent
{
    public Guid PluginId { get; init; } = Guid.Empty;
    public SupportedDeviceConnectionType ConnectionType { get; init; } = SupportedDeviceConnectionType.All;
}
