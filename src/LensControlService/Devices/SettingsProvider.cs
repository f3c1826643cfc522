/*
 * SettingsProvider keeps a table of setting configs keyed by setting name. Each config can change
 * how its setting is read, written and reported for one attached device. Names with no config go
 * straight to the device library operations. The constructor first registers the parent/child
 * relationship configs, moves them into the table, and then adds the specialized configs. Reads,
 * list reads and change notifications pass through the configs first, then get the enablement
 * rules from the current device statuses. When those statuses change, SettingChanged is raised
 * again for each setting the change affects.
 */
namespace LensControlService.Devices;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using LensControlService.CloudConnectivity.GraphQl;
using LensControlService.DeviceLibraries;
using LensControlService.Devices.Device;
using LensControlService.Devices.Device.Certificates;
using LensControlService.Devices.Helpers;
using LensControlService.Devices.Settings;
using LensControlService.Events;
using LensControlService.Interfaces.Settings;
using LensControlService.BraroRa;
using LensControlService.Utilities;

using Microsoft.Extensions.Logging;

using IDeviceSettingsOperations = DeviceLibraries.IDeviceOperations;

/// <summary>
/// A provider for interacting with device settings.
/// </summary>
/// <seealso cref="ISettingsProvider" />
internal sealed class SettingsProvider : ISettingsProvider
{
    /// <summary>
    /// Device library operations used wherever no config claims a setting, and for firmware update
    /// checks and requests.
    /// </summary>
    private readonly IDeviceSettingsOperations deviceOperations;
    private readonly IGraphQlQuery graphQlQuery;
    private readonly IDeviceEvents deviceEvents;
    private readonly IAttachedDevice device;

    private readonly ILogger<SettingsProvider> logger;
    // Last known device statuses; used to disable settings.
    private HashSet<SettingStatus> deviceStatuses = [];
    /// <summary>
    /// Set by Dispose so that a second call does nothing.
    /// </summary>
    private bool disposed;

    /// <summary>
    /// Occurs when a polled setting value changes.
    /// </summary>
    public event Action<Setting>? SettingChanged;
    /// <summary>
    /// Every config stored here is subscribed to OnSettingChangedAsync when it is added, so its own
    /// change notifications are passed on as SettingChanged.
    /// </summary>
    internal readonly Dictionary<string, SettingConfigBase> SettingConfigs = [];
    // Settings that are always hidden and read-only; their changes are handled by the config
    // of another setting.
    private readonly Dictionary<string, SettingConfigBase> physicalSettingInterceptors = [];

    /// <summary>
    /// Initializes a new instance of the <see cref="SettingsProvider"/> class.
    /// </summary>
    public SettingsProvider(
        ILoggerFactory loggerFactory,
        IAttachedDevice device,
        IDeviceSettingsOperations deviceOperations,
        IGraphQlQuery graphQlQuery,
        IDeviceEvents deviceEvents,
        ISubscription subscription,
        ICertificatesUtilities certificatesUtilities,
        IServiceProvider serviceProvider,
        DeviceType deviceType,
        ISettingConfigRegistry settingConfigRegistry)
    {
        this.logger = loggerFactory.CreateLogger<SettingsProvider>();
        this.deviceOperations = deviceOperations;
        this.graphQlQuery = graphQlQuery;
        this.deviceEvents = deviceEvents;
        this.device = device;
        // Device-level change events reach this provider from here on until Dispose removes the
        // handler.
        deviceEvents.SettingChanged += this.OnDeviceSettingChanged;

        // The registry is disposed when the constructor returns, after TransferOwnership has moved
        // its configs into SettingConfigs.
        using var registry = settingConfigRegistry;

        // Register relationships between settings
        registry.RegisterParentSetting("Manage All", ["Calls", "Hold Reminder", "Connection"], null, value => value == bool.TrueString);
        // Each predicate tests the parent's string value with ordinal ==, so "True"
        // (bool.TrueString) gives true but "true" or "TRUE" gives false; null is passed where a
        // slot gets no condition.
        registry.RegisterChildSetting("Manage All", "Hold Reminder", null, value => value == bool.TrueString);
        // "Calls" is a parent of four settings here and also a child of "Manage All" below, so the
        // relationships chain across two levels.
        registry.RegisterParentSetting(
            "Calls",
            ["Incoming Call", "Answering Call", "Active Audio Tone", "Answer/Ignore"],
            value => value == bool.TrueString,
            value => value == bool.TrueString);
        registry.RegisterChildSetting("Manage All", "Calls", null, value => value == bool.TrueString);
        registry.RegisterChildSetting("Calls", "Incoming Call", value => value == bool.TrueString, null);
        registry.RegisterChildSetting("Calls", "Answering Call", value => value == bool.TrueString, null);
        registry.RegisterChildSetting("Calls", "Answer/Ignore", value => value == bool.TrueString, null);
        registry.RegisterChildSetting("Calls", "Active Audio Tone", value => value == bool.TrueString, null);

        // The Bluetooth children are tied to the parent only through the first predicate slot.
        registry.RegisterParentSetting("Bluetooth Enable", ["Bluetooth Autopair Enable", "Bluetooth BLE Enable"], value => value == bool.TrueString, null);
        registry.RegisterChildSetting("Bluetooth Enable", "Bluetooth Autopair Enable", value => value == bool.TrueString, null);
        registry.RegisterChildSetting("Bluetooth Enable", "Bluetooth BLE Enable", value => value == bool.TrueString, null);

        // The Wearing Sensor children use only the second predicate slot, the reverse of the
        // Bluetooth group above.
        registry.RegisterParentSetting(
            "Wearing Sensor",
            ["Active Call Audio", "Auto-Answer", "Auto-Pause Music", "Auto-Lock Call Button Mode"],
            null,
            value => value == bool.TrueString);
        registry.RegisterChildSetting("Wearing Sensor", "Active Call Audio", null, value => value == bool.TrueString);
        registry.RegisterChildSetting("Wearing Sensor", "Auto-Answer", null, value => value == bool.TrueString);
        registry.RegisterChildSetting("Wearing Sensor", "Auto-Pause Music", null, value => value == bool.TrueString);
        registry.RegisterChildSetting("Wearing Sensor", "Auto-Lock Call Button Mode", null, value => value == bool.TrueString);

        // These children are registered without a RegisterParentSetting call; their test calls
        // CameraTrackingModeSettingConfig.IsChildSettingVisible with the tracking mode value.
        registry.RegisterChildSetting("Camera Tracking Mode", "Maximum Zoom", value => CameraTrackingModeSettingConfig.IsChildSettingVisible(value), null);
        registry.RegisterChildSetting("Camera Tracking Mode", "Camera Movement", value => CameraTrackingModeSettingConfig.IsChildSettingVisible(value), null);
        registry.RegisterChildSetting("Camera Tracking Mode", "Tracking Speed", value => CameraTrackingModeSettingConfig.IsChildSettingVisible(value), null);
        registry.RegisterChildSetting("Camera Tracking Mode", "Frame Size", value => CameraTrackingModeSettingConfig.IsChildSettingVisible(value), null);

        // The comparison is ordinal and case-sensitive, so only the exact value "No Limiting"
        // makes these predicates false; "no limiting" counts as a limit.
        registry.RegisterParentSetting(
            "Noise Exposure",
            ["Hours on Phone Per Day"],
            value => value != "No Limiting",
            value => value != "No Limiting");
        registry.RegisterChildSetting(
            "Noise Exposure",
            "Hours on Phone Per Day",
            value => value != "No Limiting",
            value => value != "No Limiting");

        // Unlike the parent/child pairs above, this is a single RegisterRelationship call linking
        // a source setting to its dependents.
        registry.RegisterRelationship("InstaDock Enable", "InstaDock Distance", value => value == bool.TrueString, null);
        // The comparison ignores case, so "TAA", "Taa" and "taa" all make the predicate false for
        // every setting in WirelessRelatedSettings.
        registry.RegisterRelationship(
            "Query SKU",
            SettingsConstants.WirelessRelatedSettings,
            null,
            value => !string.Equals(value, "Taa", StringComparison.OrdinalIgnoreCase));
        // The comparison ignores case, so "on, true" gives false as well as "ON, TRUE".
        registry.RegisterRelationship(
            "Cloud Control State",
            ["NIC Enable"],
            null,
            value => !string.Equals(value, "ON, TRUE", StringComparison.OrdinalIgnoreCase));

        // Relationship configs must enter the table before the specialized ones below, because a
        // repeated name can only be merged when the relationship config is already present.
        foreach (var (_, config) in registry.TransferOwnership())
        {
            // Routed through the same method as the specialized configs, so each one is subscribed
            // to OnSettingChangedAsync.
            this.AddOneSettingConfigToDictionary(config);
        }

        // Add setting configs
        this.AddSettingConfigsToDictionary(
            new FirmwareVersionSettingConfig("Firmware Version", deviceOperations),
            new DiagnosticsAudioTestSettingConfig("Audio Test"),
            new LanguageSelectionSettingConfig(loggerFactory, "Language Selection", deviceOperations, subscription),
            new ReadOnlySettingConfig("Quick Start URL", d => d.Properties.ProductQuickStartUrl),
            new ReadOnlySettingConfig("User Guide URL", d => d.Properties.ProductUserGuideUrl),
            new FactoryResetSettingConfig("Factory Reset", deviceOperations),
            new RestoreDefaultsSettingConfig("Restore Defaults", deviceOperations),
            new RebootSettingConfig("Reboot", deviceOperations),
            new RestartDeviceSettingConfig("Restart Device", deviceOperations),

            new InstallDeviceCertificateSettingConfig("Install Cert", deviceOperations, certificatesUtilities),
            new CreateDeviceCertificateSettingConfig(
                "CreateCSR",
                deviceOperations,
                subscription,
                15,
                240,
                10),
            new DeleteDeviceCertificateSettingConfig("CA Delete CA Type", deviceOperations),

            new ChangeDevicePasswordAdminSettingConfig("Change password", deviceOperations, subscription),

            new BluetoothRemoteDeviceImageConfig("Bluetooth Remote Device Image", graphQlQuery),
            new CameraTrackingModeSettingConfig("Camera Tracking Mode", deviceOperations),
            new WifiSettingConfig(loggerFactory, "WiFi", deviceOperations, 1000),
            new WlanEnableSettingConfig("WLAN Enable"),
            new WlanCapabilitySettingConfig("WLAN Capability"),
            new WifiAvailableSSIDInfoSettingConfig(loggerFactory, serviceProvider, "WiFi Available SSID Info", deviceOperations),
            new AncModeSettingConfig("ANC Mode", deviceOperations),
            new TransparencyModeSettingConfig("Transparency Mode", deviceOperations),
            new AncTransparencyStateSettingConfig("ANC Transparency State", deviceOperations),
            new AncModeAdvancedSettingConfig(string.Join(' ', "ANC Mode", "Advanced"), deviceOperations),
            new TransparencyModeAdvancedSettingConfig(string.Join(' ', "Transparency Mode", "Advanced"), deviceOperations),
            new AncModeBoolSettingConfig(string.Join(' ', "ANC Mode", "Bool"), deviceOperations),
            new TransparencyModeBoolSettingConfig(string.Join(' ', "Transparency Mode", "Bool"), deviceOperations),
            new CustomButtonSettingConfig("Custom Button", deviceOperations),
            new CustomButtonProviderSettingConfig("Custom Button Provider", deviceOperations),
            new CustomButtonBehaviorSettingConfig("Custom Button Behavior", deviceOperations),
            new EarCushionSettingConfig("Ear Cushion Type", deviceOperations),
            new AALAcousticIncidentReportSettingConfig(loggerFactory, "AAL Acoustic Incident Report", subscription),
            new AntiStartleStandardSettingConfig("Anti Startle", deviceOperations),
            new AntiStartleEnhancedSettingConfig("Anti-Startle", deviceOperations),
            new AntiStartleCombinedSettingConfig("Anti Startle 2", deviceOperations),
            new CustomButtonMicrosoftTeamsRunningStateSettingConfig("Custom Button Microsoft Teams Running State", deviceOperations),
            new FavoritesSettingConfig("Favorites"),
            new InstaDockClearSettingConfig("InstaDock Clear", deviceOperations),
            new WriteOnlySettingConfig("Delete All Paired Devices", deviceOperations),
            new ProvisionServerSettingConfig("Provision Server", deviceOperations),
            new PolyPerimeterEnableSettingConfg("Poly Perimeter - Enable"),
            new ConnectionIndicationSettingConfig("Connection Indication", deviceOperations),
            new ConnectionSettingConfig("Connection", deviceOperations, loggerFactory),

            new MuteReminderCompoundSettingConfig("Mute Reminder Compound", deviceOperations));

        // Mute Reminder is a readonly setting that receives updated value from MuteReminderCompoundSettingConfig.
        // But when we have Mute Reminder setting enabled the MuteReminderCompoundSettingConfig still monitors it.
        // So we have this temporary implementation for Mute Reminder to not monitor it.

        var muteReminderCompoundSetting = this.SettingConfigs["Mute Reminder Compound"];
        // These two names are not added to SettingConfigs. They do not take part in the list
        // pipeline, but a single read hides and disables them, and their change events go to the
        // compound config.
        this.physicalSettingInterceptors["Mute Reminder"] = muteReminderCompoundSetting;
        // The indexer above throws if "Mute Reminder Compound" has not been added; it is added in
        // the list just before it.
        this.physicalSettingInterceptors["Mute Reminder Time"] = muteReminderCompoundSetting;
    }

    /// <inheritdoc/>
    public async Task<Setting?> GetSettingAsync(string deviceId, string settingName, CancellationToken cancellationToken)
    {
        // The bool result is discarded; settingConfig stays null when no config is registered
        // under this name.
        _ = this.SettingConfigs.TryGetValue(settingName, out var settingConfig);
        // With no config, the null-coalescing on the next line turns this into a completed task
        // holding null, so the await below works either way.
        var setting = settingConfig != null ? settingConfig.GetAsync(deviceId, this.device) : null;
        setting ??= Task.FromResult<Setting?>(null);

        var deviceSetting = await setting;
        // The device is queried when there is no config or when the config's GetAsync yields null.
        deviceSetting ??= await this.deviceOperations.GetSettingAsync(deviceId, settingName, cancellationToken);

        // Physical settings (Mute Reminder, Mute Reminder Time) are always readonly
        if (this.physicalSettingInterceptors.ContainsKey(settingName))
        {
            // Applies only to names in physicalSettingInterceptors, and overrides whatever the
            // config or the device returned.
            deviceSetting.Meta.Visible = false;
            deviceSetting.Meta.Enabled = false;
        }

        // Status-based disabling is applied last, so the current device statuses win over the
        // earlier Meta values.
        SettingDisabler.TryUpdateEnablementAndStatuses(deviceSetting, this.deviceStatuses);

        return deviceSetting;
    }

    /// <inheritdoc/>
    public async Task<string?> CheckFirmwareUpdateAsync(string deviceId, CancellationToken cancellationToken)
        => await this.deviceOperations.CheckFirmwareUpdateAsync(deviceId, cancellationToken);

    /// <inheritdoc/>
    public async Task<bool> SendFirmwareUpdateRequestAsync(string deviceId, CancellationToken cancellationToken)
        => await this.deviceOperations.SendFirmwareUpdateRequestAsync(deviceId, cancellationToken);

    /// <inheritdoc/>
    public async Task<List<Setting>> GetSettingsAsync(string deviceId, bool includeCurrentSettingValues, CancellationToken cancellationToken)
    {
        // deviceId is used only for this device query; the relationship pipeline below works with
        // the device's primary connection bus id.
        var settings = await this.deviceOperations.GetSettingsAsync(deviceId, includeCurrentSettingValues, cancellationToken);
        // The flag is passed on so that configs know whether the list carries live values.
        return await this.ApplyRelationshipPipelineAsync(settings, includeCurrentSettingValues);
    }

    /// <inheritdoc/>
    public async Task<List<Setting>> ApplySettingRelationshipsAsync(List<Setting> settings)
        => await this.ApplyRelationshipPipelineAsync(settings, true);

    /// <summary>
    /// Each config may change the shared list in place, in the dictionary's enumeration order.
    /// Status disabling and tracking-mode visibility run after all configs, and the result is a new
    /// list sorted by Name, for example "WiFi", "ANC Mode" becomes "ANC Mode", "WiFi".
    /// </summary>
    private async Task<List<Setting>> ApplyRelationshipPipelineAsync(List<Setting> settings, bool includesCurrentValues)
    {
        foreach (var settingConfig in this.SettingConfigs.Values)
        {
            // Each config receives the same list instance, so a change made by one config is seen
            // by the configs that run after it.
            await settingConfig.UpdateSettingListAsync(this.device.PrimaryConnectionBusDeviceId, this.device, settings, includesCurrentValues);
        }

        SettingDisabler.TryUpdateEnablementAndStatuses(settings, this.deviceStatuses);
        // Runs after status disabling, so its visibility changes are made on the list after
        // enablement has been set.
        TrackingModeDependentSettingsVisibilityProcessor.TryUpdate(settings);

        return settings.OrderBy(x => x.Name).ToList();
    }

    /// <inheritdoc/>
    public async Task SetSettingAsync(DeviceSettingRequestData data, CancellationToken cancellationToken)
    {
        _ = this.SettingConfigs.TryGetValue(data.SettingName, out var settingConfig);

        // Three states: null means no one handled the write, while true or false both count as
        // handled.
        bool? handled = null;

        if (settingConfig is not null)
        {
            // try async path; fall back to sync if not supported
            handled = await settingConfig.SetAsync(data, this.device, cancellationToken);
            // A null result from SetAsync means the config has no async path, so its sync Set is
            // tried next.
            if (handled is null)
            {
                // Set can also return null, in which case the request falls through to the device.
                handled = settingConfig.Set(data, this.device);
            }
        }

        // not handled by any config — pass through to device
        if (handled is null)
        {
            // Also reached when a config exists but both of its paths return null; a config
            // returning false stops the request here.
            await this.deviceOperations.SetSettingAsync(data, cancellationToken);
        }
    }

    /// <inheritdoc/>
    public async void OnSettingChangedAsync(Setting changedSetting)
    {
        // As an async void handler, an exception cannot reach the event source, so it is caught
        // and logged here.
        try
        {
            var newSetting = await this.InterceptOnSettingChangedAsync(changedSetting);

            // Subscribers receive the setting after config interception and status disabling, not
            // the raw value.
            this.SettingChanged?.Invoke(newSetting);
        }
        catch (Exception e)
        {
            this.logger.LogError(e, "Error processing setting changed event for {SettingName}", changedSetting?.Name);
        }
    }

    /// <inheritdoc/>
    public async Task UpdatePossibleValuesAsync(string deviceId, string settingName, List<string>? possibleValues, CancellationToken cancellationToken)
    {
        // Names without a config are ignored: no device call is made and no error is raised.
        _ = this.SettingConfigs.TryGetValue(settingName, out var settingConfig);

        if (settingConfig != null)
        {
            // Possible values go to the config only; the device operations are not called here.
            await settingConfig.SetPossibleValuesAsync(possibleValues, this.device, cancellationToken);
        }
    }

    /// <inheritdoc/>
    public void Dispose()
    {
        // Finalization is suppressed because all cleanup happens in this call.
        this.Dispose(disposing: true);
        GC.SuppressFinalize(this);
    }

    private void Dispose(bool disposing)
    {
        // Makes repeated Dispose calls no-ops, so handlers are not removed and configs not
        // disposed twice.
        if (this.disposed)
        {
            return;
        }

        if (disposing)
        {
            // Removes the device event handler first, so no new device events arrive while the
            // configs are torn down.
            this.UnsubscribeDeviceSettingChangedEvent();
            foreach (var settingConfig in this.SettingConfigs.Values)
            {
                // Each config's handler is removed before it is disposed; a merged config is the
                // instance stored, and its inner relationship config was already unsubscribed when
                // the two were merged.
                settingConfig.SettingChanged -= this.OnSettingChangedAsync;
                settingConfig.Dispose();
            }
        }

        // Set whether or not disposing is true.
        this.disposed = true;
    }

    /// <inheritdoc/>
    public async Task UpdateStatusesForDisablingSettingsAsync(HashSet<SettingStatus> statuses)
    {
        // Settings can be disabled by setting status so get affected settings to update them after updating statuses
        var settingsAffectedByTheStatusChange = SettingDisabler.GetSettingsAffectedByTheStatusChange(this.deviceStatuses, statuses);

        // copy statues to keep them independent from caller
        var statusesCopy = new HashSet<SettingStatus>();
        // The caller's set is copied item by item into a new HashSet, so later changes to the
        // caller's set do not change the stored statuses.
        foreach (var status in statuses)
        {
            statusesCopy.Add(status);
        }

        // The stored reference is replaced rather than mutated, so readers always see either the
        // old set or the whole new one.
        this.deviceStatuses = statusesCopy;

        // The affected names were computed from the old and new sets before the swap, but each
        // setting is re-read after it, so it reflects the new statuses.
        await this.NotifyAboutChangedSettingsAsync(settingsAffectedByTheStatusChange);
    }

    private void UnsubscribeDeviceSettingChangedEvent()
    {
        // Removes the handler added in the constructor.
        this.deviceEvents.SettingChanged -= this.OnDeviceSettingChanged;
    }

    private void OnDeviceSettingChanged(SettingChangeEventData data)
    {
        // Events for any other path are dropped, so only settings of this provider's attached
        // device are processed.
        if (data.Path != this.device.PrimaryConnectionBusDeviceId)
        {
            return;
        }

        // Goes through the same intercept-and-raise path as config notifications.
        this.OnSettingChangedAsync(data.Setting);
    }

    /// <summary>
    /// SettingConfigs is searched first; the physical interceptors are checked only when no config
    /// is registered under the name.
    /// </summary>
    private async Task<Setting> InterceptOnSettingChangedAsync(Setting changedSetting)
    {
        // SettingChanged fires for every setting regardless of whether a config claims it.
        // Known settings get their config re-applied; unknown ones pass through unchanged.
        // Physical settings are dispatched the same way once the config is resolved.

        if (this.SettingConfigs.TryGetValue(changedSetting.Name, out var config) ||
            this.physicalSettingInterceptors.TryGetValue(changedSetting.Name, out config))
        {
            // The config may return a different Setting instance, which replaces the incoming one
            // for the rest of the method.
            changedSetting = await config.OnSettingChangedAsync(changedSetting, this.device);
        }

        // Runs for every setting, including names no config claims.
        SettingDisabler.TryUpdateEnablementAndStatuses(changedSetting, this.deviceStatuses);
        return changedSetting;
    }

    /// <summary>
    /// Adds each config in argument order, so a duplicate name within the list is handled the same
    /// way as a duplicate from the registry.
    /// </summary>
    private void AddSettingConfigsToDictionary(params SettingConfigBase[] settingConfigs)
    {
        foreach (var settingConfig in settingConfigs)
        {
            this.AddOneSettingConfigToDictionary(settingConfig);
        }
    }

    /// <summary>
    /// Subscribes the config to change notifications and stores it. A repeated name is merged only
    /// when a relationship config is followed by a specialized one; every other repeat throws.
    /// </summary>
    private void AddOneSettingConfigToDictionary(SettingConfigBase settingConfig)
    {
        // A name seen for the first time skips to the plain add at the end.
        if (this.SettingConfigs.TryGetValue(settingConfig.SettingName, out var existingConfig))
        {
            // Merging needs the existing config to be a relationship config (parent or child) and
            // the incoming one to be neither.
            if (existingConfig is ParentSettingConfig or ChildSettingConfig && settingConfig is not ParentSettingConfig and not ChildSettingConfig)
            {
                // Merge duplicated registrations (for example Query SKU owned by both specialized and
                // relationship layers) into one delegating config instance.
                existingConfig.SettingChanged -= this.OnSettingChangedAsync;

                // The merged config keeps the relationship config and the specialized config
                // together under one name.
                var mergedConfig = new MergedSettingConfig(settingConfig.SettingName, existingConfig, settingConfig);
                // Only the merged config is subscribed, so change notifications under this name
                // are not raised twice.
                mergedConfig.SettingChanged += this.OnSettingChangedAsync;
                // The indexer replaces the existing entry; Add would throw for a key that is
                // already present.
                this.SettingConfigs[settingConfig.SettingName] = mergedConfig;
                return;
            }

            // The error is logged before the throw, so the conflicting types are recorded even if
            // the exception is handled higher up.
            this.logger.LogError(
                "Attempted to register duplicate setting config for '{SettingName}'. Existing type: '{ExistingType}', incoming type: '{IncomingType}'.",
                settingConfig.SettingName,
                existingConfig.GetType().Name,
                settingConfig.GetType().Name);

            // Raised from the constructor, so a bad set of registrations stops the provider from
            // being created. This includes two relationship configs with the same name, or a
            // specialized config added before a relationship config.
            throw new InvalidOperationException(
                $"Setting '{settingConfig.SettingName}' is already registered as '{existingConfig.GetType().Name}' and cannot be merged with '{settingConfig.GetType().Name}'. " +
                "Only relationship config first, then specialized config is supported for the same key.");
        }

        // Subscribed before the add; Add throws only for a repeated key, and repeated keys were
        // dealt with above.
        settingConfig.SettingChanged += this.OnSettingChangedAsync;
        // Add rather than the indexer, since this path is reached only for names not yet present.
        this.SettingConfigs.Add(settingConfig.SettingName, settingConfig);
    }

    /// <summary>
    /// Settings are re-read and raised one at a time, in the order the names are given.
    /// </summary>
    private async Task NotifyAboutChangedSettingsAsync(IEnumerable<string> affectedSettingNames)
    {
        foreach (var settingName in affectedSettingNames)
        {
            // Goes through GetSettingAsync, so config, physical-setting and status rules all
            // apply. CancellationToken.None is passed because this method has no caller token.
            var affectedSetting = await this.GetSettingAsync(this.device.PrimaryConnectionBusDeviceId, settingName, CancellationToken.None);
            // Raised with the re-read setting.
            this.SettingChanged?.Invoke(affectedSetting!);
        }
    }
}
