/*
 * Loads softphone plugins while their softphone process is running and the plugin is enabled, and
 * relays traffic both ways between each loaded plugin and the call, mute, device-connection and
 * event-bus services. Process start and stop notifications from the watcher, and calls to
 * EnablePlugin, run under one lifecycle lock and drive LoadPlugin and UnloadPlugin, which read and
 * update a list of per-plugin state records. Handlers attached at load time forward plugin events
 * to the call manager, the mute manager, the device connection service or the bus. Requests coming
 * back from the call manager are routed to the loaded plugin with the matching Guid. The
 * constructor subscribes first and then scans already running softphones on a background task.
 * Dispose detaches everything, disposes loaded plugins and empties the state list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CallControl.CallControlProvider;
using CallControl.CallManager;
using CallControl.Events;
using CallControl.Plugins;
using CallControl.Services;
using CallControl.Services.ActiveDeviceStore;
using LensControlService.Events;
using Microsoft.Extensions.Logging;

namespace CallControl.Softphones;

/// <summary>
/// Holds two separately locked collections: the loaded plugin instances, and one PluginState per
/// configured plugin. The state records describe a plugin whether or not it is loaded.
/// </summary>
public class SoftphoneAppManager : ISoftphonePluginManager, IDisposable, ISoftphoneRequestDispatcher
{
    /// <summary>
    /// Set to 1 by the first Dispose call through Interlocked.Exchange, so any later call returns
    /// at once.
    /// </summary>
    private int disposed;

    private readonly ICallManager callManager;
    private readonly IActiveDeviceStore activeDeviceStore;
    private readonly IDeviceConnectionService deviceConnectionService;
    private readonly IDeviceMuteManager deviceMuteManager;
    private readonly IPluginLoader pluginLoader;

    private readonly ILogger<SoftphoneAppManager> logger;
    private readonly ISubscription subscription;
    private readonly ISoftphoneProcessWatcher softphoneProcessWatcher;
    private readonly IEnumerable<PluginInfo> pluginsInfo;
    /// <summary>
    /// Loaded plugins only; guarded by pluginListLock. Readers take a copy through GetPluginList,
    /// so they can iterate and call into plugins without holding the lock.
    /// </summary>
    private readonly List<IPlugin> pluginList = [];
    private readonly object pluginListLock = new();

    /// <summary>
    /// Maps a watcher process type to the display name a PluginInfo must carry, compared exactly
    /// and case-sensitively. A process type missing here never loads a plugin.
    /// </summary>
    private readonly Dictionary<SoftphoneProcessType, string> softphoneProcessType2Name = new()
    {
        { SoftphoneProcessType.GaldeviaOneXAgent, "Galdevia one-X Agent" },
        { SoftphoneProcessType.Zoom, "Zoom" },
        { SoftphoneProcessType.Teams, "Microsoft Teams" },
        { SoftphoneProcessType.Webex, "Webex" },
        { SoftphoneProcessType.Jabber, "Cisco Jabber" },
        { SoftphoneProcessType.GaldeviaWorkplace, "Galdevia IX Workplace" },
    };

    /// <summary>
    /// One record per entry of pluginsInfo, keyed by Guid and guarded by
    /// supportedPluginsStatesLock. Records are replaced whole with a `with` copy, never changed in
    /// place, so copies already handed out stay unchanged.
    /// </summary>
    private readonly List<PluginState> supportedPluginsStates = new();
    private readonly object supportedPluginsStatesLock = new();
    /// <summary>
    /// Serializes enable/disable and process start/stop, so two loads or unloads of the same plugin
    /// cannot interleave. The connected check in LoadPlugin relies on this.
    /// </summary>
    private readonly object pluginLifecycle = new();

    public SoftphoneAppManager(
        IBus eventBus,
        ILogger<SoftphoneAppManager> logger,
        ICallManager callManager,
        IActiveDeviceStore activeDeviceStore,
        IDeviceConnectionService deviceConnectionService,
        IDeviceMuteManager deviceMuteManager,
        IPluginLoader pluginLoader,
        ISoftphoneProcessWatcher softphoneProcessWatcher,
        IEnumerable<PluginInfo> pluginsInfo)
    {
        // Pure field assignment; the work starts with the subscription and state seeding below.
        this.logger = logger;
        this.callManager = callManager;
        this.activeDeviceStore = activeDeviceStore;
        this.deviceConnectionService = deviceConnectionService;
        this.deviceMuteManager = deviceMuteManager;
        this.pluginLoader = pluginLoader;
        this.softphoneProcessWatcher = softphoneProcessWatcher;
        this.pluginsInfo = pluginsInfo;
        subscription = eventBus.Subscribe(nameof(SoftphoneAppManager));

        // Every configured plugin starts enabled, with its process not running and not connected.
        // A plugin therefore loads only after a process-start notification, or after the startup
        // scan marks its process as running.
        foreach (var pluginInfo in pluginsInfo)
        {
            supportedPluginsStates
                .Add(
                    new PluginState
                    {
                        Guid = pluginInfo.Guid,
                        PluginId = pluginInfo.PluginId,
                        Name = pluginInfo.Name,
                        IsEnabled = true,
                        IsSoftphoneProcessRunning = false,
                        IsConnectedToSoftphoneProcess = false
                    });
        }

        // Subscribing before the scan means a process that starts during the scan is still
        // reported. If both report the same process, the second call finds the plugin connected
        // and LoadPlugin returns early.
        SubscribeToEvents();
        // Fire-and-forget. The scan catches and logs its own exceptions, so nothing is lost in an
        // unobserved task.
        _ = Task.Run(LoadSoftphonesPluginsForRunningSoftphones);
    }

    /// <summary>
    /// Returns false when no loaded plugin has this Guid, as well as when the plugin itself refuses
    /// the device.
    /// </summary>
    public bool SetActiveDevice(IDevice dev, Guid pluginGuid)
    {
        var plugin = GetPlugin(pluginGuid);
        return plugin?.SetActiveDevice(dev) ?? false;
    }

    public void ResetActiveDevice(Guid pluginGuid)
    {
        // Active calls are cleared in the mute manager even when the plugin is not loaded, because
        // the lookup comes afterwards.
        deviceMuteManager.RemoveActiveCalls(pluginGuid);

        var plugin = GetPlugin(pluginGuid);
        plugin?.ResetActiveDevice();
    }

    /// <summary>
    /// Returns false if the state is unchanged, if the Guid has no configuration, or if the
    /// follow-up load or unload fails. The enabled flag is stored before that load or unload, so a
    /// failed load leaves the plugin marked enabled but unloaded. Enabling while the process is not
    /// running also returns false.
    /// </summary>
    public bool EnablePlugin(Guid pluginGuid, bool isEnable)
    {
        lock (pluginLifecycle)
        {
            // An unknown Guid reads as disabled here. Enabling it passes this check and then stops
            // at the configuration lookup.
            var currentValue = IsPluginEnabled(pluginGuid);
            if (currentValue == isEnable)
            {
                if (logger.IsEnabled(LogLevel.Warning))
                {
                    logger.LogWarning("Plugin {@pluginGuid} enabled state is not changed", pluginGuid);
                }

                return false;
            }

            var pluginInfo = pluginsInfo.FirstOrDefault(p => p.Guid == pluginGuid);
            if (pluginInfo == null)
            {
                if (logger.IsEnabled(LogLevel.Error))
                {
                    logger.LogError("Failed to find plugin configuration for plugin {@pluginGuid}", pluginGuid);
                }

                return false;
            }

            // Publishes a PluginStatusChanged with the new enabled flag before the load or unload
            // runs.
            UpdatePluginEnabledState(pluginGuid, isEnable);

            return isEnable ? LoadPlugin(pluginInfo) : UnloadPlugin(pluginInfo);
        }
    }

    public ICollection<PluginState> GetSupportedPluginsStates()
    {
        lock (supportedPluginsStatesLock)
        {
            // Returns a copy, so callers can enumerate it while other threads replace records.
            return supportedPluginsStates.ToList();
        }
    }

    /// <summary>
    /// Searches a snapshot of the loaded list, so a plugin removed concurrently may still be
    /// returned once.
    /// </summary>
    public IPlugin? GetPlugin(Guid pluginGuid) { return GetPluginList().FirstOrDefault(item => item.PluginGuid == pluginGuid); }

    /// <summary>
    /// Falls back to an empty list if copying throws, so callers never receive null.
    /// </summary>
    public IEnumerable<IPlugin> GetPluginList()
    {
        var result = new List<IPlugin>();
        try
        {
            lock (pluginListLock)
            {
                result = pluginList.ToList();
            }
        }
        catch (Exception ex)
        {
            if (logger?.IsEnabled(LogLevel.Error) ?? false)
            {
                logger?.LogError(ex, $"GetPluginList() Failed to obtain plugins");
            }
        }

        return result;
    }

    /// <summary>
    /// Adding and removing swallow and log exceptions; the caller cannot tell whether the list
    /// changed.
    /// </summary>
    private void AddPlugin(IPlugin plugin)
    {
        try
        {
            lock (pluginListLock)
            {
                pluginList.Add(plugin);
            }
        }
        catch (Exception ex)
        {
            if (logger?.IsEnabled(LogLevel.Error) ?? false)
            {
                logger?.LogError(ex, $"AddPlugin() Failed to add plugin " + plugin.PluginName);
            }
        }
    }

    private void RemovePlugin(IPlugin plugin)
    {
        try
        {
            lock (pluginListLock)
            {
                pluginList.Remove(plugin);
            }
        }
        catch (Exception ex)
        {
            if (logger?.IsEnabled(LogLevel.Error) ?? false)
            {
                logger?.LogError(ex, $"RemovePlugin() Failed to remove plugin " + plugin.PluginName);
            }
        }
    }

    /// <summary>
    /// Matches on PluginId plus a case-insensitive name, not on the Guid that GetPlugin uses.
    /// Returns null on no match or on an exception.
    /// </summary>
    private IPlugin? FindPlugin(PluginInfo pluginInfo)
    {
        try
        {
            return GetPluginList().FirstOrDefault(p => p.PluginId == pluginInfo.PluginId && string.Equals(p.PluginName, pluginInfo.Name, StringComparison.OrdinalIgnoreCase));
        }
        catch (Exception ex)
        {
            if (logger?.IsEnabled(LogLevel.Error) ?? false)
            {
                logger?.LogError(ex, $"FindPlugin() Failed to find plugin " + pluginInfo.Name);
            }
        }

        return null;
    }

    /// <summary>
    /// Does nothing, and publishes nothing, for a Guid with no state record. The status event is
    /// published after the lock is released and re-reads both flags under the lock.
    /// </summary>
    internal void UpdatePluginEnabledState(Guid pluginGuid, bool isEnabled)
    {
        lock (supportedPluginsStatesLock)
        {
            var index = supportedPluginsStates.FindIndex(p => p.Guid == pluginGuid);
            if (index == -1)
            {
                return;
            }

            var state = supportedPluginsStates[index];
            supportedPluginsStates[index] = state with { IsEnabled = isEnabled };
        }

        OnPluginStatusChanged(pluginGuid, IsPluginConnectedToSoftphoneProcess(pluginGuid), IsPluginEnabled(pluginGuid));
    }

    /// <summary>
    /// Unlike the other two updaters, this one publishes no status event, since the bus event
    /// carries only connected and enabled.
    /// </summary>
    internal void UpdatePluginSoftphoneProcessState(Guid pluginGuid, bool isSoftphoneProcessRunning)
    {
        lock (supportedPluginsStatesLock)
        {
            var index = supportedPluginsStates.FindIndex(p => p.Guid == pluginGuid);
            if (index == -1)
            {
                return;
            }

            var state = supportedPluginsStates[index];
            supportedPluginsStates[index] = state with { IsSoftphoneProcessRunning = isSoftphoneProcessRunning };
        }
    }

    /// <summary>
    /// Publishes a status event on every call, including when the flag already had that value.
    /// </summary>
    internal void UpdatePluginConnectedToSoftphoneProcessState(Guid pluginGuid, bool isPluginConnectedToSoftphoneProcess)
    {
        lock (supportedPluginsStatesLock)
        {
            var index = supportedPluginsStates.FindIndex(p => p.Guid == pluginGuid);
            if (index == -1)
            {
                return;
            }

            var state = supportedPluginsStates[index];
            supportedPluginsStates[index] = state with { IsConnectedToSoftphoneProcess = isPluginConnectedToSoftphoneProcess };
        }

        OnPluginStatusChanged(pluginGuid, IsPluginConnectedToSoftphoneProcess(pluginGuid), IsPluginEnabled(pluginGuid));
    }

    /// <summary>
    /// These three readers return false for a Guid with no state record.
    /// </summary>
    private bool IsPluginEnabled(Guid pluginGuid)
    {
        lock (supportedPluginsStatesLock)
        {
            var state = supportedPluginsStates.FirstOrDefault(p => p.Guid == pluginGuid);
            return state?.IsEnabled ?? false;
        }
    }

    private bool IsPluginSoftphoneProcessRunning(Guid pluginGuid)
    {
        lock (supportedPluginsStatesLock)
        {
            var state = supportedPluginsStates.FirstOrDefault(p => p.Guid == pluginGuid);
            return state?.IsSoftphoneProcessRunning ?? false;
        }
    }

    private bool IsPluginConnectedToSoftphoneProcess(Guid pluginGuid)
    {
        lock (supportedPluginsStatesLock)
        {
            var state = supportedPluginsStates.FirstOrDefault(p => p.Guid == pluginGuid);
            return state?.IsConnectedToSoftphoneProcess ?? false;
        }
    }

    /// <summary>
    /// Returns null when the process type has no display name, or when no configured plugin has
    /// exactly that name.
    /// </summary>
    private PluginInfo? SoftphoneProcessType2PluginInfo(SoftphoneProcessType sofphoneProcessType)
    {
        if (!softphoneProcessType2Name.TryGetValue(sofphoneProcessType, out string? pluginName))
        {
            return default;
        }

        return pluginsInfo.FirstOrDefault(p => p.Name == pluginName);
    }

    /// <summary>
    /// Runs under the lifecycle lock, from the watcher event and from the startup scan. The running
    /// flag is set before LoadPlugin because LoadPlugin refuses to load when the flag is false.
    /// </summary>
    internal void OnSoftphoneProcessStarted(SoftphoneProcessType sofphoneProcessType)
    {
        lock (pluginLifecycle)
        {
            try
            {
                if (logger.IsEnabled(LogLevel.Information))
                {
                    logger.LogInformation($"SoftphoneProcessStarted {sofphoneProcessType}");
                }

                var pluginInfo = SoftphoneProcessType2PluginInfo(sofphoneProcessType);
                if (pluginInfo == null)
                {
                    return;
                }

                // The flag stays true even if the load then fails. A later EnablePlugin(true) can
                // therefore still load the plugin without a new process event.
                UpdatePluginSoftphoneProcessState(pluginInfo.Guid, true);
                LoadPlugin(pluginInfo);
            }
            catch (Exception ex)
            {
                if (logger.IsEnabled(LogLevel.Error))
                {
                    logger.LogError(ex, $"Exception during loading plugin of type {sofphoneProcessType}");
                }
            }
        }
    }

    /// <summary>
    /// Clears the running flag before unloading. A stop for a plugin that was never loaded reaches
    /// UnloadPlugin and logs an unload failure.
    /// </summary>
    internal void OnSoftphoneProcessStopped(SoftphoneProcessType sofphoneProcessType)
    {
        lock (pluginLifecycle)
        {
            try
            {
                if (logger.IsEnabled(LogLevel.Information))
                {
                    logger.LogInformation($"SoftphoneProcessStopped {sofphoneProcessType}");
                }

                var pluginInfo = SoftphoneProcessType2PluginInfo(sofphoneProcessType);
                if (pluginInfo == null)
                {
                    return;
                }

                UpdatePluginSoftphoneProcessState(pluginInfo.Guid, false);
                UnloadPlugin(pluginInfo);
            }
            catch (Exception ex)
            {
                if (logger.IsEnabled(LogLevel.Error))
                {
                    logger.LogError(ex, $"Exception during unloading plugin of type {sofphoneProcessType}");
                }
            }
        }
    }

    /// <summary>
    /// Callers hold pluginLifecycle. The plugin must be enabled, its process must be running, and
    /// it must not already be connected. Example: a process start for an enabled plugin passes all
    /// three checks, loads, initializes, and ends with connected set true and a status event
    /// published.
    /// </summary>
    private bool LoadPlugin(PluginInfo pluginInfo)
    {
        if (!IsPluginEnabled(pluginInfo.Guid))
        {
            if (logger.IsEnabled(LogLevel.Warning))
            {
                logger.LogWarning("Plugin " + pluginInfo.Name + " cannot be loaded since it is not enabled");
            }

            return false;
        }

        if (!IsPluginSoftphoneProcessRunning(pluginInfo.Guid))
        {
            if (logger.IsEnabled(LogLevel.Warning))
            {
                logger.LogWarning("Plugin " + pluginInfo.Name + " cannot be loaded since softphone process is not running");
            }

            return false;
        }

        if (IsPluginConnectedToSoftphoneProcess(pluginInfo.Guid))
        {
            if (logger.IsEnabled(LogLevel.Debug))
            {
                logger.LogDebug("Plugin {PluginName} is already loaded", pluginInfo.Name);
            }

            return true;
        }

        // Writes connected=false and publishes a status event before the loader runs.
        UpdatePluginConnectedToSoftphoneProcessState(pluginInfo.Guid, false);
        var plugin = pluginLoader.LoadPlugin(pluginInfo);

        if (plugin == null)
        {
            if (logger.IsEnabled(LogLevel.Error))
            {
                logger.LogError("Plugin " + pluginInfo.Name + " failed to load");
            }

            return false;
        }

        // Handlers are attached before Initialize so that events raised during initialization are
        // forwarded.
        RegisterPluginListener(plugin);
        AddPlugin(plugin); // listed before Initialize, which requests the plugin's device from the bus's thread

        // On failure the plugin is removed from the list and its handlers are detached; connected
        // stays false.
        if (!plugin.Initialize())
        {
            if (logger.IsEnabled(LogLevel.Error))
            {
                logger.LogError("Plugin " + pluginInfo.Name + " failed to initialize");
            }

            RemovePlugin(plugin);
            UnregisterPluginListeners(plugin);

            return false;
        }

        // Only a plugin that initialized successfully is marked connected. This is the flag that
        // later makes LoadPlugin return early.
        UpdatePluginConnectedToSoftphoneProcessState(pluginInfo.Guid, true);

        if (logger.IsEnabled(LogLevel.Information))
        {
            logger.LogInformation("Plugin " + pluginInfo.Name + " successfully loaded");
        }

        return true;
    }

    /// <summary>
    /// Each handler added here has a matching removal in UnregisterPluginListeners; both lists must
    /// change together.
    /// </summary>
    private void RegisterPluginListener(IPlugin plugin)
    {
        plugin.MixerMuted += OnMixerMute;
        plugin.MixerUnmuted += OnMixerUnmute;
        plugin.IncomingCallRinging += OnPluginIncomingCall;
        plugin.OutgoingCallStarted += OnPluginOutgoingCall;
        plugin.CallAccepted += OnPluginAcceptCall;
        plugin.CallAcceptedOrDeclined += OnPluginAcceptedOrDeclinedCall;
        plugin.CallEnded += OnPluginEndCall;
        plugin.EndCallConfirmationShowed += OnPluginEndCallConfirmationShowed;
        plugin.CallHeld += OnPluginHoldCall;
        plugin.CallResumed += OnPluginResumeCall;
        plugin.AllCallsEnded += OnPluginEndAllCalls;
        plugin.DeviceSelected += OnPluginDeviceSelected;
        plugin.StatusChanged += OnPluginStatusChanged;
        plugin.DeviceReset += OnPluginDeviceReset;
        plugin.DeviceActivated += OnPluginDeviceActivated;
        plugin.ActiveDeviceRequested += OnPluginActiveDeviceRequested;
    }

    /// <summary>
    /// Returns false when FindPlugin finds no loaded instance, for example when the plugin was
    /// disabled or never loaded.
    /// </summary>
    private bool UnloadPlugin(PluginInfo pluginInfo)
    {
        var plugin = FindPlugin(pluginInfo);

        if (plugin == null)
        {
            if (logger.IsEnabled(LogLevel.Error))
            {
                logger.LogError("Plugin " + pluginInfo.Name + " failed to unload");
            }

            return false;
        }

        // Order matters. The device is reset and the active-device entry dropped while the plugin
        // is still listed. It is then removed so GetPlugin stops returning it, its handlers are
        // detached, and only then is it disposed. Marking it disconnected last publishes the final
        // status.
        plugin.ResetActiveDevice();
        activeDeviceStore.Remove(pluginInfo.Guid);
        RemovePlugin(plugin);
        UnregisterPluginListeners(plugin);
        plugin.Dispose();
        UpdatePluginConnectedToSoftphoneProcessState(pluginInfo.Guid, false);

        return true;
    }

    /// <summary>
    /// Raised by the mute manager. It forwards the mute state to the plugin with the matching Guid,
    /// and does nothing if that plugin is not loaded.
    /// </summary>
    private void OnDeviceMuteChanged(MuteEvent e)
    {
        try
        {
            logger.LogInformation("Send mute request for {PluginGuid}: {IsMuted}, source: {Source}", e.PluginGuid, e.IsMuted, e.Source);
            GetPlugin(e.PluginGuid)?.SendSetMuteRequest(e.IsMuted);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error sending mute request for {PluginGuid}", e.PluginGuid);
        }
    }

    /// <summary>
    /// Handlers are detached before Dispose so a disposing plugin cannot call back into this
    /// manager.
    /// </summary>
    private void UnregisterPluginListeners(IPlugin plugin)
    {
        plugin.MixerMuted -= OnMixerMute;
        plugin.MixerUnmuted -= OnMixerUnmute;
        plugin.IncomingCallRinging -= OnPluginIncomingCall;
        plugin.OutgoingCallStarted -= OnPluginOutgoingCall;
        plugin.CallAccepted -= OnPluginAcceptCall;
        plugin.CallAcceptedOrDeclined -= OnPluginAcceptedOrDeclinedCall;
        plugin.CallEnded -= OnPluginEndCall;
        plugin.EndCallConfirmationShowed -= OnPluginEndCallConfirmationShowed;
        plugin.CallHeld -= OnPluginHoldCall;
        plugin.CallResumed -= OnPluginResumeCall;
        plugin.AllCallsEnded -= OnPluginEndAllCalls;
        plugin.DeviceSelected -= OnPluginDeviceSelected;
        plugin.StatusChanged -= OnPluginStatusChanged;
        plugin.DeviceReset -= OnPluginDeviceReset;
        plugin.DeviceActivated -= OnPluginDeviceActivated;
        plugin.ActiveDeviceRequested -= OnPluginActiveDeviceRequested;
    }

    /// <summary>
    /// A mute request from the call manager goes to the mute manager, not straight to the plugin.
    /// The plugin receives it through OnDeviceMuteChanged when MuteChanged fires.
    /// </summary>
    public void SendSetMuteRequest(Guid pluginId, bool isMuted) { deviceMuteManager.OnCCSDKMuteChanged(pluginId, isMuted); }

    public void SendAnswerCallRequest(Guid pluginId, Guid callId)
    {
        var plugin = GetPlugin(pluginId);
        plugin?.SendAnswerCallRequest(callId);
    }

    /// <summary>
    /// The call is removed from the mute manager's active calls before forwarding. This happens
    /// even when no loaded plugin matches.
    /// </summary>
    public void SendEndCallRequest(Guid pluginId, Guid callId)
    {
        deviceMuteManager.RemoveActiveCalls(pluginId, callId);
        var plugin = GetPlugin(pluginId);
        plugin?.SendEndCallRequest(callId);
    }

    public void SendHoldCallRequest(Guid pluginId, Guid callId)
    {
        var plugin = GetPlugin(pluginId);
        plugin?.SendHoldCallRequest(callId);
    }

    public void SendFlashRequest(Guid pluginId, Guid callId)
    {
        var plugin = GetPlugin(pluginId);
        plugin?.SendFlashRequest(callId);
    }

    /// <summary>
    /// Rejecting also removes the call from mute tracking first, the same as ending it.
    /// </summary>
    public void SendRejectCallRequest(Guid pluginId, Guid callId)
    {
        deviceMuteManager.RemoveActiveCalls(pluginId, callId);
        var plugin = GetPlugin(pluginId);
        plugin?.SendRejectCallRequest(callId);
    }

    public void SendResumeCallRequest(Guid pluginId, Guid callId)
    {
        var plugin = GetPlugin(pluginId);
        plugin?.SendResumeCallRequest(callId);
    }

    /// <summary>
    /// The callId is ignored; mute is tracked per plugin, not per call.
    /// </summary>
    public void OnMixerMute(Guid pluginId, Guid callId) { deviceMuteManager.OnPluginMuteChanged(pluginId, true); }

    public void OnMixerUnmute(Guid pluginId, Guid callId) { deviceMuteManager.OnPluginMuteChanged(pluginId, false); }

    /// <summary>
    /// The call is registered with the mute manager before the call manager is told. Caller details
    /// are not supplied, so empty strings and nulls are passed.
    /// </summary>
    public void OnPluginIncomingCall(Guid pluginId, Guid callId)
    {
        deviceMuteManager.AddActiveCall(pluginId, callId);
        callManager?.OnIncomingCall(pluginId, callId, "", "", null, "", null);
    }

    public void OnPluginOutgoingCall(Guid pluginId, Guid callId)
    {
        deviceMuteManager.AddActiveCall(pluginId, callId);
        callManager?.OnOutgoingCall(pluginId, callId, "");
    }

    public void OnPluginAcceptCall(Guid pluginId, Guid callId) { callManager?.OnCallAccepted(pluginId, callId); }

    public void OnPluginAcceptedOrDeclinedCall(Guid pluginId, Guid callId) { callManager?.OnCallAcceptedOrDeclined(pluginId, callId); }

    /// <summary>
    /// Mute tracking drops the call before the call manager hears it ended.
    /// </summary>
    public void OnPluginEndCall(Guid pluginId, Guid callId)
    {
        deviceMuteManager.RemoveActiveCalls(pluginId, callId);
        callManager?.OnCallEnded(pluginId, callId);
    }

    /// <summary>
    /// Reported to the call manager as ending the call and starting an outgoing one, with an empty
    /// number.
    /// </summary>
    public void OnPluginEndCallConfirmationShowed(Guid pluginId, Guid callId) { callManager?.OnEndCallAndCreateOutgoingCall(pluginId, callId, ""); }

    public void OnPluginHoldCall(Guid pluginId, Guid callId) { callManager?.OnCallHeld(pluginId, callId); }

    public void OnPluginResumeCall(Guid pluginId, Guid callId) { callManager?.OnCallUnHeld(pluginId, callId); }

    /// <summary>
    /// Null name, id or path fields are replaced with empty strings before logging and publishing.
    /// Exceptions are logged and not rethrown to the plugin.
    /// </summary>
    public void OnPluginDeviceSelected(PluginSelectedDevice selected)
    {
        try
        {
            if (logger.IsEnabled(LogLevel.Information))
            {
                this.logger.LogInformation(
                    "OnPluginDeviceSelected()\n" +
                    "PluginId: {PluginId},\n" +
                    "DeviceName: {DeviceName},\n" +
                    "DeviceId: {DeviceId},\n" +
                    "DevicePath: {DevicePath},\n" +
                    "DevicePid: {DevicePid}\n",
                    selected.PluginId,
                    selected.DeviceName ?? string.Empty,
                    selected.DeviceId ?? string.Empty,
                    selected.DevicePath ?? string.Empty,
                    selected.DevicePid);
            }

            var evt = new ActiveDeviceSelected
            {
                PluginId = selected.PluginId,
                DeviceName = selected.DeviceName ?? string.Empty,
                DeviceId = selected.DeviceId ?? string.Empty,
                DevicePath = selected.DevicePath ?? string.Empty,
                DevicePid = selected.DevicePid,
            };

            subscription.Publish(evt);
        }
        catch (Exception ex)
        {
            if (logger.IsEnabled(LogLevel.Error))
            {
                this.logger.LogError($"OnPluginDeviceSelected() exception {ex}");
            }
        }
    }

    /// <summary>
    /// Ends every call for the plugin in the call manager, then disconnects the plugin from the
    /// device. Unlike OnPluginEndAllCalls, it leaves the mute manager's active calls untouched.
    /// </summary>
    public void OnPluginDeviceReset(Guid pluginId, IDevice device)
    {
        try
        {
            if (logger.IsEnabled(LogLevel.Information))
            {
                logger.LogInformation("OnPluginDeviceReset pluginId: {PluginId} deviceId: {DeviceId}", pluginId, device.GetId());
            }

            callManager?.OnPluginEndAllCalls(pluginId);
            deviceConnectionService.DisconnectPluginFromDevice(pluginId, device);
        }
        catch (Exception ex)
        {
            if (logger.IsEnabled(LogLevel.Error))
            {
                logger.LogError(ex, "OnPluginDeviceReset() exception");
            }
        }
    }

    /// <summary>
    /// Exceptions here are not caught and propagate back to the plugin that raised the event.
    /// </summary>
    public void OnPluginDeviceActivated(Guid pluginId, IDevice device) { deviceConnectionService.ConnectPluginToDevice(pluginId, device); }

    /// <summary>
    /// Also invoked internally by the state updaters, which pass freshly read connected and enabled
    /// flags.
    /// </summary>
    public void OnPluginStatusChanged(Guid pluginId, bool isConnected, bool isEnabled)
    {
        try
        {
            if (logger.IsEnabled(LogLevel.Information))
            {
                logger.LogInformation($"OnPluginStatusChanged pluginId : {pluginId}");
            }

            var evt = new PluginStatusChanged
            {
                PluginId = pluginId,
                IsConnected = isConnected,
                IsEnabled = isEnabled,
            };
            subscription.Publish(evt);
        }
        catch (Exception ex)
        {
            if (logger.IsEnabled(LogLevel.Error))
            {
                logger.LogError($"OnPluginStatusChanged() exception {ex}");
            }
        }
    }

    /// <summary>
    /// Ends calls in the call manager first, then clears all of this plugin's active calls in the
    /// mute manager.
    /// </summary>
    public void OnPluginEndAllCalls(Guid pluginId)
    {
        try
        {
            if (logger.IsEnabled(LogLevel.Information))
            {
                logger.LogInformation($"OnPluginEndAllCalls pluginId : {pluginId}");
            }

            callManager?.OnPluginEndAllCalls(pluginId);
            deviceMuteManager.RemoveActiveCalls(pluginId);
        }
        catch (Exception ex)
        {
            if (logger.IsEnabled(LogLevel.Error))
            {
                logger.LogError(ex, $"OnPluginEndAllCalls() exception");
            }
        }
    }

    /// <summary>
    /// Only the four PluginGuid constants listed below get an ActiveDeviceRequested published. A
    /// request from any other plugin is logged and dropped.
    /// </summary>
    public void OnPluginActiveDeviceRequested(Guid pluginId, SupportedDeviceConnectionType deviceConnectionType)
    {
        if (pluginId != PluginGuid.TEAMS && pluginId != PluginGuid.JABBER && pluginId != PluginGuid.GALDEVIA_ONE_X_AGENT && pluginId != PluginGuid.GALDEVIA_WORKPLACE)
        {
            if (logger.IsEnabled(LogLevel.Warning))
            {
                logger.LogWarning($"OnPluginActiveDeviceRequested is not supported for pluginId: {pluginId}");
            }

            return;
        }

        var evt = new ActiveDeviceRequested
        {
            PluginId = pluginId,
            ConnectionType = deviceConnectionType,
        };
        subscription.Publish(evt);
    }

    /// <summary>
    /// Goes through the same path as a live process-start event, so each running softphone is
    /// marked running and loaded if enabled.
    /// </summary>
    private void LoadSoftphonesPluginsForRunningSoftphones()
    {
        try
        {
            var runningSoftphones = softphoneProcessWatcher.GetRunningSoftphones();
            foreach (var softphone in runningSoftphones)
            {
                OnSoftphoneProcessStarted(softphone);
            }
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error handling already running softphones at startup");
        }
    }

    public void Dispose()
    {
        // Only the first call gets past this exchange, so concurrent or repeated Dispose calls do
        // no double work.
        if (Interlocked.Exchange(ref disposed, 1) == 1)
        {
            return;
        }

        // Unsubscribing first stops process events from loading new plugins while the existing
        // ones are torn down.
        UnsubscribeFromEvents();
        UnloadAllPlugins();
        // Once cleared, every Is* lookup returns false and GetSupportedPluginsStates returns an
        // empty collection.
        ClearPluginStates();

        GC.SuppressFinalize(this);
    }

    private void SubscribeToEvents()
    {
        softphoneProcessWatcher.SoftphoneProcessStarted += OnSoftphoneProcessStarted;
        softphoneProcessWatcher.SoftphoneProcessStopped += OnSoftphoneProcessStopped;
        deviceMuteManager.MuteChanged += OnDeviceMuteChanged;
        // Registers this instance as the receiver of the call manager's outgoing requests, which
        // the Send* methods handle.
        callManager.RegisterSoftphoneRequestListener(this);
    }

    private void UnsubscribeFromEvents()
    {
        deviceMuteManager.MuteChanged -= OnDeviceMuteChanged;
        softphoneProcessWatcher.SoftphoneProcessStarted -= OnSoftphoneProcessStarted;
        softphoneProcessWatcher.SoftphoneProcessStopped -= OnSoftphoneProcessStopped;
        callManager.UnregisterSoftphoneRequestListener(this);
        // Disposed last, after the listeners that could publish through it have been detached.
        subscription?.Dispose();
    }

    /// <summary>
    /// Iterates a copy because the list is cleared at the end. Unlike UnloadPlugin, this does not
    /// reset devices, touch the active-device store or publish status events.
    /// </summary>
    private void UnloadAllPlugins()
    {
        lock (pluginListLock)
        {
            foreach (var plugin in pluginList.ToList())
            {
                UnregisterPluginListeners(plugin);
                plugin.Dispose();
            }

            pluginList.Clear();
        }
    }

    private void ClearPluginStates()
    {
        lock (supportedPluginsStatesLock)
        {
            supportedPluginsStates.Clear();
        }
    }
}
