/*
 * Tracks the devices that the enumeration layer reports, in three maps: devices created but not
 * yet active, active devices, and historical records loaded from the device database or made when
 * a device detaches. Enumeration notifications create an AttachedDevice and subscribe to its
 * events. Its own Activated, Detached, Updated, DFU-status and setting events then move it between
 * the maps and are passed on to this repository's listeners. Each change to the maps ends in a
 * save of the combined property list that is not awaited. Members that read or prune history first
 * await the historical load started in the constructor.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LensControlService.CloudConnectivity.GraphQl;
using LensControlService.Devices.Configuration;
using LensControlService.Devices.Device;
using LensControlService.Devices.Device.Certificates;
using LensControlService.DeviceLibraries;
using LensControlService.Events;
using LensControlService.Interfaces.ClientContext;
using LensControlService.Interfaces.Configuration;
using LensControlService.BraroRa;
using LensControlService.Utilities;
using LensControlService.Utilities.Logging;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace LensControlService.Devices
{
    /// <summary>
    /// Provides methods for obtaining all known devices and notifications regarding changes to this list
    /// </summary>
    internal sealed class DevicesRepository : IDevicesRepository, IDisposable
    {
        private bool isDisposed;
        private readonly ILogger<DevicesRepository> logger;
        private readonly ILoggerFactory loggerFactory;
        private readonly IGraphQlQuery graphQlQuery;
        private readonly IDeviceEnumeration deviceEnumeration;
        private readonly IDeviceOperations deviceOperations;
        private readonly ICertificatesUtilities certificatesUtilities;
        private readonly IDeviceEvents deviceEvents;
        private readonly ISubscription subscription;
        private readonly IClientContextProvider clientContextProvider;
        private readonly IHardwareProductDataProvider hardwareProductDataProvider;
        private readonly IServiceProvider serviceProvider;
        private readonly IDevicesDatabase deviceDatabase;
        private readonly IOptions<LensDeviceIdOptions> lensDeviceIdOptions;

        /// <summary>
        /// Cancelled only on dispose; its token is passed only to the historical load, so disposing
        /// stops a load that is still running.
        /// </summary>
        private readonly CancellationTokenSource gracefulShutdown = new CancellationTokenSource();
        /// <summary>
        /// Holds devices from creation until they raise Activated or Detached, keyed by
        /// IntermittentDeviceId, because the real DeviceId may not be known yet; keys compare
        /// case-insensitively, as in the other two maps.
        /// </summary>
        private readonly ConcurrentDictionary<string, IAttachedDevice> intermittentIdToInactiveDevice = new ConcurrentDictionary<string, IAttachedDevice>(StringComparer.OrdinalIgnoreCase);
        private readonly ConcurrentDictionary<string, IAttachedDevice> idToActiveDevice = new ConcurrentDictionary<string, IAttachedDevice>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Historical entries are keyed by DeviceId, so historicizing a device with an existing
        /// record replaces that record.
        /// </summary>
        private readonly ConcurrentDictionary<string, IDevice> idToHistoricalDevice = new ConcurrentDictionary<string, IDevice>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Stays false until the first full enumeration has been handled; until then activations
        /// skip their per-device save and DeviceAttached event, because HandleDevicesEnumerated
        /// saves and reports all devices at once.
        /// </summary>
        private bool devicesEnumerated;
        /// <summary>
        /// Started once in the constructor and awaited by every member that reads or prunes
        /// idToHistoricalDevice. Unless the load was cancelled, a failed load rethrows its
        /// exception into each of those awaits.
        /// </summary>
        private readonly Task loadHistoricalDevicesTask;

        public event Action<IEnumerable<IAttachedDevice>> DevicesEnumerated;
        public event Action<IAttachedDevice> DeviceAttached;
        public event Action<IAttachedDevice> DeviceDetached;

        public event Action<IAttachedDevice> DeviceUpdated;
        public event Action<IAttachedDevice, DeviceManagedDFUStatus> DeviceManagedDfuStatusChanged;
        public event Action<IDevice> HistoricalDeviceRemoved;
        public event Action<IAttachedDevice, Setting> DeviceSettingChanged;

        public DevicesRepository(
            ILoggerFactory loggerFactory,
            IOptions<ConstantsOptions> constantsOptions,
            IOptions<LensDeviceIdOptions> lensDeviceIdOptions,
            IGraphQlQuery graphQlQuery,
            IDeviceEnumeration deviceEnumeration,
            IDeviceEvents deviceEvents,
            IDeviceOperations deviceOperations,
            IBus eventBus,
            ICertificatesUtilities certificatesUtilities,
            IClientContextProvider clientContextProvider,
            IHardwareProductDataProvider hardwareProductDataProvider,
            IServiceProvider serviceProvider,
            IDevicesDatabase deviceDatabase)
        {
            logger = loggerFactory.CreateLogger<DevicesRepository>();
            this.loggerFactory = loggerFactory;
            this.graphQlQuery = graphQlQuery;
            this.deviceEnumeration = deviceEnumeration;
            this.deviceOperations = deviceOperations;
            this.certificatesUtilities = certificatesUtilities;
            this.deviceEvents = deviceEvents;
            this.clientContextProvider = clientContextProvider;
            this.lensDeviceIdOptions = lensDeviceIdOptions;
            this.hardwareProductDataProvider = hardwareProductDataProvider;
            this.serviceProvider = serviceProvider;
            this.deviceDatabase = deviceDatabase;

            // Subscribing before the load starts means enumeration events can arrive while history
            // is still loading; AttachAsync receives the live historical map either way.
            deviceEnumeration.Enumerated += HandleDevicesEnumerated;
            deviceEnumeration.Attached += HandleDeviceAttached;
            deviceEnumeration.Detached += HandleDeviceDetached;

            loadHistoricalDevicesTask = LoadHistoricalDevicesAsync(gracefulShutdown.Token);

            // The subscription is named after this type and is handed to every AttachedDevice that
            // CreateDeviceAsync builds.
            subscription = eventBus.Subscribe(GetType().Name);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            if (isDisposed)
            {
                return;
            }

            isDisposed = true;

            if (disposing)
            {
                // Cancelling first stops an unfinished historical load before the devices it could
                // be matched against are disposed.
                gracefulShutdown.Cancel();
                gracefulShutdown.Dispose();

                // Devices in both the active and the not-yet-active maps are disposed; historical
                // records are not.
                foreach (var device in GetAttachedDevices())
                {
                    device.Dispose();
                }
                foreach (var device in intermittentIdToInactiveDevice.Values)
                {
                    device.Dispose();
                }

                deviceEnumeration.Enumerated -= HandleDevicesEnumerated;
                deviceEnumeration.Attached -= HandleDeviceAttached;
                deviceEnumeration.Detached -= HandleDeviceDetached;

                subscription?.Dispose();
                if (logger.IsEnabled(LogLevel.Trace))
                {
                    logger.LogDebug("DevicesRepository disposed");
                }
            }
        }

        /// <summary>
        ///  Get active device
        /// </summary>
        /// <param name="deviceId">Device ID</param>
        /// <returns>Active device</returns>
        public IAttachedDevice GetAttachedDevice(string deviceId)
        {
            // A missing ID throws instead of returning null. A null ID makes the
            // ConcurrentDictionary lookup throw ArgumentNullException.
            if (!idToActiveDevice.TryGetValue(deviceId, out var device))
            {
                throw new ArgumentException("Device does not exist");
            }

            return device;
        }

        /// <summary>
        /// Get all historical devices
        /// </summary>
        /// <returns>Historical devices</returns>
        public IEnumerable<IDevice> GetHistoricalDevices()
        {
            // Returns a live view of the map's values, so a caller can see entries that are added
            // or removed later.
            return idToHistoricalDevice.Values;
        }

        /// <summary>
        ///  Get all active devices
        /// </summary>
        /// <returns>Active devices</returns>
        public IEnumerable<IAttachedDevice> GetAttachedDevices()
        {
            return idToActiveDevice.Values;
        }

        /// <summary>
        /// Get all devices properties
        /// </summary>
        /// <returns>Devices properties</returns>
        public async Task<IImmutableList<DeviceData>> GetAllDevicesPropertiesAsync(CancellationToken gracefulShutdownToken)
        {
            // Waiting for the load keeps a save from writing a list that holds only active devices
            // while history is still being read.
            await loadHistoricalDevicesTask;
            // Union drops a device object found in both maps, judged by the objects' default
            // equality, so each device is listed once before its Properties are taken.
            return idToHistoricalDevice.Values
                .Union(idToActiveDevice.Values)
                .Select(d => d.Properties)
                .ToImmutableList();
        }

        /// <summary>
        /// Load devices from device database file into memory
        /// </summary>
        /// <param name="cancellationToken">CancellationToken</param>
        private async Task LoadHistoricalDevicesAsync(CancellationToken cancellationToken)
        {
            using var perfLogger = new PerformanceLogger(logger, nameof(LoadHistoricalDevicesAsync), LogLevel.Trace);
            try
            {
                logger.LogDebug("Loading historical devices");

                // Null and an empty list are both treated as no history; the method logs a warning
                // and leaves the map empty.
                var devicePropertiesList = await deviceDatabase.LoadHistoricalDevicesAsync(cancellationToken);

                if (devicePropertiesList == null || devicePropertiesList.Count == 0)
                {
                    logger.LogWarning("No historical devices loaded");
                    return;
                }

                var parallelOptions = new ParallelOptions { CancellationToken = cancellationToken };

                // Records are turned into HistoricalDevice objects in parallel. If two records
                // share a DeviceId, the one written last wins, and the parallel order decides
                // which one that is.
                Parallel.ForEach(devicePropertiesList, parallelOptions, deviceProperties =>
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    // A record without a DeviceId cannot be keyed, so it is skipped. The count
                    // logged below is still the full list length, skipped records included.
                    if (deviceProperties == null || string.IsNullOrEmpty(deviceProperties.DeviceId))
                    {
                        logger.LogWarning("Invalid device properties encountered, skipping");
                        return;
                    }

                    var historicalDevice = new HistoricalDevice(deviceProperties, clientContextProvider.IsRoom);

                    idToHistoricalDevice[historicalDevice.DeviceId] = historicalDevice;
                });

                logger.LogDebug("{DevicesCount} historical devices successfully loaded into memory", devicePropertiesList.Count);
            }
            catch (OperationCanceledException)
            {
                logger.LogInformation("Loading historical devices was cancelled");
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "An error occurred while loading historical devices");
                throw;
            }
        }

        /// <summary>
        /// Save all devices (active and historical) to file database (fire and forget)
        /// </summary>
        internal async void RequestSaveToDatabase()
        {
            try
            {
                var deviceDatabase = this.deviceDatabase;
                // The full combined list of active and historical properties is gathered and saved
                // every time.
                var allDevicesProperties = await GetAllDevicesPropertiesAsync(CancellationToken.None);
                await deviceDatabase.SaveDevicesToDatabaseAsync(allDevicesProperties, CancellationToken.None);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Failed to save all devices to database");
            }
        }

        /// <summary>
        /// Save a specific device to file database (fire and forget)
        /// </summary>
        /// <param name="deviceId">Device ID</param>
        internal async void RequestSaveToDatabase(string deviceId)
        {
            if (string.IsNullOrEmpty(deviceId))
            {
                return;
            }
            try
            {
                var deviceDatabase = this.deviceDatabase;
                var allDevicesProperties = await GetAllDevicesPropertiesAsync(CancellationToken.None);
                await deviceDatabase.SaveDeviceToDatabaseAsync(allDevicesProperties, deviceId, CancellationToken.None);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Failed to save device {DeviceId} to database", deviceId);
            }
        }

        /// <summary>
        /// Builds every enumerated device at once. TryCreateEnumeratedDeviceAsync catches each
        /// failure, so one bad device does not stop the others or the DevicesEnumerated event.
        /// </summary>
        private async void HandleDevicesEnumerated(IEnumerable<DeviceNotificationData> data)
        {
            try
            {
                using var logger = new PerformanceLogger(this.logger, nameof(HandleDevicesEnumerated), LogLevel.Trace);

                // Initialize and add the devices in parallel
                await Task.WhenAll(data.Select(d =>
                {
                    this.logger.LogDebug("Device {DeviceName} enumerated in {DeviceState} state", d.Name, d.State);
                    return TryCreateEnumeratedDeviceAsync(d);
                }).ToList());

                // Devices that activated during the bulk creation are in idToActiveDevice by now;
                // if none did, no save is requested.
                if (!idToActiveDevice.IsEmpty)
                {
                    RequestSaveToDatabase();
                }

                // The event is raised before the flag is set, so an activation that arrives during
                // the event handlers still takes the quiet path.
                DevicesEnumerated?.Invoke(GetAttachedDevices());
                devicesEnumerated = true;
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Failed to handle enumerated devices");
            }
        }

        private async Task TryCreateEnumeratedDeviceAsync(DeviceNotificationData data)
        {
            try
            {
                await CreateDeviceAsync(data);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Failed to create enumerated device {DeviceName}", data.Name);
            }
        }

        /// <summary>
        /// Notifications without a BusDeviceId are ignored. Otherwise creation starts without being
        /// awaited, and true is returned at once.
        /// </summary>
        private bool HandleDeviceAttached(DeviceNotificationData data)
        {
            logger.LogDebug("Device {DeviceName} attached in {DeviceState} state", data.Name, data.State);
            if (data.BusDeviceId == null)
            {
                return true;
            }
            _ = CreateDeviceAsync(data);
            return true;
        }

        /// <summary>
        /// Only logs and returns true. Devices this repository created detach through their own
        /// Detached event, which is handled by HandleDeviceDetachedAsync.
        /// </summary>
        private bool HandleDeviceDetached(DeviceNotificationData data)
        {
            using var logger = new PerformanceLogger(this.logger, "HandleDeviceDetached for {DeviceName}", LogLevel.Trace, data.Name);

            // No active devices to detach
            this.logger.LogDebug("Detached device {DeviceName} that does not exist", data.Name);
            return true;
        }

        /// <summary>
        /// Finalize the detach of a device
        /// </summary>
        /// <param name="device">The device to finalize detach for</param>
        /// <returns>A task representing the asynchronous operation</returns>
        public async Task FinalizeDetachDeviceAsync(IAttachedDevice device)
        {
            using var logger = new PerformanceLogger(this.logger, "FinalizeDetachDevice for {ProductName}", LogLevel.Trace, device.ProductName);
            UnsubscribeAndRemoveDevice(device);
            HistoricizeDevice(device);
            // The device has already left the active map, so this checks for another active unit
            // with the same serial number. If one exists, the history under that serial, including
            // the record just made, is pruned, so the unit is not listed as both active and
            // historical.
            if (device != null && AnyActiveDevicesWithSerialNumber(device))
            {
                await RemoveHistoricalDevicesAsync(device); // removes also associated earbuds if history is the charge case
            }
            RequestSaveToDatabase();
            if (device != null)
            { DeviceDetached?.Invoke(device); }
        }

        /// <summary>
        /// Runs on the device's Activated event. The device moves from the not-yet-active map to
        /// the active map, and historical records of the same unit are removed before anything is
        /// reported.
        /// </summary>
        private async void HandleDeviceActivatedAsync(IAttachedDevice device)
        {
            try
            {
                using var logger = new PerformanceLogger(this.logger, "HandleDeviceActivated for {ProductName}", LogLevel.Trace, device.ProductName);
                this.logger.LogDebug("Device {ProductName} activated in {DeviceState} state", device.ProductName, device.State);

                // The key is the DeviceId now known after activation; an entry already stored
                // under the same ID is replaced.
                idToActiveDevice[device.DeviceId] = device;
                intermittentIdToInactiveDevice.Remove(device.IntermittentDeviceId, out _);

                await RemoveHistoricalDevicesAsync(device);

                // Ignore sending the notifications below if still enumerating during boot
                if (!devicesEnumerated)
                {
                    return;
                }

                RequestSaveToDatabase(device.DeviceId);
                DeviceAttached?.Invoke(device);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Error handling device activation for {ProductName}", device.ProductName);
            }
        }

        /// <summary>
        /// Runs on the device's own Detached event. The device is historicized only when it was
        /// active before the detach, so a device that never activated leaves no history.
        /// </summary>
        private async void HandleDeviceDetachedAsync(IAttachedDevice device)
        {
            try
            {
                using var logger = new PerformanceLogger(this.logger, "HandleDeviceDeactivated for {ProductName}", LogLevel.Trace, device.ProductName);
                UnsubscribeAndRemoveDevice(device);

                if (device.WasActiveBeforeDetach)
                {
                    HistoricizeDevice(device);
                }

                // The device is also dropped from the not-yet-active map, which covers a device
                // that detaches without ever activating.
                intermittentIdToInactiveDevice.Remove(device.IntermittentDeviceId, out _);

                if (AnyActiveDevicesWithSerialNumber(device))
                {
                    await RemoveHistoricalDevicesAsync(device);
                }
                RequestSaveToDatabase(device.DeviceId);
                DeviceDetached?.Invoke(device);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Error handling device detach for {ProductName}", device.ProductName);
            }
        }

        /// <summary>
        /// Handlers are removed before Dispose, so a disposed device cannot call back into this
        /// repository. Only the active map is changed here; the caller handles the not-yet-active
        /// map.
        /// </summary>
        private void UnsubscribeAndRemoveDevice(IAttachedDevice device)
        {
            device.Updated -= HandleDeviceUpdated;
            device.Activated -= HandleDeviceActivatedAsync;
            device.Detached -= HandleDeviceDetachedAsync;
            device.DeviceManagedDFUStatusChanged -= HandleDeviceManagedDFUStatusChangedNotification;
            device.SettingChanged -= HandleDeviceSettingChanged;
            idToActiveDevice.Remove(device.DeviceId, out _);
            device.Dispose();
        }

        /// <summary>
        /// Events from inactive devices are ignored. For an active device, a change of DeviceId is
        /// detected by finding this same object stored under a different key.
        /// </summary>
        private void HandleDeviceUpdated(IAttachedDevice device)
        {
            using var logger = new PerformanceLogger(this.logger, "HandleDeviceUpdated for {ProductName}", LogLevel.Trace, device.ProductName);
            this.logger.LogDebug("Device {ProductName} updated in {DeviceState} state", device.ProductName, device.State);
            
            if (!device.Active)
            {
                this.logger.LogInformation("HandleDeviceUpdated executed for device {ProductName} (Device not active)", device.ProductName);
                return;
            }

            // Find and remove the device with the old ID if it exists in active devices
            var oldDevice = idToActiveDevice.FirstOrDefault(kv => kv.Value == device && kv.Key != device.DeviceId);
            if (oldDevice.Key != null)
            {
                idToActiveDevice.Remove(oldDevice.Key, out _);
                idToActiveDevice[device.DeviceId] = device;
                this.logger.LogInformation("Device {ProductName} ID changed from {OldId} to {NewId}", 
                    device.ProductName, oldDevice.Key, device.DeviceId);
            }

            // The save and DeviceUpdated run for every active update, whether or not the ID
            // changed.
            RequestSaveToDatabase(device.DeviceId);
            DeviceUpdated?.Invoke(device);
        }

        private void HandleDeviceManagedDFUStatusChangedNotification(IAttachedDevice device, DeviceManagedDFUStatus dfuStatus)
        {
            using var logger = new PerformanceLogger(this.logger, "HandleDFUAvailableNotification for {ProductName}", LogLevel.Trace, device.ProductName);
            this.logger.LogInformation("Device {ProductName} DFU status changed to {DfuStatus}", device.ProductName, dfuStatus.State);
            DeviceManagedDfuStatusChanged?.Invoke(device, dfuStatus);
        }

        private void HandleDeviceSettingChanged(IAttachedDevice device, Setting setting)
        {
            using var logger = new PerformanceLogger(this.logger, "HandleDeviceSettingChanged for {ProductName}", LogLevel.Trace, device.ProductName);
            // Setting changes are passed on only while the device is active, the same rule
            // HandleDeviceUpdated applies.
            if (!device.Active)
            {
                this.logger.LogInformation("HandleDeviceSettingChanged executed for device {ProductName} (Device not active)", device.ProductName);
                return;
            }

            DeviceSettingChanged?.Invoke(device, setting);
        }

        private async Task<IAttachedDevice> CreateDeviceAsync(DeviceNotificationData data)
        {
            using var logger = new PerformanceLogger(this.logger, "CreateDevice for {DeviceName}", LogLevel.Trace, data.Name);

            // The device is given this repository's shared services and event subscription, plus
            // the device type from the notification.
            var device = new AttachedDevice(loggerFactory, deviceEnumeration, deviceOperations, deviceEvents, graphQlQuery, subscription, certificatesUtilities, lensDeviceIdOptions, hardwareProductDataProvider, clientContextProvider, serviceProvider, data.DeviceType);
            // Handlers are attached and the device is stored before AttachAsync, so an Activated
            // or Detached event raised during attach is already handled and can find the device in
            // the map.
            device.Updated += HandleDeviceUpdated;
            device.Activated += HandleDeviceActivatedAsync;
            device.Detached += HandleDeviceDetachedAsync;
            device.DeviceManagedDFUStatusChanged += HandleDeviceManagedDFUStatusChangedNotification;
            device.SettingChanged += HandleDeviceSettingChanged;
            intermittentIdToInactiveDevice[device.IntermittentDeviceId] = device;

            // The live historical map is passed in, so attach can see known records, including
            // ones the background load is still adding.
            await device.AttachAsync(data, idToHistoricalDevice);
            this.logger.LogDebug("Device {ProductName} added in {DeviceState} state", device.ProductName, device.State);
            return device;
        }

        private void HistoricizeDevice(IAttachedDevice device)
        {
            // The historical snapshot comes from the device itself and replaces any record with
            // the same DeviceId.
            idToHistoricalDevice[device.DeviceId] = device.Historicize();
            logger.LogDebug("Device {ProductName} historicized in {DeviceState} state", device.ProductName, device.State);
        }

        /// <summary>
        /// Clears all history once loading has finished. An empty map returns early without a save;
        /// otherwise the emptied list is saved.
        /// </summary>
        public async Task RemoveHistoricalDevicesAsync()
        {
            await loadHistoricalDevicesTask;
            using var logger = new PerformanceLogger(this.logger, "RemoveHistoricalDevices", LogLevel.Trace);
            this.logger.LogDebug("Removing historical devices from file database ");
            try
            {
                if (!idToHistoricalDevice.Any())
                {
                    this.logger.LogDebug("No historical devices to remove");
                    return;
                }

                var removedCount = idToHistoricalDevice.Count;
                idToHistoricalDevice.Clear();

                this.logger.LogDebug("{DevicesCount} historical devices removed", removedCount);
                RequestSaveToDatabase();
            }
            catch (Exception ex)
            {
                this.logger.LogError(ex, "An error occurred while removing historical devices from the device list");
            }
        }

        /// <summary>
        /// Returns false when the ID has no historical record. In that case nothing is saved and no
        /// event is raised.
        /// </summary>
        public async Task<bool> RemoveHistoricalDeviceAsync(string deviceId)
        {
            await loadHistoricalDevicesTask;
            using var logger = new PerformanceLogger(this.logger, "RemoveHistoricalDevice for device ID {DeviceId}", LogLevel.Trace, deviceId);
            if (!idToHistoricalDevice.Remove(deviceId, out _))
            {
                this.logger.LogInformation("RemoveHistoricalDevice executed for device ID {DeviceId} (Device not found)", deviceId);
                return false;
            }
            RequestSaveToDatabase(deviceId);
            this.logger.LogInformation("RemoveHistoricalDevice executed for device ID {DeviceId}", deviceId);
            return true;
        }

        /// <summary>
        /// Matches history by the device's serial number first. The DeviceId fallback applies only
        /// when no serial match was removed. Paired earbud or charge-case records are then cleared
        /// as well.
        /// </summary>
        private async Task RemoveHistoricalDevicesAsync(IDevice device)
        {
            await loadHistoricalDevicesTask;
            var results = FindHistoricalDevicesBySerialNumber(device);

            var devicesRemoved = false;
            foreach (var historicalDevice in results)
            {
                // Remove from history
                if (idToHistoricalDevice.TryRemove(historicalDevice.DeviceId, out _))
                {
                    devicesRemoved = true;
                    HistoricalDeviceRemoved?.Invoke(historicalDevice);
                }
            }

            if (!devicesRemoved && idToHistoricalDevice.TryRemove(device.DeviceId, out _))
            {
                HistoricalDeviceRemoved?.Invoke(device);
            }

            RemovePossibleLeftOverHistoricalEarbuds(device);
        }

        /// <summary>
        /// Collects three kinds of related records: records sharing this device's charge-case
        /// serial, the record whose own serial is this device's earbud serial, and records that
        /// name this device's serial as their earbud. The HashSet keeps a record matched by more
        /// than one rule from being removed twice.
        /// </summary>
        private void RemovePossibleLeftOverHistoricalEarbuds(IDevice device)
        {
            var devicesToRemove = new HashSet<IDevice>();

            if (!string.IsNullOrEmpty(device.Properties?.PeerDevices?.ChargeCase?.GenesSerialNumber))
            {
                // Example: if this device and a stored record both list charge case "C1", the
                // stored record is queued for removal. When this device has no charge-case serial,
                // the guard above skips the rule.
                IEnumerable<IDevice> chargecaseResult = this.idToHistoricalDevice.Where(d => d.Value?.Properties?.PeerDevices?.ChargeCase?.GenesSerialNumber == device.Properties?.PeerDevices?.ChargeCase?.GenesSerialNumber).Select(x => x.Value);
                devicesToRemove.UnionWith(chargecaseResult);
            }

            if (!string.IsNullOrEmpty(device.Properties?.PeerDevices?.Earbud?.GenesSerialNumber))
            {
                IEnumerable<IDevice> earbudResult = this.idToHistoricalDevice.Where(d => d.Value.Properties.SerialNumber == device.Properties?.PeerDevices?.Earbud?.GenesSerialNumber).Select(x => x.Value);
                devicesToRemove.UnionWith(earbudResult);
            }

            if (!string.IsNullOrEmpty(device?.Properties?.SerialNumber))
            {
                // The reverse of the earbud rule above: stored records whose earbud peer is this
                // device's serial are removed.
                IEnumerable<IDevice> finalResult = this.idToHistoricalDevice.Where(d => d.Value?.Properties?.PeerDevices?.Earbud?.GenesSerialNumber == device.Properties.SerialNumber).Select(x => x.Value);
                devicesToRemove.UnionWith(finalResult);
            }

            foreach (var item in devicesToRemove)
            {
                if (this.idToHistoricalDevice.TryRemove(item.DeviceId, out _))
                {
                    HistoricalDeviceRemoved?.Invoke(item);
                }
            }
        }

        /// <summary>
        /// Returns a query that runs only when the caller enumerates it. Removing entries from a
        /// ConcurrentDictionary while it is being enumerated is allowed. A null or empty serial
        /// matches nothing, and the serial comparison is ordinal and case-sensitive.
        /// </summary>
        private IEnumerable<IDevice> FindHistoricalDevicesBySerialNumber(IDevice device)
        {
            var serialNumber = device.Properties?.SerialNumber;
            if (string.IsNullOrEmpty(serialNumber))
            {
                return Enumerable.Empty<IDevice>();
            }

            return idToHistoricalDevice.Values.Where(d => d.Properties.SerialNumber == serialNumber);
        }

        /// <summary>
        /// A device with no serial number never counts as a match, so the detach paths skip pruning
        /// history for it.
        /// </summary>
        private bool AnyActiveDevicesWithSerialNumber(IDevice device)
        {
            var serialNumber = device.Properties?.SerialNumber;
            if (string.IsNullOrEmpty(serialNumber))
            {
                return false;
            }

            return idToActiveDevice.Values.Any(d => d.Properties.SerialNumber == serialNumber);
        }
    }
}
