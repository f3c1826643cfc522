/*
 * Presents a stored device record as a disconnected, detached device, with Active filtering by
 * state and device ID.
 */
using LensControlService.Utilities;

namespace LensControlService.Devices.Device;

internal class HistoricalDevice : IDevice
{
    private readonly bool includeAllDevices;
    public string DeviceId { get; }
    public DeviceData Properties { get; }

    /// <summary>
    /// Because the constructor forces State to Disconnected, Active comes down to a non-blank
    /// DeviceId unless the state is changed later. includeAllDevices only matters for Offline.
    /// </summary>
    public bool Active =>
        Properties.State != DeviceState.Connected
        && (includeAllDevices || Properties.State != DeviceState.Offline)
        && Properties.State != DeviceState.Error
        && !string.IsNullOrWhiteSpace(Properties.DeviceId);

    public HistoricalDevice(
        DeviceData deviceData,
        bool includeAllDevices)
    {
        this.includeAllDevices = includeAllDevices;

        DeviceId = deviceData.DeviceId;
        Properties = deviceData with
        {
            State = DeviceState.Disconnected,
            Attached = false,
        };
    }
}
