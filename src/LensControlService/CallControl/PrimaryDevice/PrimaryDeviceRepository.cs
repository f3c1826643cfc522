/*
 * Tracks attached devices as a map from id to USB bus path, along with the current primary device
 * stored only as a path. Get requests and path updates look up that path among attached devices to
 * report an id. When no match exists, a get request raises GetPrimaryDevice, and an attach with
 * the matching path can raise PrimaryDeviceSet later. Set requests for unknown devices, or for the
 * device that is already primary, are dropped.
 */
using System;
using System.Collections.Concurrent;
using LensControlService.Events.Data;
using LensControlService.Utilities;

namespace LensControlService.CallControl.PrimaryDevice;

public interface IPrimaryDeviceRepository
{
    event Action<CallControlPrimaryDevice>? PrimaryDeviceSet;
    event Action<CallControlPrimaryDevice>? SetPrimaryDevice;
    event Action? GetPrimaryDevice;
    void OnGetPrimaryDeviceRequest();
    void OnSetPrimaryDeviceRequest(string deviceId);
    void OnPrimaryDevicePathUpdated(string devicePath);
    void OnDeviceAttached(DeviceData deviceData);
    void OnDeviceDetached(DeviceData deviceData);
}

public class PrimaryDeviceRepository : IPrimaryDeviceRepository
{
    /// <summary>
    /// An empty value means the primary is unknown. A get request then raises GetPrimaryDevice.
    /// </summary>
    private string primaryDevicePath = string.Empty;
    private readonly ConcurrentDictionary<string, string> attachedDevicesIdToPath = new();
    public event Action<CallControlPrimaryDevice>? PrimaryDeviceSet;
    public event Action<CallControlPrimaryDevice>? SetPrimaryDevice;
    public event Action? GetPrimaryDevice;

    public void OnGetPrimaryDeviceRequest()
    {
        if (string.IsNullOrWhiteSpace(primaryDevicePath))
        {
            GetPrimaryDevice?.Invoke();
        }
        else
        {
            // The scan is linear because the map is keyed by id. For example, with {A→"1-2",
            // B→"1-3"} and primary "1-3", this reports Id B, Path "1-3".
            foreach (var (id, path) in attachedDevicesIdToPath)
            {
                if (path.Equals(primaryDevicePath))
                {
                    PrimaryDeviceSet?.Invoke(new CallControlPrimaryDevice
                    {
                        Id = id,
                        Path = path
                    });
                    return;
                }
            }
            // The primary path is known but no attached device has it, so the device is requested
            // again.
            GetPrimaryDevice?.Invoke();
        }
    }

    public void OnSetPrimaryDeviceRequest(string deviceId)
    {
        if (!attachedDevicesIdToPath.ContainsKey(deviceId))
        {
            return;
        }
        string path = attachedDevicesIdToPath[deviceId];
        
        // Returns without an event when the requested device is already primary.
        if (primaryDevicePath.Equals(path))
        {
            return;
        }
        SetPrimaryDevice?.Invoke(new CallControlPrimaryDevice
        {
            Id = deviceId,
            Path = path
        });
    }

    public void OnPrimaryDevicePathUpdated(string devicePath)
    {
        // Returning early on an unchanged path keeps repeated updates from raising
        // PrimaryDeviceSet again.
        if (primaryDevicePath.Equals(devicePath))
        {
            return;
        }
        primaryDevicePath = devicePath;
        // If nothing matches, the path stays stored and OnDeviceAttached reports it once a device
        // with that path appears.
        foreach (var (id, path) in attachedDevicesIdToPath)
        {
            if (path.Equals(primaryDevicePath))
            {
                PrimaryDeviceSet?.Invoke(new CallControlPrimaryDevice
                {
                    Id = id,
                    Path = path
                });
                return;
            }
        }
    }

    public void OnDeviceAttached(DeviceData deviceData)
    {
        // Devices without a bus path are never tracked, so they cannot be set or reported as
        // primary.
        if (deviceData.UsbConnectionBusDeviceId != null && !string.IsNullOrEmpty(deviceData.UsbConnectionBusDeviceId))
        {
            attachedDevicesIdToPath[deviceData.DeviceId] = deviceData.UsbConnectionBusDeviceId;
            if (primaryDevicePath.Equals(deviceData.UsbConnectionBusDeviceId))
            {
                PrimaryDeviceSet?.Invoke(new CallControlPrimaryDevice
                {
                    Id = deviceData.DeviceId,
                    Path = deviceData.UsbConnectionBusDeviceId
                });
            }
        }
    }

    public void OnDeviceDetached(DeviceData deviceData)
    {
        // The primary path is kept after a detach, so reattaching a device with that path reports
        // it as primary again.
        attachedDevicesIdToPath.Remove(deviceData.DeviceId, out _);
    }
}
