/*
 * Keeps a per-camera favorites profile in step with device events from the event bus and
 * republishes the resulting "Favorites" setting. Cameras are tracked with their primary connection
 * bus id in a concurrent map, which is filled by enumeration and attach events and trimmed on
 * deletion. Only ids in that map pass the support check, so settings-read, deletion, update and
 * slew events for other devices are dropped. A setting change either routes a "Favorites" JSON
 * payload to a profile action or saves one control setting through the favorites processor. Each
 * entry the processor returns is published as an enum setting.
 */
namespace LensControlService.Devices.Favorites;

using System.Collections.Concurrent;
using System.Text.Json;

using Events;

using LensControlService.Interfaces;

using Microsoft.Extensions.Logging;

using LensControlService.BraroRa;

using LensControlService.Utilities;

public sealed class FavoritesManagerBackgroundService : EventHandlingBackgroundService
{
    private readonly IFileSystem fileSystem;
    private readonly IFavoritesProcessor favoritesProcessor;

    // deviceId, primaryConnectionBusDeviceId
    private readonly ConcurrentDictionary<string, string> cameraDeviceIdToBusId = new();

    public FavoritesManagerBackgroundService(
        ILogger<FavoritesManagerBackgroundService> logger,
        IBus eventBus,
        IFileSystem fileSystem,
        IFavoritesProcessor favoritesProcessor) : base(logger, nameof(FavoritesManagerBackgroundService), eventBus)
    {
        this.fileSystem = fileSystem;
        this.favoritesProcessor = favoritesProcessor;

        // The camera map filled by enumeration and attach is what the other handlers check first,
        // so events for a camera not yet registered are ignored.
        this.subscription.RegisterBlocking<DevicesEnumerated>(HandleDevicesEnumerated);
        this.subscription.RegisterNonBlocking<DeviceAttached>(HandleDeviceAttached);
        this.subscription.RegisterNonBlocking<DeviceSettingsRead>(HandleSettingsReadAsync);
        this.subscription.RegisterNonBlocking<DeviceSettingUpdateRequested>(HandleDeviceSettingUpdateRequestedAsync);
        this.subscription.RegisterNonBlocking<DeviceSettingSlewStatus>(HandleDeviceSettingSlewStatusAsync);
        this.subscription.RegisterNonBlocking<DeviceDeleted>(HandleDeviceDeletedAsync);
    }

    /// <summary>
    /// Copies the reported settings into a list, gets or creates the stored entry from them, and
    /// publishes it so listeners see the current favorite after every settings read.
    /// </summary>
    private async Task HandleSettingsReadAsync(DeviceSettingsRead device)
    {
        if (!this.IsFavoritesSupportedDevice(device.DeviceId))
            return;

        List<Setting> settings = [.. device.Settings];
        FavoriteEntry result = await this.favoritesProcessor.GetOrCreateFavoriteAsync(device.DeviceId, settings, this.gracefulShutdownToken);

        this.PublishFavoriteSetting(device.DeviceId, result.PossibleValues, result.Value);
    }

    /// <summary>
    /// Only cameras are recorded, and the helper skips and logs any with an empty bus id, so they
    /// stay unsupported until a later event supplies one.
    /// </summary>
    private void HandleDevicesEnumerated(DevicesEnumerated devicesEnumerated)
    {
        foreach (DeviceData deviceData in devicesEnumerated.DevicesProperties)
        {
            if (deviceData.DeviceType == DeviceType.Camera)
            {
                this.TryAddCameraToDeviceIdBusIdDictionary(deviceData.DeviceId, deviceData.PrimaryConnectionBusDeviceId);
            }
        }
    }

    private async Task HandleDeviceAttached(DeviceAttached deviceAttached)
    {
        // initialize favorite settings for new attached device
        if (deviceAttached.Properties.DeviceType == DeviceType.Camera)
        {
            this.TryAddCameraToDeviceIdBusIdDictionary(deviceAttached.Properties.DeviceId, deviceAttached.Properties.PrimaryConnectionBusDeviceId);
            List<FavoriteEntry> favorites = await this.favoritesProcessor.LoadFavoritesAsync(this.gracefulShutdownToken);
            FavoriteEntry? entry = favorites.FirstOrDefault(f => f.DeviceId == deviceAttached.Properties.DeviceId);

            // A missing entry, an empty value or "None" means no favorite is selected, so nothing
            // is pushed to the freshly attached camera; otherwise it is applied with forceApply
            // set.
            if (entry != null && !string.IsNullOrEmpty(entry.Value) && entry.Value != "None")
            {
                await this.favoritesProcessor.UpdateFavoriteAsync(deviceAttached.Properties.DeviceId, entry.Value, this.gracefulShutdownToken, this.cameraDeviceIdToBusId, forceApply: true);
            }
        }
    }

    private async Task HandleDeviceDeletedAsync(DeviceDeleted deviceDeleted)
    {
        if (!this.IsFavoritesSupportedDevice(deviceDeleted.DeviceId))
            return;

        // The stored favorite is deleted before the map entry is removed, so the device still
        // counts as supported while the delete is awaited.
        await this.favoritesProcessor.DeleteFavoriteAsync(deviceDeleted.DeviceId, this.gracefulShutdownToken);
        this.cameraDeviceIdToBusId.TryRemove(deviceDeleted.DeviceId, out _);
    }

    /// <summary>
    /// An unrecognised action, or a payload that deserializes to null, yields null and nothing is
    /// published; malformed JSON makes Deserialize throw. User-driven "Update" passes forceApply
    /// false, unlike the attach path.
    /// </summary>
    private async Task HandleUpdateFavorite(string deviceId, string payload)
    {
        FavoritePayload? action = JsonSerializer.Deserialize<FavoritePayload>(payload);
        FavoriteEntry? result = action?.Action switch
        {
            "Edit" => await this.favoritesProcessor.EditFavoriteProfileAsync(deviceId, action.Value, this.gracefulShutdownToken),
            "Create" => await this.favoritesProcessor.CreateFavoriteProfileAsync(deviceId, action.Value, this.gracefulShutdownToken),
            "Update" => await this.favoritesProcessor.UpdateFavoriteAsync(deviceId, action.Value, this.gracefulShutdownToken, this.cameraDeviceIdToBusId, forceApply: false),
            "Reset" => await this.favoritesProcessor.ResetFavoriteAsync(deviceId, this.gracefulShutdownToken, this.cameraDeviceIdToBusId),
            "Remove" => await this.favoritesProcessor.RemoveFavoriteProfileAsync(deviceId, this.gracefulShutdownToken),
            _ => null
        };

        if (result != null)
            this.PublishFavoriteSetting(deviceId, result.PossibleValues, result.Value);
    }

    private async Task HandleUpdateSetting(string deviceId, string settingName, string settingValue, bool autoMode)
    {
        // "Favorites" must itself be listed in ControlSettings, or this check returns before the
        // branch below can route it.
        if (!FavoritesConstants.ControlSettings.Contains(settingName) || !this.IsFavoritesSupportedDevice(deviceId))
            return;

        if (settingName == "Favorites")
            await this.HandleUpdateFavorite(deviceId, settingValue);
        else
            await this.favoritesProcessor.SaveFavoriteSettingAsync(deviceId, settingName, settingValue, autoMode, this.gracefulShutdownToken);
    }

    private async Task HandleDeviceSettingUpdateRequestedAsync(DeviceSettingUpdateRequested request)
    {
        // A null setting value is passed on as an empty string rather than skipped.
        await this.HandleUpdateSetting(request.DeviceId, request.SettingName, request.SettingValue?.ToString() ?? string.Empty, request.AutoMode);
    }

    private async Task HandleDeviceSettingSlewStatusAsync(DeviceSettingSlewStatus request)
    {
        // Only a finished, successful slew is saved: Active false with Status true proceeds, while
        // Active true or Status false returns.
        if (request.Active || !request.Status)
            return;

        await this.HandleUpdateSetting(request.DeviceId, request.SettingName, request.Value.ToString(), autoMode: false);
    }

    private bool IsFavoritesSupportedDevice(string deviceId) => this.cameraDeviceIdToBusId.ContainsKey(deviceId);

    private bool TryAddCameraToDeviceIdBusIdDictionary(string deviceId, string primaryConnectionBusDeviceId)
    {
        if (string.IsNullOrEmpty(primaryConnectionBusDeviceId))
        {
            this.logger.LogInformation("Camera device {DeviceId} has empty {BusDeviceId} - device appears disconnected and will be ignored for favorites operations",
                                         deviceId, nameof(primaryConnectionBusDeviceId));
            return false; // don't add devices with empty primaryConnectionBusDeviceId as they are disconnected and not ready for favorites operations
        }

        // Indexer assignment rather than TryAdd, so a camera seen again with a new bus id replaces
        // the old mapping.
        this.cameraDeviceIdToBusId[deviceId] = primaryConnectionBusDeviceId;
        return true;
    }

    /// <summary>
    /// DefaultEnumValue "None" matches the value the attach handler treats as no favorite selected.
    /// </summary>
    private void PublishFavoriteSetting(string deviceId, List<string> possibleValues, string value)
    {
        this.subscription.Publish(new DeviceSettingValueRead
        {
            DeviceId = deviceId,
            Setting = new Setting
            {
                Name = "Favorites",
                Value = value,
                Meta = new BusListSettingsMetadata
                {
                    PossibleValues = possibleValues,
                    DefaultEnumValue = "None",
                    Type = "enum"
                }
            }
        });
    }
}
