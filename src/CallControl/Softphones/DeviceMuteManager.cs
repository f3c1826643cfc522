/*
 * Keeps the mute state of active softphone calls in step across three sources: the CCSDK, the
 * plugins and the mixer of the audio device each call uses. Every input becomes a MuteEvent on one
 * queue: public On…MuteChanged calls, mixer changes reported by the active device store, and
 * delayed rechecks. A single background loop drains that queue in order, so the handlers never run
 * concurrently. Each handler compares the event with the stored IsMuted of the plugin's call, kept
 * under callsLock, and acts only on a change: CCSDK and mixer changes are stored and broadcast,
 * while plugin requests set the device mute and schedule a recheck.
 */
using CallControl.CallManager;
using CallControl.Plugins;
using CallControl.Services.ActiveDeviceStore;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace CallControl.Softphones
{
    public class DeviceMuteManager : IDeviceMuteManager, IDisposable
    {
        private readonly ILogger<DeviceMuteManager> logger;
        private readonly IActiveDeviceStore activeDeviceStore;
        private readonly ICallManager callManager;
        /// <summary>
        /// Guards listOfActiveCalls and every entry's IsMuted, which the loop thread, the mixer
        /// notification handler and callers of AddActiveCall and RemoveActiveCalls all touch.
        /// </summary>
        private readonly object callsLock = new object();

        // IDisposable state
        private int disposed;
        /// <summary>
        /// Its token stops both the queue loop and any delayed check still waiting; Dispose cancels
        /// it.
        /// </summary>
        private CancellationTokenSource? eventProcessingCts;
        private Task? eventProcessingTask;

        /// <summary>
        /// Buffered mute event queue, processed in order by the background event processing loop.
        /// </summary>
        private BlockingCollection<MuteEvent> muteEventQueue = new BlockingCollection<MuteEvent>();

        /// <summary>
        /// List of active calls, each with its plugin, call id, mute state and the audio device it uses.
        /// </summary>
        private List<ActiveCallInfo> listOfActiveCalls = new List<ActiveCallInfo>();

        /// <summary>
        /// Raised on the loop thread, after callsLock is released, only when a CCSDK or mixer event
        /// changes a call's stored state; Dispose drops all subscribers.
        /// </summary>
        public event Action<MuteEvent> MuteChanged;

        /// <summary>
        /// The constructor starts a background loop that runs until Dispose cancels it.
        /// </summary>
        public DeviceMuteManager(ILogger<DeviceMuteManager> logger,
                                 IActiveDeviceStore activeDeviceStore,
                                 ICallManager callManager)
        {
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
            this.activeDeviceStore = activeDeviceStore ?? throw new ArgumentNullException(nameof(activeDeviceStore));
            this.callManager = callManager ?? throw new ArgumentNullException(nameof(callManager));

            // Mixer notifications arrive on whatever thread the store raises them and are only
            // turned into queued events, never handled inline.
            activeDeviceStore.AudioMixerMuteChanged += ProcessAudioMixerChanged;
            StartEventProcessing();
            logger.LogInformation("DeviceMuteManager initialized");
        }

        /// <summary>
        /// Returns null unless the store has an entry for the plugin that is activated and has a
        /// system device; callers treat null as nothing to act on.
        /// </summary>
        private IDevice? GetDeviceForPlugin(Guid pluginGuid)
        {
            var info = activeDeviceStore.GetActiveDevice(pluginGuid);
            if (info == null || !info.Activated || info.SystemDevice == null)
            {
                return null;
            }
            return info.SystemDevice;
        }

        /// <summary>
        /// Starts background event processing for mute events
        /// </summary>
        private void StartEventProcessing()
        {
            eventProcessingCts = new CancellationTokenSource();
            // The same source is read later by ScheduleDelayedMuteStateCheck, which ties its
            // delays to the manager's lifetime.
            eventProcessingTask = Task.Run(() => ProcessingDeviceMuteManagerTasks(eventProcessingCts.Token));
            logger.LogInformation("DeviceMuteManager event processing started");
        }

        /// <summary>
        /// Main event processing loop - handles mute synchronization between CCSDK and AudioMixer
        /// </summary>
        private void ProcessingDeviceMuteManagerTasks(CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    // Take blocks until an event is queued and throws OperationCanceledException
                    // once the token is cancelled, which ends the loop.
                    var muteEvent = muteEventQueue.Take(cancellationToken);
                    ProcessTask(muteEvent);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    // Any other failure is logged and the loop keeps draining the queue.
                    logger.LogError(ex, "Error processing mute event");
                }
            }
        }

        /// <summary>
        /// Handle state change from Audio Mixer state,
        /// raised through <see cref="IActiveDeviceStore.AudioMixerMuteChanged"/>
        /// </summary>
        /// <param name="devFriendlyName">name of the audio device that trigger <see cref="IActiveDeviceStore.AudioMixerMuteChanged"/> event</param>
        /// <param name="isMuted">mute state of the device</param>
        private void ProcessAudioMixerChanged(string devFriendlyName, bool isMuted)
        {
            List<Guid> affectedPlugins;
            // find the plugins (softphones) with an active call on the audio device, then queue a mute event for each of them.
            lock (callsLock)
            {
                // Matches calls by the device name stored when each call was added, ignoring case,
                // and Distinct keeps one entry per plugin: two plugin A calls and one plugin B
                // call on the same headset queue two events.
                affectedPlugins = listOfActiveCalls.Where(call => string.Equals(call.DeviceName, devFriendlyName, StringComparison.OrdinalIgnoreCase)).Select(call => call.PluginGuid).Distinct().ToList();
            }

            // A mixer change on a device with no tracked call is dropped, so a call added
            // afterwards never sees it.
            if (affectedPlugins.Count == 0)
            {
                logger.LogWarning("ProcessAudioMixerChanged: No active call found for device {DeviceName}, skip processing Audio Mixer event", devFriendlyName);
                return;
            }

            foreach (var affectedPlugin in affectedPlugins)
            {
                muteEventQueue.Add(new MuteEvent
                {
                    PluginGuid = affectedPlugin,
                    IsMuted = isMuted,
                    Source = MuteEventSource.AudioMixer
                });
            }
        }

        /// <summary>
        /// Only enqueues; the comparison with stored state happens later on the loop thread, so the
        /// caller returns immediately.
        /// </summary>
        public void OnCCSDKMuteChanged(Guid pluginGuid, bool isMuted)
        {
            muteEventQueue.Add(new MuteEvent
            {
                PluginGuid = pluginGuid,
                IsMuted = isMuted,
                Source = MuteEventSource.CCSDK
            });
        }

        /// <summary>
        /// Plugin requests are queued with the Plugin source, which ProcessTask routes to
        /// HandleAudioMixerCommand.
        /// </summary>
        public void OnPluginMuteChanged(Guid pluginGuid, bool IsMuted)
        {
            muteEventQueue.Add(new MuteEvent
            {
                PluginGuid = pluginGuid,
                IsMuted = IsMuted,
                Source = MuteEventSource.Plugin
            });
        }

        public void Dispose()
        {
            if (Interlocked.Exchange(ref disposed, 1) == 1)
            {
                return;
            }

            // Signal event processing task to stop before unsubscribing from other events
            try
            {
                // Cancelling ends Take in the loop, and waiting lets a handler in progress finish
                // before the store subscription and the queue go away.
                eventProcessingCts?.Cancel();
                eventProcessingTask?.Wait();
            }
            catch (Exception)
            {
                // Suppress exceptions during cleanup
            }

            // Unsubscribe from events
            activeDeviceStore.AudioMixerMuteChanged -= ProcessAudioMixerChanged;

            // Dispose resources
            eventProcessingCts?.Dispose();
            // A delayed check whose wait has already finished may still call Add after this point;
            // it catches the resulting ObjectDisposedException.
            muteEventQueue.Dispose();

            MuteChanged = null;

            lock (callsLock)
            {
                listOfActiveCalls.Clear();
            }

            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Records the call with the device name current at this moment and IsMuted false; the name
        /// is not refreshed later. A plugin with no active device gets no entry, so every later
        /// event for it is skipped.
        /// </summary>
        public void AddActiveCall(Guid pluginGuid, Guid callId)
        {
            var device = GetDeviceForPlugin(pluginGuid);

            if (device == null)
            {
                logger.LogWarning("AddActiveCall: No active device registered for plugin {PluginGuid}, cannot add active call", pluginGuid);
                return;
            }

            var deviceName = device.GetDeviceInterfaceFriendlyName();
            lock (callsLock)
            {
                var existingCall = listOfActiveCalls.FirstOrDefault(call => call.PluginGuid == pluginGuid && call.CallId == callId);
                // A repeated plugin and call id pair is ignored, so the list holds at most one
                // entry per pair.
                if (existingCall != null)
                {
                    logger.LogInformation("AddActiveCall: Call {CallId} already exists for plugin {PluginGuid}", callId, pluginGuid);
                    return;
                }

                listOfActiveCalls.Add(new ActiveCallInfo(pluginGuid, callId, false, deviceName));
                logger.LogInformation("AddActiveCall: Added call {CallId} for plugin {PluginGuid} on device {DeviceName}", callId, pluginGuid, deviceName);
            }
        }

        /// <summary>
        /// With no callId every call of the plugin is removed; with one, only the matching pair is
        /// removed. Removing nothing is silent.
        /// </summary>
        public void RemoveActiveCalls(Guid pluginGuid, Guid? callId = null)
        {
            lock (callsLock)
            {
                if (callId == null)
                {
                    int removedCount = listOfActiveCalls.RemoveAll(call => call.PluginGuid == pluginGuid);
                    if (removedCount > 0)
                    {
                        logger.LogInformation("Removed {Count} active call(s) for plugin {PluginGuid}", removedCount, pluginGuid);
                    }
                    return;
                }

                int removedByCount = listOfActiveCalls.RemoveAll(call => call.PluginGuid == pluginGuid && call.CallId == callId);
                if (removedByCount > 0)
                {
                    logger.LogInformation("Removed {Count} active call(s) for plugin {PluginGuid}", removedByCount, pluginGuid);
                }
            }
        }

        /// <summary>
        /// Runs only on the loop thread. Plugin events become mixer commands because a plugin
        /// request is applied by setting the device mute. Exceptions are logged here, so one
        /// failing event does not affect the ones after it.
        /// </summary>
        private void ProcessTask(MuteEvent muteEvent)
        {
            try
            {
                logger.LogInformation("ProcessTask: Processing {Source} event, IsMuted={IsMuted}, Plugin={PluginGuid}", muteEvent.Source, muteEvent.IsMuted, muteEvent.PluginGuid);
                switch (muteEvent.Source)
                {
                    case MuteEventSource.CCSDK:
                        HandleCCSDKEvent(muteEvent);
                        break;

                    case MuteEventSource.AudioMixer:
                        HandleAudioMixerEvent(muteEvent);
                        break;

                    case MuteEventSource.Plugin:
                        HandleAudioMixerCommand(muteEvent);
                        break;

                    case MuteEventSource.CheckMuteState:
                        HandleCheckMuteState(muteEvent);
                        break;

                    default:
                        logger.LogInformation("ProcessTask: Unknown mute event source: {Source}", muteEvent.Source);
                        break;
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "ProcessTask: Exception occurred while processing {Source} mute event", muteEvent.Source);
            }
        }

        /// <summary>
        /// Runs when the delayed check queued by HandleAudioMixerCommand is dequeued. If the mixer
        /// reported back and HandleAudioMixerEvent already stored the state, the states match and
        /// nothing happens. Otherwise the expected state is stored and sent to callManager, without
        /// raising MuteChanged.
        /// </summary>
        public void HandleCheckMuteState(MuteEvent muteEvent)
        {
            lock (callsLock)
            {
                // FirstOrDefault takes the plugin's first call in insertion order, as every
                // handler here does, so with several calls only the first one's IsMuted is read or
                // changed.
                var activeCall = listOfActiveCalls.FirstOrDefault(call => call.PluginGuid == muteEvent.PluginGuid);
                if (activeCall == null)
                {
                    logger.LogWarning("HandleCheckMuteState: No active call found for {PluginName} plugin, skip checking {state} state", muteEvent.PluginGuid, muteEvent.IsMuted ? "MUTED" : "UNMUTED");
                    return;
                }

                if (activeCall.IsMuted == muteEvent.IsMuted)
                {
                    logger.LogInformation("HandleCheckMuteState: Mute state confirmed for {PluginName} plugin, state is {State}", muteEvent.PluginGuid, muteEvent.IsMuted ? "MUTED" : "UNMUTED");
                    return;
                }

                logger.LogInformation("HandleCheckMuteState: Mute state not confirmed. Expected: {Expected}, Actual: {Actual}", muteEvent.IsMuted ? "MUTED" : "UNMUTED", activeCall.IsMuted ? "MUTED" : "UNMUTED");
                // the expected mute state was not confirmed, so adopt it and send a corrective command to CCSDK to keep the mute state synchronized.
                activeCall.IsMuted = muteEvent.IsMuted;
            }

            logger.LogInformation("HandleCheckMuteState: Sending corrective {State} command to CCSDK for {PluginName} plugin", muteEvent.IsMuted ? "MUTED" : "UNMUTED", muteEvent.PluginGuid);
            // Called after callsLock is released, with the plugin's guid and the expected state.
            callManager.OnCallMuted(muteEvent.PluginGuid, Guid.Empty, muteEvent.IsMuted);
        }

        /// <summary>
        /// Applies a CCSDK report. A change is stored and broadcast through MuteChanged. The same
        /// state again, or a plugin with no tracked call, is ignored, so a repeated report never
        /// raises MuteChanged twice.
        /// </summary>
        public void HandleCCSDKEvent(MuteEvent muteEvent)
        {
            lock (callsLock)
            {
                var activeCall = listOfActiveCalls.FirstOrDefault(call => call.PluginGuid == muteEvent.PluginGuid);
                if (activeCall == null)
                {
                    logger.LogWarning("HandleCCSDKEvent: No active call found for {PluginName} plugin, skip processing CCSDK {state} event", muteEvent.PluginGuid, muteEvent.IsMuted ? "MUTED" : "UNMUTED");
                    return;
                }

                if (activeCall.IsMuted == muteEvent.IsMuted)
                {
                    logger.LogInformation("HandleCCSDKEvent: No change in {pluginName} plugin, current state is {state}", activeCall.PluginGuid, muteEvent.IsMuted ? "MUTED" : "UNMUTED");
                    return;
                }

                activeCall.IsMuted = muteEvent.IsMuted;
            }

            logger.LogInformation("HandleCCSDKEvent: Setting {PluginName} plugin to {State} state", muteEvent.PluginGuid, muteEvent.IsMuted ? "MUTED" : "UNMUTED");

            MuteChanged?.Invoke(muteEvent);
        }

        /// <summary>
        /// Works like HandleCCSDKEvent but also requires the plugin to still have an active device
        /// before storing and broadcasting the mixer's state.
        /// </summary>
        public void HandleAudioMixerEvent(MuteEvent muteEvent)
        {
            var device = GetDeviceForPlugin(muteEvent.PluginGuid);
            if (device == null)
            {
                logger.LogWarning("HandleAudioMixerEvent: No active device registered for plugin {PluginGuid}, cannot process Audio Mixer {state} event", muteEvent.PluginGuid, muteEvent.IsMuted ? "MUTE" : "UNMUTE");
                return;
            }

            lock (callsLock)
            {
                var activeCall = listOfActiveCalls.FirstOrDefault(call => call.PluginGuid == muteEvent.PluginGuid);
                if (activeCall == null)
                {
                    logger.LogWarning("HandleAudioMixerEvent: No active call found, skip processing Audio Mixer {state} event", muteEvent.IsMuted ? "MUTE" : "UNMUTE");
                    return;
                }

                if (activeCall.IsMuted == muteEvent.IsMuted)
                {
                    logger.LogInformation("HandleAudioMixerEvent: No change in {pluginGuid} plugin, current state is {state}", muteEvent.PluginGuid, muteEvent.IsMuted ? "MUTED" : "UNMUTED");
                    return;
                }

                activeCall.IsMuted = muteEvent.IsMuted;
            }

            logger.LogInformation("HandleAudioMixerEvent: Setting {pluginGuid} plugin to {state} state", muteEvent.PluginGuid, muteEvent.IsMuted ? "MUTED" : "UNMUTED");
            MuteChanged?.Invoke(muteEvent);
        }

        /// <summary>
        /// Unlike the other handlers this does not store the new state. It sets the device mute and
        /// relies on the mixer reporting back through an AudioMixer event, or on the later check.
        /// Example: stored false, plugin asks for true, so SetMuted(true) runs and a check
        /// expecting true is queued 500 ms later.
        /// </summary>
        public void HandleAudioMixerCommand(MuteEvent muteEvent)
        {
            var device = GetDeviceForPlugin(muteEvent.PluginGuid);

            if (device == null)
            {
                logger.LogWarning("HandleAudioMixerCommand: No active device registered for plugin {PluginGuid}, cannot process Audio Mixer {state} command", muteEvent.PluginGuid, muteEvent.IsMuted ? "MUTE" : "UNMUTE");
                return;
            }

            lock (callsLock)
            {
                var activeCall = listOfActiveCalls.FirstOrDefault(call => call.PluginGuid == muteEvent.PluginGuid);
                if (activeCall == null)
                {
                    logger.LogWarning("HandleAudioMixerCommand: No active call found for {PluginName} plugin, skip processing Audio Mixer {state} command", muteEvent.PluginGuid, muteEvent.IsMuted ? "MUTE" : "UNMUTE");
                    return;
                }

                if (activeCall.IsMuted == muteEvent.IsMuted)
                {
                    logger.LogInformation("HandleAudioMixerCommand: No change in {pluginName} plugin, current state is {state}", muteEvent.PluginGuid, muteEvent.IsMuted ? "MUTED" : "UNMUTED");
                    return;
                }
            }

            logger.LogInformation("HandleAudioMixerCommand: Setting Audio mixer of {device} to {state} state", device.GetDeviceInterfaceFriendlyName(), muteEvent.IsMuted ? "MUTED" : "UNMUTED");
            device.SetMuted(muteEvent.IsMuted);
            // The check runs whether or not the mixer replies. If it replies first, its event is
            // ahead of the check in the queue and the check only confirms.
            ScheduleDelayedMuteStateCheck(muteEvent.PluginGuid, muteEvent.IsMuted, 500);
        }

        /// <summary>
        /// Waits on a pool thread and then queues a CheckMuteState event. The check is therefore
        /// ordered behind anything queued during the delay.
        /// </summary>
        public void ScheduleDelayedMuteStateCheck(Guid pluginGuid, bool expectedMuteState, int delayMs)
        {
            // Once Dispose has cancelled the source, no check is scheduled.
            if (eventProcessingCts == null || eventProcessingCts.IsCancellationRequested)
            {
                logger.LogWarning("ScheduleDelayedMuteStateCheck: Event processing is not active, cannot schedule check");
                return;
            }

            var token = eventProcessingCts.Token;

            // Because the token is passed to Task.Run, a token already cancelled keeps the
            // delegate from starting at all.
            Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(delayMs, token);
                    // Covers a cancellation that lands just as the delay completes.
                    if (token.IsCancellationRequested)
                    {
                        logger.LogInformation("ScheduleDelayedMuteStateCheck: Cancelled before enqueuing check for plugin {PluginGuid}", pluginGuid);
                        return;
                    }

                    muteEventQueue.Add(new MuteEvent
                    {
                        PluginGuid = pluginGuid,
                        IsMuted = expectedMuteState,
                        Source = MuteEventSource.CheckMuteState
                    });
                }
                catch (OperationCanceledException)
                {
                    logger.LogInformation("ScheduleDelayedMuteStateCheck: Cancelled while waiting for plugin {PluginGuid}", pluginGuid);
                }
                catch (ObjectDisposedException)
                {
                    logger.LogInformation("ScheduleDelayedMuteStateCheck: Queue disposed before enqueuing check for plugin {PluginGuid}", pluginGuid);
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, "ScheduleDelayedMuteStateCheck: Exception occurred while scheduling check for plugin {PluginGuid}", pluginGuid);
                }
            }, token);
        }

        /// <summary>
        /// Per-call record: the identity fields are init-only, and IsMuted is the only mutable
        /// part, changed only under callsLock.
        /// </summary>
        private class ActiveCallInfo
        {
            public Guid PluginGuid { get; init; }
            public Guid CallId { get; init; }
            public bool IsMuted { get; set; }
            public string DeviceName { get; init; } = string.Empty;

            public ActiveCallInfo(Guid plugin, Guid callId, bool isMuted, string deviceName)
            {
                PluginGuid = plugin;
                CallId = callId;
                IsMuted = isMuted;
                DeviceName = deviceName;
            }
        }
    }
}
