/*
 * Keeps each softphone plugin's audio device activation in step with the devices that are plugged
 * in. A plugin's stored selection in IActiveDeviceStore is matched first against the LCS device
 * list and then against a system device. Its metadata is resolved, and the store entry is re-read
 * before pluginManager.SetActiveDevice is called and the outcome is recorded.
 * RefreshActiveDeviceForAllPlugins, run on every capture-device arrival, chains three passes:
 * deactivate what disappeared, retry stored selections that are not active, then pick defaults for
 * plugins still without an activated device. Every public entry point takes deviceActivationLock.
 * The passes call each other while holding it, which works because a C# lock is reentrant on the
 * same thread.
 */
using System.Linq;
using CallControl.LcsDevices;
using CallControl.Plugins;
using CallControl.Services.ActiveDeviceStore;
using CallControl.Services.DeviceMatcher;
using CallControl.Services.DeviceMetadataResolver;
using CallControl.Softphones;
using CallControl.Utilities;
using LensControlService.LensServiceApi.Messages;
using LensControlService.Utilities;
using Microsoft.Extensions.Logging;

namespace CallControl.Services.PluginDeviceActivator;

/// <summary>
/// Coordinates device activation, deactivation, and default device assignment for softphone plugins.
/// All operations are serialized through a single lock to prevent concurrent activations.
/// </summary>
public sealed class PluginDeviceActivator : IPluginDeviceActivator, IDisposable
{
    private readonly ILogger<PluginDeviceActivator> logger;
    private readonly IActiveDeviceStore activeDeviceStore;
    private readonly IDeviceMatcher deviceMatcher;
    private readonly IDeviceMetadataResolver deviceMetadataResolver;
    private readonly ISoftphonePluginManager pluginManager;
    private readonly ILcsDeviceRepository lcsDeviceRepository;
    private readonly ISystemAudioDeviceEnumerator systemAudioDeviceEnumerator;
    /// <summary>
    /// Shared by every public method. Nested calls such as Refresh → SetDefault → ActivateDefault
    /// re-enter it on the same thread, so a whole refresh runs as one unit that no other activation
    /// call can interleave with.
    /// </summary>
    private readonly object deviceActivationLock = new();

    // Tracks whether Dispose has been called; 0 = not disposed, 1 = disposed.
    private int disposed;

    // =========================================================================
    // Construction / disposal
    // =========================================================================

    /// <summary>
    /// Initializes a new instance of the <see cref="PluginDeviceActivator"/> class
    /// and subscribes to capture device arrivals for refresh.
    /// </summary>
    /// <param name="logger">The logger instance.</param>
    /// <param name="activeDeviceStore">The active device store.</param>
    /// <param name="deviceMatcher">The device matcher.</param>
    /// <param name="deviceMetadataResolver">The device metadata resolver.</param>
    /// <param name="pluginManager">The softphone plugin manager.</param>
    /// <param name="lcsDeviceRepository">The LCS device repository.</param>
    /// <param name="systemAudioDeviceEnumerator">The system audio device enumerator.</param>
    public PluginDeviceActivator(
        ILogger<PluginDeviceActivator> logger,
        IActiveDeviceStore activeDeviceStore,
        IDeviceMatcher deviceMatcher,
        IDeviceMetadataResolver deviceMetadataResolver,
        ISoftphonePluginManager pluginManager,
        ILcsDeviceRepository lcsDeviceRepository,
        ISystemAudioDeviceEnumerator systemAudioDeviceEnumerator)
    {
        this.logger = logger;
        this.activeDeviceStore = activeDeviceStore;
        this.deviceMatcher = deviceMatcher;
        this.deviceMetadataResolver = deviceMetadataResolver;
        this.pluginManager = pluginManager;
        this.lcsDeviceRepository = lcsDeviceRepository;
        this.systemAudioDeviceEnumerator = systemAudioDeviceEnumerator;

        // The handler runs on whatever thread raises CaptureDeviceArrived, and it blocks there
        // until the full refresh finishes. Dispose removes this subscription.
        systemAudioDeviceEnumerator.CaptureDeviceArrived += OnCaptureDevicesArrived;
    }

    /// <summary>
    /// Unsubscribes from device enumerator events. Safe to call multiple times.
    /// </summary>
    public void Dispose()
    {
        // Interlocked.Exchange returns the previous flag, so only the first caller sees 0 and
        // unsubscribes. Concurrent or repeated calls return without touching the event.
        if (Interlocked.Exchange(ref disposed, 1) != 0)
        {
            return;
        }

        systemAudioDeviceEnumerator.CaptureDeviceArrived -= OnCaptureDevicesArrived;
    }

    // =========================================================================
    // Event-driven refresh
    // =========================================================================

    /// <summary>
    /// Called when capture devices arrive. Triggers a refresh of all plugin device activations.
    /// </summary>
    private void OnCaptureDevicesArrived(IReadOnlyList<string> deviceIds)
    {
        logger.LogInformation(
            "OnCaptureDevicesArrived(): {Count} capture device(s) arrived. Re-triggering device activation.",
            deviceIds.Count);

        // The arrived IDs are only counted for the log. The refresh re-evaluates every plugin, not
        // just the ones that might use the new devices.
        RefreshActiveDeviceForAllPlugins();
    }

    // =========================================================================
    // Activation
    // =========================================================================

    /// <summary>
    /// Activates the device already stored for the specified plugin.
    /// </summary>
    /// <param name="pluginGuid">The plugin GUID.</param>
    public bool ActivateDeviceForPlugin(Guid pluginGuid)
    {
        lock (deviceActivationLock)
        {
            try
            {
                var pluginName = GetPluginName(pluginGuid);
                // The first read supplies the name and ID used for matching. A null entry means
                // nothing was ever selected, so the plugin is not reset and the store is left
                // untouched.
                var activeDevice = activeDeviceStore.GetActiveDevice(pluginGuid);
                if (activeDevice == null)
                {
                    logger.LogError("ActivateDeviceForPlugin({PluginName}) Can't activate device, no device is selected.", pluginName);
                    return false;
                }

                var lcsDevices = lcsDeviceRepository.GetDevices();
                // With an empty LCS list no match is possible, so the plugin is reset. The stored
                // selection is kept so a later refresh can try again.
                if (!lcsDevices.Any())
                {
                    logger.LogInformation("ActivateDeviceForPlugin({PluginName}) Can't check for Valnenex devices. LCS device list is empty.", pluginName);
                    pluginManager.ResetActiveDevice(pluginGuid);
                    return false;
                }

                // This is the only failure that also deletes the stored selection, because the
                // device is judged unsupported rather than temporarily unavailable. Afterwards
                // SetDefaultDeviceForPluginsWithoutActiveDevice sees no entry and may assign a
                // default.
                var matchingLcsDevice = FindMatchingLcsDevice(pluginGuid, activeDevice, lcsDevices);
                if (matchingLcsDevice == null)
                {
                    logger.LogInformation("ActivateDeviceForPlugin({PluginName}) Can't activate device. Unsupported device: {DeviceName}", pluginName, activeDevice.DeviceName);
                    pluginManager.ResetActiveDevice(pluginGuid);
                    activeDeviceStore.Remove(pluginGuid);
                    return false;
                }

                logger.LogInformation("ActivateDeviceForPlugin({PluginName}) Matched device {DeviceName} in LCS list.", pluginName, matchingLcsDevice.SystemName);

                // The pattern both filters out null and names the non-null result systemDevice.
                // For the ZOOM plugin this is simply the SystemDevice already stored.
                if (FindMatchingSystemDevice(pluginGuid, matchingLcsDevice, activeDevice) is not IDevice systemDevice)
                {
                    logger.LogWarning("ActivateDeviceForPlugin({PluginName}) No matching system device found for {DeviceName}.", pluginName, activeDevice.DeviceName);
                    pluginManager.ResetActiveDevice(pluginGuid);
                    return false;
                }

                var metadataResult = deviceMetadataResolver.ResolveMetadata(pluginGuid, matchingLcsDevice, systemDevice);
                if (metadataResult.IsFailure)
                {
                    logger.LogError("ActivateDeviceForPlugin({PluginName}) Failed to resolve device metadata: {Error}", pluginName, metadataResult.Error);
                    pluginManager.ResetActiveDevice(pluginGuid);
                    return false;
                }

                // The store is read again instead of reusing activeDevice, so whatever entry the
                // store holds after metadata resolution is what gets activated.
                var resolvedDevice = activeDeviceStore.GetActiveDevice(pluginGuid);
                if (resolvedDevice?.SystemDevice == null)
                {
                    logger.LogError("ActivateDeviceForPlugin({PluginName}) No system device found after metadata resolution.", pluginName);
                    pluginManager.ResetActiveDevice(pluginGuid);
                    return false;
                }

                // The activation result is written back as the Activated flag even on failure.
                // Later passes use this flag to decide what to deactivate, retry or default.
                var success = pluginManager.SetActiveDevice(resolvedDevice.SystemDevice, pluginGuid);
                activeDeviceStore.SetActivated(pluginGuid, success);

                if (success)
                {
                    logger.LogInformation("ActivateDeviceForPlugin({PluginName}) Device activated: {DeviceName}", pluginName, resolvedDevice.DeviceName);
                }
                else
                {
                    logger.LogError("ActivateDeviceForPlugin({PluginName}) Device failed to activate: {DeviceName}", pluginName, resolvedDevice.DeviceName);
                }

                return success;
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "ActivateDeviceForPlugin({PluginGuid}) Exception thrown.", pluginGuid);
                return false;
            }
        }
    }

    /// <summary>
    /// Selects and activates the default device for a plugin based on its connection type.
    /// </summary>
    /// <param name="pluginGuid">The plugin GUID.</param>
    /// <param name="connectionType">The supported connection type.</param>
    public bool ActivateDefaultDeviceForPlugin(Guid pluginGuid, SupportedDeviceConnectionType connectionType)
    {
        lock (deviceActivationLock)
        {
            try
            {
                var pluginName = GetPluginName(pluginGuid);
                // The default path never reads a prior selection. It starts from the connection
                // type, for example UsbWithVid for the TEAMS plugin, and lets deviceMatcher pick
                // the LCS device.
                var lcsResult = deviceMatcher.MatchLcsDeviceByConnectionType(connectionType);
                if (lcsResult.IsFailure)
                {
                    logger.LogWarning("ActivateDefaultDeviceForPlugin({PluginName}) {Error}", pluginName, lcsResult.Error);
                    pluginManager.ResetActiveDevice(pluginGuid);
                    return false;
                }

                var lcsDevice = lcsResult.Value;
                logger.LogInformation("ActivateDefaultDeviceForPlugin({PluginName}) Found device {DeviceName}.", pluginName, lcsDevice.SystemName);

                var systemResult = deviceMatcher.MatchSystemDeviceByLcsDevice(lcsDevice);
                if (systemResult.IsFailure)
                {
                    logger.LogWarning("ActivateDefaultDeviceForPlugin({PluginName}) {Error}", pluginName, systemResult.Error);
                    pluginManager.ResetActiveDevice(pluginGuid);
                    return false;
                }

                var systemDevice = systemResult.Value;

                // No store entry is written here before resolution. Activation can only succeed if
                // the store holds an entry with a SystemDevice once ResolveMetadata returns, as
                // checked below.
                var metadataResult = deviceMetadataResolver.ResolveMetadata(pluginGuid, lcsDevice, systemDevice);
                if (metadataResult.IsFailure)
                {
                    logger.LogError("ActivateDefaultDeviceForPlugin({PluginName}) Failed to resolve metadata: {Error}", pluginName, metadataResult.Error);
                    pluginManager.ResetActiveDevice(pluginGuid);
                    return false;
                }

                var resolvedDevice = activeDeviceStore.GetActiveDevice(pluginGuid);
                if (resolvedDevice?.SystemDevice == null)
                {
                    logger.LogError("ActivateDefaultDeviceForPlugin({PluginName}) No system device found after metadata resolution.", pluginName);
                    pluginManager.ResetActiveDevice(pluginGuid);
                    return false;
                }

                var success = pluginManager.SetActiveDevice(resolvedDevice.SystemDevice, pluginGuid);
                // The flag is recorded exactly as in ActivateDeviceForPlugin, so default and
                // user-selected devices are treated alike by later deactivation and retry passes.
                activeDeviceStore.SetActivated(pluginGuid, success);

                if (success)
                {
                    logger.LogInformation("ActivateDefaultDeviceForPlugin({PluginName}) Device activated: {DeviceName}", pluginName, resolvedDevice.DeviceName);
                }
                else
                {
                    logger.LogError("ActivateDefaultDeviceForPlugin({PluginName}) Device failed to activate: {DeviceName}", pluginName, resolvedDevice.DeviceName);
                }

                return success;
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "ActivateDefaultDeviceForPlugin({PluginGuid}) Exception thrown.", pluginGuid);
                return false;
            }
        }
    }

    // =========================================================================
    // Deactivation
    // =========================================================================

    /// <summary>
    /// Deactivates any activated plugin devices that are no longer connected.
    /// </summary>
    public void DeactivateDisconnectedPluginDevices()
    {
        lock (deviceActivationLock)
        {
            // Only entries flagged Activated are checked. An entry that never activated is left
            // for ActivateSelectedButInactiveDevicesForAllPlugins to retry.
            foreach (var (pluginGuid, deviceInfo) in activeDeviceStore.GetAllActiveDevices())
            {
                if (!deviceInfo.Activated)
                {
                    continue;
                }

                // Matching uses SupportedDeviceConnectionType.All whatever type selected the
                // device. A device counts as connected if any LCS device matches its name or ID
                // under any connection type.
                var deviceMatch = deviceMatcher.MatchLcsDeviceByNameOrId(deviceInfo.DeviceName, deviceInfo.DeviceId, SupportedDeviceConnectionType.All);
                if (deviceMatch.IsFailure)
                {
                    logger.LogInformation(
                        "DeactivateDisconnectedPluginDevices(): Device {DeviceName} for plugin {PluginGuid} is no longer connected. Resetting.",
                        deviceInfo.DeviceName,
                        pluginGuid);
                    // The plugin is reset but the store entry is kept and only flagged inactive.
                    // If the device returns, the retry pass can restore the same selection instead
                    // of a default.
                    pluginManager.ResetActiveDevice(pluginGuid);
                    activeDeviceStore.SetActivated(pluginGuid, false);
                }
            }
        }
    }

    // =========================================================================
    // Default device assignment
    // =========================================================================

    /// <summary>
    /// Sets the default device for plugins that do not already have an active device.
    /// </summary>
    public void SetDefaultDeviceForPluginsWithoutActiveDevice()
    {
        lock (deviceActivationLock)
        {
            logger.LogInformation("SetDefaultDeviceForPluginsWithoutActiveDevice(): Setting default devices for plugins without active device.");

            // The plugin list is materialized up front, so the GUIDs come from one snapshot taken
            // inside the lock.
            var pluginGuids = pluginManager.GetPluginList()
                .Select(p => p.PluginGuid)
                .ToList();

            // Find plugins that don't have an active device or whose device is not activated.
            var pluginsNeedingDefault = pluginGuids
                .Where(pluginGuid =>
                {
                    var deviceInfo = activeDeviceStore.GetActiveDevice(pluginGuid);
                    return deviceInfo is null || !deviceInfo.Activated;
                })
                .ToList();

            foreach (var pluginGuid in pluginsNeedingDefault)
            {
                // For example, a TEAMS plugin only gets a default found with UsbWithVid, while any
                // other GUID accepts a device of any connection type. Each call's boolean result
                // is ignored, so one plugin's failure does not stop the rest.
                var connectionType = pluginGuid == PluginGuid.TEAMS
                    ? SupportedDeviceConnectionType.UsbWithVid
                    : SupportedDeviceConnectionType.All;
                ActivateDefaultDeviceForPlugin(pluginGuid, connectionType);
            }
        }
    }

    // =========================================================================
    // Selected-inactive device activation
    // =========================================================================

    /// <summary>
    /// Activates previously selected devices that were not activated initially.
    /// </summary>
    public void ActivateSelectedButInactiveDevicesForAllPlugins()
    {
        lock (deviceActivationLock)
        {
            logger.LogInformation("ActivateSelectedButInactiveDevicesForAllPlugins(): Activating selected but inactive devices for all plugins.");

            // For each GUID the store reports as having an inactive device, the entry is read
            // again. An entry that is now missing is skipped rather than treated as an error.
            var pluginsWithInactiveDevices = activeDeviceStore.GetPluginsWithInactiveDevices();
            foreach (var pluginGuid in pluginsWithInactiveDevices)
            {
                var deviceInfo = activeDeviceStore.GetActiveDevice(pluginGuid);
                if (deviceInfo is null)
                {
                    continue;
                }

                logger.LogInformation(
                    "ActivateSelectedButInactiveDevicesForAllPlugins(): Found previously selected but not activated device {DeviceName} for plugin {PluginGuid}. Attempting to activate it.",
                    deviceInfo.DeviceName,
                    pluginGuid);

                // Passes the stored fields back through UpdatePluginActiveDevice. That replaces
                // the entry with a fresh object, so the SystemDevice is re-matched against current
                // system devices before activation is retried.
                UpdatePluginActiveDevice(pluginGuid, deviceInfo.DeviceName, deviceInfo.DeviceId, deviceInfo.DevicePath, deviceInfo.DevicePid);
            }
        }
    }

    // =========================================================================
    // Orchestration
    // =========================================================================

    /// <summary>
    /// Refreshes active and inactive device selection for all plugins and ensures defaults exist.
    /// </summary>
    public void RefreshActiveDeviceForAllPlugins()
    {
        lock (deviceActivationLock)
        {
            logger.LogInformation("RefreshActiveDeviceForAllPlugins(): Refreshing active devices for all plugins.");

            // The order matters. Step one flags unplugged devices inactive, step two tries to
            // restore every stored but inactive selection, and step three assigns defaults only to
            // what is still unactivated. For example, if plugin A's activated headset disappears,
            // step one resets A. If step two's match then fails as unsupported, the entry is
            // removed and step three picks a default for A.
            DeactivateDisconnectedPluginDevices();
            ActivateSelectedButInactiveDevicesForAllPlugins();
            SetDefaultDeviceForPluginsWithoutActiveDevice();
        }
    }

    /// <summary>
    /// Updates the active device for a plugin by device ID or name, then activates it.
    /// </summary>
    public void UpdatePluginActiveDevice(Guid pluginGuid, string deviceName, string deviceId, string devicePath, uint devicePid)
    {
        lock (deviceActivationLock)
        {
            // A failed match leaves SystemDevice null. The selection is stored anyway, and
            // activation then depends on finding a system device later in ActivateDeviceForPlugin.
            // For the ZOOM plugin it depends on this stored value directly.
            var systemResult = deviceMatcher.MatchSystemDeviceByIdOrName(deviceId, deviceName);
            var systemDevice = systemResult.IsSuccess ? systemResult.Value : null;

            // The whole entry is replaced, so any earlier state for this plugin, including its
            // Activated flag, is superseded by the new object's initial values.
            activeDeviceStore.SetActiveDevice(pluginGuid, new ActiveAudioDeviceInfo
            {
                PluginId = pluginGuid,
                DeviceId = deviceId,
                DeviceName = deviceName,
                DevicePath = devicePath,
                DevicePid = devicePid,
                SystemDevice = systemDevice,
            });

            // The boolean result is discarded. Callers learn the outcome only through the store's
            // Activated flag and the logs.
            ActivateDeviceForPlugin(pluginGuid);
        }
    }

    // =========================================================================
    // Private helpers
    // =========================================================================

    /// <summary>
    /// Finds the matching LCS device for the given plugin and device info.
    /// Uses serial number matching for Webex, device path matching for Zoom, and name contains matching for others.
    /// </summary>
    private LensControlService.LensServiceApi.Messages.Device? FindMatchingLcsDevice(
        Guid pluginGuid,
        ActiveAudioDeviceInfo deviceInfo,
        IEnumerable<LensControlService.LensServiceApi.Messages.Device> lcsDevices)
    {
        // For the ZOOM plugin, matching is by path alone and skips the Online and Attached checks
        // applied to the other plugins.
        if (pluginGuid == PluginGuid.ZOOM)
        {
            return FindLcsDeviceByPath(pluginGuid, lcsDevices);
        }

        if (pluginGuid == PluginGuid.WEBEX)
        {
            // For the WEBEX plugin the stored DeviceId is compared to the LCS serial number
            // without regard to case. If nothing matches, control falls through to the name match
            // below instead of returning null.
            var webexDevice = lcsDevices.FirstOrDefault(d =>
                d.State == DeviceState.Online
                && d.Attached
                && !string.IsNullOrEmpty(d.SerialNumber)
                && string.Equals(d.SerialNumber, deviceInfo.DeviceId, StringComparison.OrdinalIgnoreCase));

            if (webexDevice != null)
            {
                return webexDevice;
            }
        }

        // The stored name must contain the LCS SystemName, not the reverse. For example, a stored
        // "Headset Pro (USB)" matches SystemName "Headset Pro". The first qualifying device in
        // enumeration order wins, so a shorter SystemName listed earlier can match before a more
        // specific one.
        return lcsDevices.FirstOrDefault(d =>
            d.State == DeviceState.Online
            && d.Attached
            && !string.IsNullOrEmpty(d.SystemName)
            && deviceInfo.DeviceName.Contains(d.SystemName, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Finds an LCS device by matching its path with the active device path.
    /// </summary>
    private LensControlService.LensServiceApi.Messages.Device? FindLcsDeviceByPath(
        Guid pluginGuid,
        IEnumerable<LensControlService.LensServiceApi.Messages.Device> lcsDevices)
    {
        // The path comes from the store, not from deviceInfo. An empty or whitespace result means
        // no comparable value exists, so null is returned and the caller resets the plugin.
        var activeDevicePath = GetActiveDevicePath(pluginGuid);
        if (string.IsNullOrWhiteSpace(activeDevicePath))
        {
            logger.LogError("FindLcsDeviceByPath() Failed to get device path for plugin {PluginGuid}.", pluginGuid);
            return null;
        }

        // Equality is case-insensitive and checks neither the online nor the attached state. The
        // first device whose path equals the active path is returned.
        var device = lcsDevices.FirstOrDefault(d =>
            d.Path.Equals(activeDevicePath, StringComparison.OrdinalIgnoreCase));

        if (device != null)
        {
            logger.LogInformation("FindLcsDeviceByPath() Matched by path: {Path}", activeDevicePath);
        }

        return device;
    }

    /// <summary>
    /// Gets the device path or device ID from the active device info for a plugin.
    /// </summary>
    private string GetActiveDevicePath(Guid pluginGuid)
    {
        // An empty string is the "not found" value, which FindLcsDeviceByPath checks for.
        if (!activeDeviceStore.HasActiveDevice(pluginGuid))
        {
            logger.LogError("GetActiveDevicePath() No active device for plugin {PluginGuid}.", pluginGuid);
            return string.Empty;
        }

        var deviceInfo = activeDeviceStore.GetActiveDevice(pluginGuid);

        LensControlService.LensServiceApi.Messages.Device? resolvedDevice = null;
        if (deviceInfo?.SystemDevice != null)
        {
            // The stored SystemDevice is tried first because it is the most direct link to an LCS
            // device. The name-or-ID match below runs only when there is no SystemDevice or this
            // match fails.
            var result = deviceMatcher.MatchLcsDeviceBySystemDevice(deviceInfo.SystemDevice);
            if (result.IsSuccess)
            {
                resolvedDevice = result.Value;
            }
        }

        if (resolvedDevice == null)
        {
            var result = deviceMatcher.MatchLcsDeviceByNameOrId(
                deviceInfo?.DeviceName ?? string.Empty,
                deviceInfo?.DeviceId ?? string.Empty,
                SupportedDeviceConnectionType.All);
            if (result.IsSuccess)
            {
                resolvedDevice = result.Value;
            }
        }

        // With no LCS match, the stored DeviceId is returned in place of a path. For example, if
        // neither match succeeds and DeviceId is "X", the caller compares "X" against each LCS
        // Path.
        return resolvedDevice?.Path ?? deviceInfo?.DeviceId ?? string.Empty;
    }

    /// <summary>
    /// Finds the matching system device for the given plugin and LCS device.
    /// </summary>
    private IDevice? FindMatchingSystemDevice(
        Guid pluginGuid,
        LensControlService.LensServiceApi.Messages.Device lcsDevice,
        ActiveAudioDeviceInfo deviceInfo)
    {
        // The ZOOM plugin reuses the SystemDevice captured when the selection was stored. It may
        // be null, which the caller treats as "no matching system device".
        if (pluginGuid == PluginGuid.ZOOM)
        {
            return deviceInfo.SystemDevice;
        }

        // Any failure from the matcher is turned into null. The error text is dropped, and the
        // caller logs its own warning instead.
        var result = deviceMatcher.MatchSystemDeviceByLcsDevice(lcsDevice);
        if (result.IsSuccess)
        {
            return result.Value;
        }

        return null;
    }

    /// <summary>
    /// Resolves the plugin display name from its GUID using known constants, falling back to the GUID string.
    /// </summary>
    private static string GetPluginName(Guid pluginGuid)
    {
        // The name is used only in log messages. Six GUIDs have fixed display names, and any other
        // GUID is logged as its string form.
        if (pluginGuid == PluginGuid.ZOOM)
        {
            return "Zoom";
        }

        if (pluginGuid == PluginGuid.TEAMS)
        {
            return "Microsoft Teams";
        }

        if (pluginGuid == PluginGuid.WEBEX)
        {
            return "Webex";
        }

        if (pluginGuid == PluginGuid.JABBER)
        {
            return "Cisco Jabber";
        }

        if (pluginGuid == PluginGuid.GALDEVIA_WORKPLACE)
        {
            return "Galdevia IX Workplace";
        }

        if (pluginGuid == PluginGuid.GALDEVIA_ONE_X_AGENT)
        {
            return "Galdevia one-X Agent";
        }

        return pluginGuid.ToString();
    }
}
