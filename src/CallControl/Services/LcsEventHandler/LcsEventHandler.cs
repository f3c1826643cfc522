using CallControl.LcsDevices;
using CallControl.Services.LcsConnection;
using CallControl.Services.PluginDeviceActivator;
using CallControl.Softphones;
using LensControlService.LensServiceApi.Messages;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Threading;

namespace CallControl.Services.LcsEventHandler
{
    /// <summary>
    /// Handles all LCS (Lens Control Service) events and coordinates responses.
    /// Listens to events from LcsClientService and updates device repositories,
    /// plugin states, and device activation accordingly.
    /// </summary>
    public sealed class LcsEventHandler : ILcsEventHandler, IDisposable
    {
        private readonly ILogger<LcsEventHandler> logger;
        private readonly ILcsDeviceRepository lcsDeviceRepository;
        private readonly ISoftphonePluginManager pluginManager;
        private readonly ILcsClientService lcsClientService;
        private readonly IPluginDeviceActivator pluginDeviceActivator;
        /// <summary>
        /// 0 or 1 only, switched with Interlocked so Dispose runs once.
        /// </summary>
        private int disposed;
        /// <summary>
        /// 0 or 1 only, so Start and Stop subscribe and unsubscribe handlers exactly once per
        /// cycle.
        /// </summary>
        private int started;

        /// <summary>
        /// Application name from the underlying LCS client service.
        /// </summary>
        public string AppName => lcsClientService.AppName;

        /// <summary>
        /// Service name from the LCS client service.
        /// </summary>
        public string ServiceName => lcsClientService.ServiceName;

        /// <summary>
        /// Service version from the LCS client service.
        /// </summary>
        public string ServiceVersion => lcsClientService.ServiceVersion;

        /// <summary>
        /// Initializes a new instance of the <see cref="LcsEventHandler"/> class.
        /// </summary>
        /// <param name="logger">The logger instance.</param>
        /// <param name="lcsDeviceRepository">The LCS device repository.</param>
        /// <param name="pluginManager">The softphone plugin manager.</param>
        /// <param name="lcsClientService">The LCS client service.</param>
        /// <param name="pluginDeviceActivator">The plugin device activator.</param>
        public LcsEventHandler(
            ILogger<LcsEventHandler> logger,
            ILcsDeviceRepository lcsDeviceRepository,
            ISoftphonePluginManager pluginManager,
            ILcsClientService lcsClientService,
            IPluginDeviceActivator pluginDeviceActivator)
        {
            this.logger = logger;
            this.lcsDeviceRepository = lcsDeviceRepository;
            this.pluginManager = pluginManager;
            this.lcsClientService = lcsClientService;
            this.pluginDeviceActivator = pluginDeviceActivator;
        }

        /// <summary>
        /// Starts listening to LCS events.
        /// Registers event handlers on the underlying LCS client service.
        /// </summary>
        public void Start()
        {
            // The value moves from 0 to 1 only. A concurrent or repeated Start sees 1 and returns,
            // so no handler is attached twice.
            if (Interlocked.CompareExchange(ref started, 1, 0) == 1)
            {
                logger.LogWarning("LCS client connection already started");
                return;
            }

            logger.LogInformation("Starting LCS client connection");

            // Subscribe to LCS client service events
            lcsClientService.Disconnected += HandleServiceDisconnected;
            // Handlers are attached before lcsClientService.Start, so events raised as soon as the
            // client starts reach them.
            lcsClientService.ClientRegistered += HandleClientRegistered;
            lcsClientService.DeviceListReceived += HandleDeviceList;
            lcsClientService.DeviceUpdatedReceived += HandleDeviceUpdated;
            lcsClientService.DeviceAttachedReceived += HandleDeviceAttached;
            lcsClientService.DeviceDetachedReceived += HandleDeviceDetached;
            lcsClientService.SoftphonesRegisteredReceived += HandleSoftphonesRegistered;
            lcsClientService.SoftphoneControlReceived += HandleSoftphoneControl;

            lcsClientService.Start();
        }

        /// <summary>
        /// Stops listening to LCS events.
        /// Unregisters event handlers from the underlying LCS client service.
        /// </summary>
        public void Stop()
        {
            // The value moves from 1 to 0 only. Stop before Start, or a second Stop, only logs.
            if (Interlocked.CompareExchange(ref started, 0, 1) == 0)
            {
                logger.LogWarning("LCS client connection already stopped");
                return;
            }

            logger.LogInformation("Stopping LCS client connection");

            // The client is stopped first, so handlers stay attached while it shuts down.
            lcsClientService.Stop();

            // Unsubscribe from LCS client service events
            lcsClientService.Disconnected -= HandleServiceDisconnected;
            lcsClientService.ClientRegistered -= HandleClientRegistered;
            lcsClientService.DeviceListReceived -= HandleDeviceList;
            lcsClientService.DeviceUpdatedReceived -= HandleDeviceUpdated;
            lcsClientService.DeviceAttachedReceived -= HandleDeviceAttached;
            lcsClientService.DeviceDetachedReceived -= HandleDeviceDetached;
            lcsClientService.SoftphonesRegisteredReceived -= HandleSoftphonesRegistered;
            lcsClientService.SoftphoneControlReceived -= HandleSoftphoneControl;
        }

        /// <summary>
        /// Stops the handler and disposes the LCS client service.
        /// </summary>
        public void Dispose()
        {
            // Only the first call proceeds. Stop inside it only logs a warning if the handler was
            // never started.
            if (Interlocked.Exchange(ref disposed, 1) == 1)
            {
                return;
            }

            Stop();
            lcsClientService.Dispose();
        }

        /// <summary>
        /// Handles the LCS service disconnected event.
        /// Resets the device repository when the service is no longer available.
        /// </summary>
        public void HandleServiceDisconnected()
        {
            // Each handler catches everything, so no failure propagates back into the client's
            // event raising.
            try
            {
                logger.LogWarning("Lens Control Service disconnected. Resetting device repository.");
                lcsDeviceRepository.Reset();
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "HandleServiceDisconnected() exception occurred");
            }
        }

        /// <summary>
        /// Handles the client registered event.
        /// Resets the device repository and requests the device list from LCS.
        /// </summary>
        public void HandleClientRegistered()
        {
            try
            {
                // Reset device repository on registration to ensure clean state
                lcsDeviceRepository.Reset();

                logger.LogInformation("Client registered with LCS. Requesting device list and registering softphones.");
                // The repository is already empty when this request goes out, so the reply in
                // HandleDeviceList fills it fresh.
                lcsClientService.SendGetDeviceList();

                // Register softphones after client registration
                var plugins = pluginManager.GetSupportedPluginsStates();
                var registerSoftphones = new RegisterSoftphones();
                foreach (var plugin in plugins)
                {
                    registerSoftphones.Softphones.Add(new RegisterSoftphonesEntry
                    {
                        Id = plugin.Guid.ToString(),
                        DisplayName = plugin.Name
                    });
                }

                // One registration message covers all plugins and is sent even when the list is
                // empty. A status message per plugin follows.
                lcsClientService.SendRegisterSoftphones(registerSoftphones);

                // Send initial softphone status after registration
                foreach (var plugin in plugins)
                {
                    var status = new SoftphoneStatus
                    {
                        Id = plugin.Guid.ToString(),
                        Enabled = plugin.IsEnabled,
                        Connected = plugin.IsConnectedToSoftphoneProcess
                    };
                    // If one send throws, the remaining statuses are skipped, because the whole
                    // method shares one try.
                    lcsClientService.SendSoftphoneStatus(status);
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "HandleClientRegistered() exception occurred");
            }
        }

        /// <summary>
        /// Handles the device list message from LCS.
        /// Sets all devices in the repository and refreshes plugin device activation.
        /// </summary>
        /// <param name="deviceList">The device list message.</param>
        public void HandleDeviceList(DeviceList deviceList)
        {
            try
            {
                logger.LogInformation("Received Device List Message:");
                // The repository is updated before the refresh, so the activator matches against
                // the new list. The same order holds in the handlers below.
                lcsDeviceRepository.SetDevices(deviceList);
                pluginDeviceActivator.RefreshActiveDeviceForAllPlugins();
            }
            catch (Exception ex)
            {
                logger.LogError("HandleDeviceList() exception: {@ex}", ex);
            }
        }

        /// <summary>
        /// Handles the device updated message from LCS.
        /// Updates the device in the repository and refreshes plugin device activation.
        /// </summary>
        /// <param name="deviceUpdated">The device updated message.</param>
        public void HandleDeviceUpdated(DeviceUpdated deviceUpdated)
        {
            try
            {
                lcsDeviceRepository.UpdateDevice(deviceUpdated);
                pluginDeviceActivator.RefreshActiveDeviceForAllPlugins();
            }
            catch (Exception ex)
            {
                logger.LogError("HandleDeviceUpdated() exception: {@ex}", ex);
            }
        }

        /// <summary>
        /// Handles the device attached message from LCS.
        /// Adds the device to the repository and refreshes plugin device activation.
        /// </summary>
        /// <param name="deviceAttached">The device attached message.</param>
        public void HandleDeviceAttached(DeviceAttached deviceAttached)
        {
            try
            {
                lcsDeviceRepository.AddDevice(deviceAttached);
                pluginDeviceActivator.RefreshActiveDeviceForAllPlugins();
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "HandleDeviceAttached() exception occurred.");
            }
        }

        /// <summary>
        /// Handles the device detached message from LCS.
        /// Removes the device from the repository and refreshes plugin device activation.
        /// </summary>
        /// <param name="deviceDetached">The device detached message.</param>
        public void HandleDeviceDetached(DeviceDetached deviceDetached)
        {
            try
            {
                lcsDeviceRepository.RemoveDevice(deviceDetached);
                pluginDeviceActivator.RefreshActiveDeviceForAllPlugins();
            }
            catch (Exception ex)
            {
                logger.LogError("HandleDeviceDetached() exception: {@ex}", ex);
            }
        }

        /// <summary>
        /// Handles the softphones registered message from LCS.
        /// Enables specified plugins according to the enabled status in the message.
        /// </summary>
        /// <param name="registeredPlugins">The softphones registered message.</param>
        public void HandleSoftphonesRegistered(SoftphonesRegistered registeredPlugins)
        {
            try
            {
                // An entry with a bad ID is skipped without stopping the loop. An exception from
                // EnablePlugin ends the loop for the remaining entries.
                foreach (var softphone in registeredPlugins.Softphones)
                {
                    logger.LogInformation(
                        "SoftphonesRegistered LCS message received - pluginId = {@Id}, isEnabled = {@Enabled}",
                        softphone.Id, softphone.Enabled);

                    if (!Guid.TryParse(softphone.Id, out var pluginId))
                    {
                        logger.LogWarning(
                            "HandleSoftphonesRegistered : Plugin id not a GUID: {@itemId}, ignored.",
                            softphone.Id);
                        continue;
                    }

                    bool enable = softphone.Enabled;
                    // The returned flag tells whether the enabled state actually changed. It is
                    // only logged.
                    bool isEnableChanged = pluginManager.EnablePlugin(pluginId, enable);

                    logger.LogInformation(
                        "Enabling plugin: {@pluginId}: with state: {@isEnabled}. Status changed: {@isChanged}.",
                        pluginId, enable, isEnableChanged);
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "HandleSoftphonesRegistered failed");
            }
        }

        /// <summary>
        /// Handles a single softphone control message from LCS.
        /// Enables or disables the specified plugin according to the enabled flag.
        /// </summary>
        /// <param name="softControl">The softphone control message.</param>
        public void HandleSoftphoneControl(LensControlService.LensServiceApi.Messages.SoftphoneControl softControl)
        {
            try
            {
                logger.LogInformation(
                    "SoftphoneControl LCS message received - pluginId = {@Id}, isEnabled = {@Enabled}",
                    softControl.Id, softControl.Enabled);

                // A message with a non-GUID ID is ignored and changes no plugin.
                if (!Guid.TryParse(softControl.Id, out var pluginId))
                {
                    logger.LogWarning(
                        "HandleSoftphoneControl: Plugin id is not a valid GUID: {@Id}, ignored.",
                        softControl.Id);
                    return;
                }

                bool enable = softControl.Enabled;
                bool isEnableChanged = pluginManager.EnablePlugin(pluginId, enable);

                logger.LogInformation(
                    "Enabling plugin: {@pluginId}: with state: {@isEnabled}. Status changed: {@isChanged}.",
                    pluginId, enable, isEnableChanged);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "HandleSoftphoneControl failed");
            }
        }
    }
}
