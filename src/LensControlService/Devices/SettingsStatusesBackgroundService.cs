/*
 * Keeps a set of setting statuses for each attached device and publishes the whole set whenever it
 * changes. Attach and detach events create and drop a device's entry. DFU status responses add or
 * clear the statuses mapped from DFU warnings, and in-call updates add or clear UserIsInCall on
 * every known device. The in-call flag is stored separately so a device attached during a call
 * starts with that status.
 */
using Microsoft.Extensions.Logging;
using LensControlService.Events;
using LensControlService.Interfaces;
using LensControlService.Utilities;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace LensControlService.Devices;

/// <summary>
/// Subscribes to device attach/detach, DFU status and in-call events, aggregates setting statuses per device and publishes status updates.
/// </summary>
public sealed class SettingsStatusesBackgroundService : EventHandlingBackgroundService
{
    // Stores statuses per device; uses HashSet to avoid duplicates.
    private readonly ConcurrentDictionary<string, HashSet<SettingStatus>> deviceIdToStatuses = new();

    // Tracks whether the user is currently in a call, so newly attached devices get the status.
    private volatile bool isInCall;

    // Maps DFU warnings to their corresponding device settings statuses.
    private readonly Dictionary<DFUWarning, SettingStatus> dfuWarningToDeviceStatus = new()
    {
        { DFUWarning.DfuPending, SettingStatus.DfuPending },
    };

    public SettingsStatusesBackgroundService(ILogger<SettingsStatusesBackgroundService> logger, IBus eventBus)
        : base(logger, nameof(SettingsStatusesBackgroundService), eventBus, ShutdownTimeouts.DevicesBackgroundService)
    {
        _ = subscription.RegisterBlocking<DeviceAttached>(HandleDeviceAttached);
        _ = subscription.RegisterBlocking<DeviceDetached>(HandleDeviceDetached);
        _ = subscription.RegisterBlocking<DeviceDFUStatusResponse>(HandleDeviceDFUStatusResponse);
        _ = subscription.RegisterBlocking<InCallUpdated>(HandleInCallUpdated);
    }

    private void HandleDeviceAttached(DeviceAttached deviceAttached)
    {
        // TryAdd fails for a device that is already known, so a repeated attach keeps its existing
        // statuses and publishes nothing. A new device is published only if it receives
        // UserIsInCall.
        if (deviceIdToStatuses.TryAdd(deviceAttached.Properties.DeviceId, []) && isInCall)
        {
            AddStatusToDevice(deviceAttached.Properties.DeviceId, SettingStatus.UserIsInCall);
        }
    }

    private void HandleDeviceDetached(DeviceDetached deviceDetached)
    {
        deviceIdToStatuses.TryRemove(deviceDetached.Properties.DeviceId, out _);
    }

    private void HandleDeviceDFUStatusResponse(DeviceDFUStatusResponse deviceDFUStatusResponse)
    {
        // Each mapped warning becomes a (status, present) pair. With the single DfuPending entry,
        // a response listing DfuPending adds that status and a response without it removes it.
        var newSettingStatuses =
            dfuWarningToDeviceStatus
            .Select(x => (Status: x.Value, Present: deviceDFUStatusResponse.Statuses.Contains(x.Key)));

        var deviceId = deviceDFUStatusResponse.DeviceId;

        // Responses for devices without an entry, such as before attach or after detach, are
        // ignored.
        if (!deviceIdToStatuses.ContainsKey(deviceId))
        {
            return;
        }

        // Changes are collected so that at most one update is published per response. For example,
        // {UserIsInCall} plus a response listing DfuPending publishes {UserIsInCall, DfuPending}
        // once, while a repeated identical response publishes nothing.
        var changed = false;
        foreach (var (status, present) in newSettingStatuses)
        {
            if (present)
            {
                if (deviceIdToStatuses[deviceId].Add(status))
                {
                    changed = true;
                }
            }
            else
            {
                if (deviceIdToStatuses[deviceId].Remove(status))
                {
                    changed = true;
                }
            }
        }
        if (changed)
        {
            PublishDeviceStatusUpdate(deviceId);
        }
    }

    private void HandleInCallUpdated(InCallUpdated inCallUpdated)
    {
        // The flag is stored before devices are updated, so attaches handled afterwards see the
        // new value.
        isInCall = inCallUpdated.IsInCall;
        if (inCallUpdated.IsInCall)
        {
            AddStatusToAllDevices(SettingStatus.UserIsInCall);
        }
        else
        {
            RemoveStatusFromAllDevices(SettingStatus.UserIsInCall);
        }
    }

    private void AddStatusToDevice(string deviceId, SettingStatus deviceStatus)
    {
        // A device publishes only when its set actually changed, so a repeated in-call event sends
        // no duplicate updates.
        if (deviceIdToStatuses[deviceId].Add(deviceStatus))
        {
            PublishDeviceStatusUpdate(deviceId);
        }
    }

    private void RemoveStatusFromDevice(string deviceId, SettingStatus deviceStatus)
    {
        if (deviceIdToStatuses[deviceId].Remove(deviceStatus))
        {
            PublishDeviceStatusUpdate(deviceId);
        }
    }

    private void AddStatusToAllDevices(SettingStatus deviceStatus)
    {
        foreach (var deviceId in deviceIdToStatuses)
        {
            AddStatusToDevice(deviceId.Key, deviceStatus);
        }
    }

    private void RemoveStatusFromAllDevices(SettingStatus deviceStatus)
    {
        foreach (var deviceId in deviceIdToStatuses)
        {
            RemoveStatusFromDevice(deviceId.Key, deviceStatus);
        }
    }

    private void PublishDeviceStatusUpdate(string deviceId)
    {
        if (deviceIdToStatuses.TryGetValue(deviceId, out var statuses))
        {
            // A copy of the set is published, so later changes to the stored set are not seen
            // through the event.
            subscription.Publish(new DeviceStatusUpdate
            {
                DeviceId = deviceId,
                Statuses = new HashSet<SettingStatus>(statuses)
            });
        }
    }
}
