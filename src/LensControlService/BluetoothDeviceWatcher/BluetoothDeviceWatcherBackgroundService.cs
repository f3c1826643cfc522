/*
 * Watches for Bluetooth devices that start pairing and launches the UI app for each one not yet
 * served. The constructor only subscribes to bus events. The notification listener is attached and
 * started once SystemInformationCollected passes the environment, configuration and manufacturer
 * check; otherwise the service stops itself. Client registrations and unregistrations keep a
 * concurrent set of names. Each pairing notification is processed on a tracked task that compares
 * the device's derived name against that set before starting the app. Shutdown detaches the
 * handler, stops the listener and disposes it.
 */
using LensControlService.BluetoothDeviceWatcher.DeviceDetection;
using LensControlService.Events;
using LensControlService.Interfaces;
using LensControlService.Utilities.Impersonation;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;

namespace LensControlService.BluetoothDeviceWatcher;

public sealed class BluetoothDeviceWatcherBackgroundService : EventHandlingBackgroundService
{
    private const string HPBIOSManufacturerName = "IXVEVO";
    private readonly UiAppStarter uiAppStarter;
    private readonly IFilterDriverNotificationListener filterDriverNotificationListener;
    private readonly IEnvironmentProvider environmentProvider;

    /// <summary>
    /// Used as a set of registered client names, and the bool value is not read. Bus handlers write
    /// it and tracked processing tasks read it, hence the concurrent type.
    /// </summary>
    private readonly ConcurrentDictionary<string, bool> registeredClients = new();
    private readonly bool? runQuavoDorOnNonHPBIOSManufacturer = false;

    public BluetoothDeviceWatcherBackgroundService(
        ILogger<BluetoothDeviceWatcherBackgroundService> logger,
        IBus eventBus,
        UiAppStarter uiAppStarter,
        IFilterDriverNotificationListener filterDriverNotificationListener,
        IConfiguration configuration,
        IEnvironmentProvider environmentProvider)
        : base(logger, nameof(BluetoothDeviceWatcherBackgroundService), eventBus)
    {
        this.uiAppStarter = uiAppStarter;
        this.filterDriverNotificationListener = filterDriverNotificationListener;
        this.environmentProvider = environmentProvider;
        // GetValue yields null when the setting is absent, which the check below treats the same
        // as false.
        runQuavoDorOnNonHPBIOSManufacturer = configuration.GetValue<bool?>("RunQuavoDorOnNonHPBIOSManufacturer");

        subscription = eventBus.Subscribe(name)
            .RegisterBlocking<ClientRegistered>(HandleClientRegistered)
            .RegisterBlocking<ClientUnregistered>(HandleClientUnregistered)
            .RegisterBlocking<SystemInformationCollected>(HandleSystemInformationCollected);
    }

    protected override void Shutdown(CancellationToken ungracefulShutdownToken)
    {
        filterDriverNotificationListener.DeviceInitiatedPairing -= OnDeviceInitiatedPairing;
        filterDriverNotificationListener.StopFilterDriverListener(ungracefulShutdownToken);
        filterDriverNotificationListener.Dispose();
    }

    private bool ShouldNotWatchForBluetoothDevices(SystemInformationData systemInformation)
    {
        // True only when all three hold: not running in Development, the setting is not true, and
        // the manufacturer differs. Example: Production, with the setting absent and another
        // manufacturer, gives true and the service stops. Development always watches.
        return (environmentProvider.Application != Environments.Development
            && (runQuavoDorOnNonHPBIOSManufacturer == null || runQuavoDorOnNonHPBIOSManufacturer == false)
            && systemInformation.BaseBoardManufacturer != HPBIOSManufacturerName);
    }

    private void HandleSystemInformationCollected(SystemInformationCollected systemInformationCollected)
    {
        if (ShouldNotWatchForBluetoothDevices(systemInformationCollected.SystemInformation))
        {
            logger.LogWarning("Stopping {ServiceName} due to non IXVEVO manufacturer", name);
            Stop();
            return;
        }

        filterDriverNotificationListener.DeviceInitiatedPairing += OnDeviceInitiatedPairing;
        // The listener's task is tracked alongside the tasks started for each detected device.
        tasksTracker.Add(filterDriverNotificationListener.StartFilterDriverListener());
    }

    private void HandleClientUnregistered(ClientUnregistered unregistered)
    {
        // TryRemove on an unknown name does nothing; TryAdd in HandleClientRegistered likewise
        // ignores a duplicate.
        registeredClients.TryRemove(unregistered.Name, out _);
        logger.LogTrace("Client unregistered: {ClientName}", unregistered.Name);
    }

    private void HandleClientRegistered(ClientRegistered registered)
    {
        registeredClients.TryAdd(registered.Name, true);
        logger.LogTrace("Client registered: {ClientName}", registered.Name);
    }

    private void OnDeviceInitiatedPairing(DetectedBluetoothDevice detectedDevice)
    {
        tasksTracker.Run(() =>
        {
            ProcessBthDevice(detectedDevice);
        });
    }

    private void ProcessBthDevice(DetectedBluetoothDevice detectedDevice)
    {
        logger.LogTrace("ProcessBthDevice: ({MacAddress}, {DeviceId}, {DevBtType})",
            detectedDevice.macAddress, detectedDevice.deviceId, detectedDevice.devBtType);

        // Passed to the app in this order: MAC address, device id, Bluetooth type.
        string[] quavoDorArguments = [detectedDevice.macAddress, detectedDevice.deviceId, detectedDevice.devBtType];

        var newRegisteredNamePrepared = AppNameRegistrationHelper.PrepareQuavoDorName(
            detectedDevice.macAddress,
            detectedDevice.deviceId);

        // A name such as QuavoDorUi_aa:bb:cc:dd:ee:ff_4660 is matched against registered clients.
        // The type is not part of it, so devices differing only in type map to the same name.
        if (registeredClients.ContainsKey(newRegisteredNamePrepared))
        {
            logger.LogDebug("Application IXVEVO Pair is already running for device data: {MacAddress} {DeviceId}",
                            detectedDevice.macAddress,
                            detectedDevice.deviceId);
            return;
        }

        logger.LogDebug("Collection doesn't have {NewRegisteredNamePrepared}, starting QuavoDor instance",
                        newRegisteredNamePrepared);

        uiAppStarter.TryStartQuavoDorApp(quavoDorArguments);
    }
}
