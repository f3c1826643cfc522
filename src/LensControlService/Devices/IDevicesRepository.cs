/*
 * Central registry of devices. It exposes attached devices, as a set or one at a time by ID, and
 * historical devices. It raises events for enumeration, attach, detach, updates, DFU status,
 * setting changes and historical removals. It can remove one or all historical devices, with
 * single removal reporting success as a bool. It is disposable.
 */
using LensControlService.Devices.Device;
using LensControlService.Utilities;
using System.Collections.Immutable;
using LensControlService.BraroRa;

namespace LensControlService.Devices;

public interface IDevicesRepository : IDisposable
{
    event Action<IEnumerable<IAttachedDevice>> DevicesEnumerated;
    event Action<IAttachedDevice> DeviceAttached;
    event Action<IAttachedDevice> DeviceDetached;
    event Action<IAttachedDevice> DeviceUpdated;
    event Action<IAttachedDevice, DeviceManagedDFUStatus> DeviceManagedDfuStatusChanged;
    event Action<IDevice> HistoricalDeviceRemoved;
    event Action<IAttachedDevice, Setting> DeviceSettingChanged;

    IEnumerable<IDevice> GetHistoricalDevices();

    IEnumerable<IAttachedDevice> GetAttachedDevices();

    IAttachedDevice GetAttachedDevice(string deviceId);

    Task<IImmutableList<DeviceData>> GetAllDevicesPropertiesAsync(CancellationToken gracefulShutdownToken);
    Task RemoveHistoricalDevicesAsync();

    Task<bool> RemoveHistoricalDeviceAsync(string deviceId);

    Task FinalizeDetachDeviceAsync(IAttachedDevice device);
}
