/*
 * Holds a snapshot of one device connection, copied field by field from a DeviceNotificationData
 * by the constructor.
 */
using LensControlService.DeviceLibraries;
using LensControlService.Utilities;

namespace LensControlService.Devices.Device;

internal record Connection
{
    public DeviceConnection Type { get; init; }
    public int Pid { get; init; }
    public string BusDeviceId { get; init; } = string.Empty;
    public string Address { get; init; } = string.Empty;
    public string Library { get; init; } = string.Empty;
    public string Interface { get; init; } = string.Empty;
    /// <summary>
    /// "Unknown" is only the initializer default; the constructor overwrites it with the
    /// notification's HandledBy value.
    /// </summary>
    public string HandledBy { get; init; } = "Unknown";

    public Connection(DeviceNotificationData data)
    {
        Type = data.Connection;
        Pid = data.Pid;
        BusDeviceId = data.BusDeviceId;
        Address = data.Address;
        Library = data.Library;
        Interface = data.Interface;
        HandledBy = data.HandledBy;
    }
}
