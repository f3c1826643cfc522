/*
 * Polls selected device settings on a timer and publishes an event when a value changes, but only
 * when the client is a Room and monitoring is enabled in options. At startup it finds every
 * concrete SettingMonitorBase subclass in its assembly and creates one instance of each. Device
 * attach, detach and metadata events update shared dictionaries and then call RescanMonitors.
 * RescanMonitors starts one polling task per attached device and supported setting, and cancels
 * tasks that are no longer wanted. Each task is keyed by MonitorId and owns a
 * CancellationTokenSource in settingsMonitorTokens, while metadata events also subscribe each
 * device to system event notifications once.
 */
using LensControlService.DeviceLibraries;
using LensControlService.Events;
using LensControlService.Interfaces.ClientContext;
using LensControlService.BraroRa;
using LensControlService.Utilities;
using LensControlService.Utilities.ConfigurationOptions;

using Microsoft.Extensions.Options;

using System.Collections.Concurrent;
using System.Reflection;

namespace LensControlService.DeviceSettingsMonitor;

public sealed class DeviceSettingsIntermittentMonitorService : EventHandlingBackgroundService
{
    private const string ServiceName = "DeviceSettingsIntermittentMonitorService";
    private readonly IDeviceOperations deviceOperations;
    private readonly bool isRoom;
    private readonly long fallbackMonitoringFrequency;
    private readonly long minimumMonitoringDelay;
    private readonly bool monitoringEnabled;
    private readonly bool forceFallbackInterval;
    /// <summary>
    /// A device gets monitors only once it is in this dictionary and also has an entry in
    /// deviceSettingsMetadata.
    /// </summary>
    private readonly ConcurrentDictionary<string, DeviceData> attachedDevices = new();
    /// <summary>
    /// A key here marks a monitor as running; the value is the token that stops it.
    /// </summary>
    private readonly ConcurrentDictionary<string, CancellationTokenSource> settingsMonitorTokens = new();
    private readonly ConcurrentDictionary<string, DeviceSettingsMetadataRead> deviceSettingsMetadata = new();
    /// <summary>
    /// Used as a set of DeviceIds already subscribed to system events; the byte value is never
    /// read.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> deviceNotifications = new();
    /// <summary>
    /// Guarded by locking on the list itself, because discovery, rescans and shutdown all touch it.
    /// </summary>
    private readonly List<SettingMonitorBase> registeredSettings = new();

    public DeviceSettingsIntermittentMonitorService(ILogger<DeviceSettingsIntermittentMonitorService> logger,
        IBus eventBus,
        IClientContextProvider clientContextProvider,
        IDeviceOperations deviceOperations,
        IOptions<SettingsMonitoringOptions> settingsMonitoringOptions) : base(logger, ServiceName, eventBus)
    {
        this.logger = logger;
        this.deviceOperations = deviceOperations;
        this.isRoom = clientContextProvider.IsRoom;
        this.fallbackMonitoringFrequency = settingsMonitoringOptions.Value.FallbackInterval;
        this.minimumMonitoringDelay = settingsMonitoringOptions.Value.MinimumInterval;
        this.monitoringEnabled = settingsMonitoringOptions.Value.Enabled;
        this.forceFallbackInterval = settingsMonitoringOptions.Value.ForceFallbackInterval;

        // Without these handlers no device is ever recorded, so no monitor can start in other
        // flavors.
        if (ShouldMonitor())
        {
            subscription
                .RegisterBlocking<DeviceAttached>(HandleDeviceAttached)
                .RegisterBlocking<DeviceDetached>(HandleDeviceDetached)
                .RegisterBlocking<DeviceSettingsMetadataRead>(HandleDeviceSettingsMetadataRead);
        }
    }

    private bool ShouldMonitor() => isRoom && monitoringEnabled;

    protected override Task InitializeAsync(CancellationToken cancellationToken)
    {
        tasksTracker.Add(Task.Run(async () =>
        {
            if (ShouldMonitor())
            {
                DetectAllMonitors();

                logger.LogInformation("Starting {ServiceName}", ServiceName);
                // Keeps the tracked task alive until the service token is cancelled, when
                // Task.Delay throws TaskCanceledException and the task ends.
                await Task.Delay(-1, cancellationToken);
            }
            else
            {
                logger.LogDebug("Not starting {ServiceName} in non-Room flavor", ServiceName);
            }
        }, cancellationToken));

        return Task.CompletedTask;
    }

    protected override void Shutdown(CancellationToken ungracefulShutdownToken)
    {
        logger.LogInformation("Stopping {ServiceName} on shutdown", ServiceName);
        UnregisterAllMonitors();
    }

    private void DetectAllMonitors()
    {
        if (!ShouldMonitor())
        {
            return;
        }

        var callingAssembly = Assembly.GetAssembly(typeof(SettingMonitorBase));
        if (callingAssembly is null)
        {
            return;
        }

        lock (registeredSettings)
        {
            registeredSettings.Clear();
        }
        // Each concrete subclass needs a parameterless constructor for Activator.CreateInstance.
        foreach (var myType in Assembly.GetAssembly(typeof(SettingMonitorBase)).GetTypes()
            .Where(myType => myType.IsClass && !myType.IsAbstract && myType.IsSubclassOf(typeof(SettingMonitorBase))))
        {
            RegisterMonitor(Activator.CreateInstance(myType) as SettingMonitorBase);
        }

        // Devices that attached before discovery finished only get their monitors from this
        // rescan.
        RescanMonitors();
    }

    private void UnregisterAllMonitors()
    {
        foreach (var cts in settingsMonitorTokens.Values)
        {
            cts.Cancel();
        }

        settingsMonitorTokens.Clear();
        lock (registeredSettings)
        {
            registeredSettings.Clear();
        }
    }

    /// <summary>
    /// For example, device path "dev1" and setting "Participant Count" give "dev1/Participant
    /// Count".
    /// </summary>
    private static string MonitorId(string devicePath, SettingMonitorBase settingMonitor) => devicePath + "/" + settingMonitor.SettingName;

    /// <summary>
    /// Returns false until a DeviceSettingsMetadataRead for the device has been stored; names are
    /// compared with ordinal, case-sensitive Equals.
    /// </summary>
    private bool DeviceSupportsSetting(string deviceId, string settingName) =>
    deviceSettingsMetadata.TryGetValue(deviceId, out var metadata) &&
        metadata.SettingsMetadata.Any(m => m.Name.Equals(settingName));

    private void HandleDeviceAttached(DeviceAttached deviceAttached)
    {
        attachedDevices[deviceAttached.Properties.DeviceId] = deviceAttached.Properties;

        RescanMonitors();
    }

    private void HandleDeviceDetached(DeviceDetached deviceDetached)
    {
        attachedDevices.TryRemove(deviceDetached.Properties.DeviceId, out _);

        // Clearing the flag lets SetupNotifications subscribe again if the device returns.
        deviceNotifications.TryRemove(deviceDetached.Properties.DeviceId, out _);

        // deviceSettingsMetadata keeps its entry, so if the same DeviceId attaches again the
        // rescan can start monitors without a new metadata event.
        RescanMonitors();
    }

    private void HandleDeviceSettingsMetadataRead(DeviceSettingsMetadataRead metadata)
    {
        deviceSettingsMetadata[metadata.DeviceId] = metadata;

        // SetupNotifications is async void, so it returns at its first await and the rescan runs
        // while the subscribe request may still be pending; its errors are only logged.
        SetupNotifications(metadata.DeviceId, metadata);

        RescanMonitors();
    }

    private async Task<long> GetMonitorDelay(DeviceData attachedDevice, SettingMonitorBase settingMonitor, CancellationToken cancellationToken)
    {
        // Precedence, lowest first: the fallback or the monitor's own seconds, then a value read
        // from the device, then the minimum clamp. A device value overrides even a forced
        // fallback. For example, 5 seconds, no device value and a minimum of 10 give 10.
        long monitorDelay = forceFallbackInterval ? fallbackMonitoringFrequency : (settingMonitor.MonitorFrequencySeconds ?? fallbackMonitoringFrequency);
        if (!string.IsNullOrWhiteSpace(settingMonitor.MonitorFrequencySetting))
        {
            try
            {
                // A null setting or a null ValueInt keeps the value chosen above.
                monitorDelay = (await deviceOperations.GetSettingAsync(attachedDevice.PrimaryConnectionBusDeviceId, settingMonitor.MonitorFrequencySetting, cancellationToken))?.ValueInt ?? monitorDelay;
            }
            catch (InvalidOperationException)
            {
                // if we can't get the delay value from the device, we'll just ignore it
            }
        }

        return Math.Max(monitorDelay, minimumMonitoringDelay);
    }

    private async Task MonitorSettingAsync(DeviceData attachedDevice, SettingMonitorBase settingMonitor, CancellationToken cancellationToken)
    {
        var retries = 0;
        // The change baseline only advances when an update is published, so a null read never
        // replaces it.
        Setting oldSettingValue = null;
        while (!cancellationToken.IsCancellationRequested)
        {

            try
            {
                var newSettingValue = await deviceOperations.GetSettingAsync(attachedDevice.PrimaryConnectionBusDeviceId, settingMonitor.SettingName, cancellationToken);
                if (settingMonitor.ShouldSendUpdate(newSettingValue, oldSettingValue))
                {
                    oldSettingValue = newSettingValue;
                    subscription.Publish(settingMonitor.GetSettingUpdatedEvent(attachedDevice, newSettingValue));
                }

                // A successful read resets the backoff even when nothing was published.
                retries = 0;
            }
            catch (InvalidOperationException)
            {
                if (++retries >= 5)
                {
                    logger.LogWarning("Settings monitor for setting {SettingName} unable to get a value from device {DevicePath} after 5 retries." +
                        "Terminating monitor for this device", settingMonitor.SettingName, attachedDevice.PrimaryConnectionBusDeviceId);
                    // The device stays attached, so removing the entry lets a later RescanMonitors
                    // start this monitor again.
                    ForgetDeviceMonitor(MonitorId(attachedDevice.PrimaryConnectionBusDeviceId, settingMonitor));
                    break;
                }
            }

            var waitTinterval = await GetMonitorDelay(attachedDevice, settingMonitor, cancellationToken);
            try
            {
                // Backoff doubles per consecutive failure: a 5 second interval after 2 failures
                // waits 5 × 4 = 20 seconds.
                await Task.Delay(TimeSpan.FromSeconds(waitTinterval * Math.Pow(2, retries)), cancellationToken);
            }
            catch (TaskCanceledException)
            {
                // Cancellation from ForgetDeviceMonitor or shutdown ends the loop here instead of
                // faulting the task.
                break;
            }
        }
    }

    /// <summary>
    /// Holding the lock serializes rescans from concurrent handlers, so the check-then-add in
    /// MonitorDeviceSetting cannot start the same monitor twice.
    /// </summary>
    private void RescanMonitors()
    {
        lock (registeredSettings)
        {
            // remove monitors for detached devices
            var newMonitors = new List<string>();
            foreach (var deviceId in attachedDevices.Keys)
            {
                foreach (var settingMonitor in registeredSettings.Where(s => DeviceSupportsSetting(deviceId, s.SettingName)))
                {
                    // MonitorDeviceSetting returns the id whether it started a task or found one
                    // running, so newMonitors lists every wanted monitor.
                    newMonitors.Add(MonitorDeviceSetting(attachedDevices[deviceId], settingMonitor));
                }
            }

            // This includes monitors for detached devices and for settings the device's metadata
            // no longer lists.
            foreach (var monitorId in settingsMonitorTokens.Keys)
            {
                if (!newMonitors.Contains(monitorId))
                {
                    ForgetDeviceMonitor(monitorId);
                }
            }
        }
    }

    private void RegisterMonitor(SettingMonitorBase settingMonitor)
    {
        // MonitorId and the support check both depend on SettingName, so a blank name cannot be
        // monitored.
        if (settingMonitor is null || string.IsNullOrWhiteSpace(settingMonitor.SettingName))
        {
            return;
        }

        logger.LogInformation("Registering intermittent settings monitor for setting: {SettingName}", settingMonitor.SettingName);
        lock (registeredSettings)
        {
            registeredSettings.Add(settingMonitor);
        }
    }

    private void ForgetDeviceMonitor(string monitorId)
    {
        // TryRemove ensures cancel and dispose happen once, even if a rescan and the monitor task
        // itself both call this.
        if (settingsMonitorTokens.TryRemove(monitorId, out CancellationTokenSource? cts))
        {
            cts.Cancel();
            cts.Dispose();
        }
    }

    private async void SetupNotifications(string deviceId, DeviceSettingsMetadataRead metadata)
    {
        logger.LogInformation("Check subscribe system events for device {DeviceId}.", deviceId);
        // The flag is set only after a successful request, so a failed or skipped subscription is
        // retried on the next metadata event.
        if (deviceNotifications.ContainsKey(deviceId))
        {
            // Already subscribed.
            return;
        }

        try
        {
            if (DeviceSupportsSetting(deviceId, SystemEvent.SettingName))
            {
                logger.LogInformation("Subscribing to notifications for device {DeviceId}.", deviceId);

                // Subscribe to monitor
                var device = attachedDevices[deviceId];
                var request = new DeviceSettingRequestData
                {
                    DeviceType = device.DeviceType,
                    Path = device.PrimaryConnectionBusDeviceId,
                    SettingName = SystemEvent.SettingName,
                    SettingValueCompound = SystemEvent.Compoundsettings,
                    SkipVerification = true,
                };

                using var cts = new CancellationTokenSource();
                await deviceOperations.SetSettingAsync(request, cts.Token);
                _ = deviceNotifications.TryAdd(deviceId, 0);
            }
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to subscribe to device system events");
        }
    }

    private string MonitorDeviceSetting(DeviceData device, SettingMonitorBase settingMonitor)
    {
        // Check whether this setting has a monitor
        var registerId = MonitorId(device.PrimaryConnectionBusDeviceId, settingMonitor);
        if (settingsMonitorTokens.ContainsKey(registerId))
        {
            return registerId;
        }

        var cts = new CancellationTokenSource();
        settingsMonitorTokens[registerId] = cts;

        // The task runs until cts is cancelled, either through ForgetDeviceMonitor or by giving up
        // after its retries.
        tasksTracker.Add(MonitorSettingAsync(device, settingMonitor, cts.Token));
        return registerId;
    }
}
