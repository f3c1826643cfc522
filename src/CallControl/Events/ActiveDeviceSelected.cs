/*
 * Event describing a selected device by PID, plugin, name, id and path; unset fields stay zero or
 * empty.
 */
using LensControlService.Events;

namespace CallControl.Events;

public class ActiveDeviceSelected : IEvent
{
    public uint DevicePid { get; init; } = 0;
    public Guid PluginId { get; init; } = Guid.Empty;
    public string DeviceName { get; init; } = string.Empty;
    public string DeviceId { get; init; } = string.Empty;
    public string DevicePath { get; init; } = string.Empty;
}
