/*
 * Keeps a per-device list of locked settings in memory, driven entirely by events that the
 * constructor subscribes to. Lock and unlock events add, replace or remove entries, and clear and
 * logout events wipe them. Other code asks CheckIfSettingIsLocked whether a device setting may be
 * changed. After cloud registration completes, the settings locked under the current application
 * id are resent to subscribers of SendLockedAppSettings as disabled, policy-marked app settings.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using LensControlService.Events;
using AppSetting = LensControlService.LensServiceApi.Messages.AppSetting;
using UpdateAppSettings = LensControlService.LensServiceApi.Messages.UpdateAppSettings;
using Microsoft.Extensions.Logging;
using System;

namespace LensControlService.LensServiceApi.SocketServer;

sealed class LockedSettings
{
    private readonly ILogger<LockedSettings> logger;
    private readonly Func<string?> getApplicationId;
    /// <summary>
    /// Arrays stored here are never changed in place; every update builds a new array, so a reader
    /// always sees a whole snapshot.
    /// </summary>
    private readonly ConcurrentDictionary<string, LockedSetting[]> deviceIdToLockedSetting = new();
    private readonly ISubscription subscription;

    public LockedSettings(
        ILogger<LockedSettings> logger,
        ISubscription subscription,
        Func<string?> getApplicationId)
    {
        this.logger = logger;
        this.subscription = subscription;
        this.getApplicationId = getApplicationId;
        // The handlers are registered here, so events published before construction are not seen.
        subscription.RegisterBlocking<LensCloudRegistrationComplete>(this.HandleLensCloudRegistrationComplete);
        subscription.RegisterBlocking<LockedSettingUpdated>(this.HandleLockedSettingUpdated);
        subscription.RegisterBlocking<ClearLockedSettings>(this.HandleClearLockedSettings);
        subscription.RegisterBlocking<LensCloudRegistrationTerminated>(this.HandleUserLoggedOut);
    }

    public bool CheckIfSettingIsLocked(string deviceId, string settingName)
    {
        return deviceIdToLockedSetting.TryGetValue(deviceId, out var lockedSettings)
            && lockedSettings.Any(s => s.SettingName == settingName);
    }

    private void HandleLockedSettingUpdated(LockedSettingUpdated incomingEvent)
    {
        // LockSetting is compared with true and false explicitly, so a null value leaves the state
        // unchanged.
        if (incomingEvent.LockSetting == true)
        {
            var lockedSetting = new LockedSetting(incomingEvent.SettingName, incomingEvent.Value);
            deviceIdToLockedSetting.AddOrUpdate(
                incomingEvent.DeviceId,
                [lockedSetting],
                (key, existing) =>
                {
                    if (!existing.Any(s => s.SettingName == incomingEvent.SettingName))
                    {
                        // Different setting name
                        return [..existing, lockedSetting];
                    }

                    // A lock for a name that already exists replaces that entry in place, keeping
                    // the order: [A=1, B=2] plus B=5 gives [A=1, B=5].
                    return existing.Select(s => s.SettingName == incomingEvent.SettingName ? lockedSetting : s).ToArray();
                });
        }
        else if (incomingEvent.LockSetting == false)
        {
            // Returning early stops AddOrUpdate from creating an empty entry for an unknown
            // device.
            if (!deviceIdToLockedSetting.ContainsKey(incomingEvent.DeviceId))
            {
                return;
            }

            // If the key vanished after the check, AddOrUpdate adds an empty array, which the
            // removal below then deletes.
            var updatedSettings = deviceIdToLockedSetting.AddOrUpdate(
                incomingEvent.DeviceId,
                [],
                (key, existing) => existing.Where(s => s.SettingName != incomingEvent.SettingName).ToArray());

            if (0 == updatedSettings.Length)
            {
                // Removing by key and value deletes the entry only while it still holds this same
                // array, so a lock added concurrently is not lost.
                deviceIdToLockedSetting.TryRemove(new KeyValuePair<string, LockedSetting[]>(incomingEvent.DeviceId, updatedSettings));
            }
        }
    }

    private void HandleClearLockedSettings(ClearLockedSettings incomingEvent)
    {
        if (string.IsNullOrEmpty(incomingEvent.DeviceId))
        {
            logger.LogInformation("Clearing locked settings for all devices");
            deviceIdToLockedSetting.Clear();
        }
        else
        {
            logger.LogInformation("[{DeviceId}] Clearing locked settings", incomingEvent.DeviceId);
            // A device with no entry is a no-op.
            deviceIdToLockedSetting.TryRemove(incomingEvent.DeviceId, out var _);
        }
    }

    private void HandleUserLoggedOut(LensCloudRegistrationTerminated user)
    {
        logger.LogInformation("User logged out, now clearing locked settings for all devices");
        deviceIdToLockedSetting.Clear();
        // Publishing after the local clear also tells other subscribers of ClearLockedSettings to
        // reset.
        subscription.Publish(new ClearLockedSettings());
    }

    public event Action<UpdateAppSettings>? SendLockedAppSettings;

    private void HandleLensCloudRegistrationComplete(LensCloudRegistrationComplete evt)
    {
        // The application id is looked up as if it were a device id, so app-level locks share the
        // same map.
        string? appId = getApplicationId();
        if (appId is null || !deviceIdToLockedSetting.TryGetValue(appId, out var locked) || 0 == locked.Length)
        {
            logger.LogDebug("No locked application settings to replay on IoT reconnect");
            return;
        }

        logger.LogInformation("Resending {Count} locked application setting(s) to client after IoT reconnect", locked.Length);
        // ToDictionary would throw on duplicate names, but the update path keeps names unique per
        // key.
        var settings = locked.ToDictionary(
            keySelector: s => s.SettingName,
            elementSelector: s => new AppSetting
            {
                Value = s.Value?.ToString() ?? string.Empty,
                Enabled = false,
                Statuses = new[] { LensControlService.Utilities.SettingStatus.DeviceSettingsPolicy }
            });

        // With no subscriber attached, nothing is sent.
        SendLockedAppSettings?.Invoke(new UpdateAppSettings
        {
            Settings = settings
        });
    }
}
