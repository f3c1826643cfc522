/*
 * Connects a call-control host to the Zoom client through an SDK wrapper. Outgoing commands are
 * registered with a call state machine and then sent with SetAudioCmd. Incoming audio events
 * arrive through a callback and go into a blocking queue. One background loop drains that queue,
 * drops events when no device is active, turns the rest into aggregate events through the state
 * machine, and raises the base plugin's notifications. End, hold and resume also schedule delayed
 * synthetic events on a back-off list; a second task feeds these into the same queue, marked as
 * app-originated. Initialize must succeed first, because scheduling needs the cancellation source
 * and an enabled channel.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using CallControl.Plugins;
using Microsoft.Extensions.Logging;

namespace CallControl.Plugin.Zoom;

public class ZoomPlugin : BasePlugin, IDisposable
{
    /// <summary>
    /// Milliseconds SetSdkEnable waits for the event loop to signal readiness before it gives up
    /// and tears the channel down.
    /// </summary>
    private const int WaitAudioResponseQueueToBecomeReady = 5000;

    private readonly IZoomSdkDll zoomDll;
    /// <summary>
    /// Guards activeDevice and activeDeviceName, and also serialises mute notifications against
    /// device changes.
    /// </summary>
    private readonly object activeDeviceLock = new();
    /// <summary>
    /// Serialises enabling and disabling the channel with every add to audioResponseQueue, so no
    /// event lands in a queue that is being replaced.
    /// </summary>
    private readonly object sdkChannelLock = new();
    private string activeDeviceName = string.Empty;
    /// <summary>
    /// Holds the delegate passed to SetAudioCallBack in a field for the plugin's lifetime instead
    /// of in a temporary.
    /// </summary>
    private AudioCallBack? zoomAudioCallback;

    private IDevice? activeDevice;
    private readonly ILogger<ZoomPlugin> logger;

    /// <summary>
    /// Becomes true only after the audio callback is registered, and false after a successful
    /// disable; ScheduleBackOffEvent refuses to schedule while it is false.
    /// </summary>
    private bool isSDKChannelEnabled;
    private System.Threading.Tasks.Task? audioResponseQueueProcessing;
    private CancellationTokenSource? audioResponseProcessingCts;

    /// <summary>
    /// Not readonly because SetSdkDisable and the failure path of SetSdkEnable swap in an empty
    /// queue, which discards pending events. The source tag picks ProcessEvent for SDK events and
    /// ProcessSyntheticEvent for back-off events.
    /// </summary>
    private BlockingCollection<(AudioResponseData audioResponse, ZoomEventSource source)> audioResponseQueue = new();
    /// <summary>
    /// Set by the event loop when it starts; SetSdkEnable blocks on it to learn that the consumer
    /// is running.
    /// </summary>
    private readonly ManualResetEventSlim audioResponseQueueReadyForProcessing = new();
    /// <summary>
    /// Starts set, and the event loop waits on it before each Take. GETDEVNAME and SelectDevice
    /// events reset it. Only SetActiveDevice or ResetActiveDevice set it again, so later events
    /// wait until the host picks or clears a device.
    /// </summary>
    private readonly ManualResetEventSlim eventProcessingAllowed = new(true);
    
    private readonly ZoomCallStateMachine zoomCallStateMachine;

    private readonly object backOffLock = new();
    /// <summary>
    /// FIFO of synthetic commands, each with a delay in milliseconds. A delay counts from when its
    /// entry reaches the head. For example, HOLD(1000) then HOOK_ON(2000) queued together means
    /// HOOK_ON fires about 3000 ms after scheduling.
    /// </summary>
    private readonly List<(ZoomAudioCmdData cmd, long ts)> backOffQueue = new();
    private System.Threading.Tasks.Task? backOffProcessingTask;
    /// <summary>
    /// True while a back-off loop task exists, so ScheduleBackOffEvent never starts a second one.
    /// </summary>
    private bool backOffProcessingActive;
    /// <summary>
    /// Set when CancelLastBackoffEvent removes the entry the loop is currently waiting on, so the
    /// loop does not remove the following entry by mistake.
    /// </summary>
    private bool backOffHeadCanceled;
	/// <summary>
	/// Back-off delays in milliseconds for the synthetic follow-up of each command.
	/// </summary>
	private const int HookOnBackOff = 2000;
	private const int HoldBackOff = 1000;
	private const int UnHoldBackOff = 1000;
	private const int HookOffBackOff = 500;

    public ZoomPlugin(ILoggerFactory loggerFactory, Guid pluginGuid, int pluginId, string pluginName, IZoomSdkDll? zoomDll)
        : base(pluginGuid, pluginId, pluginName)
    {
        logger = loggerFactory.CreateLogger<ZoomPlugin>();
        // A null wrapper falls back to a new ZoomSdkDll, which lets callers inject a substitute.
        this.zoomDll = zoomDll ?? new ZoomSdkDll();
        this.zoomCallStateMachine = new ZoomCallStateMachine(loggerFactory);
    }

    public override string PluginVersion
    {
        get
        {
            // Status 0 means success; the four parts are joined with dots, so 5, 17, 1, 2345 gives
            // "5.17.1.2345". Any other status or any exception returns an empty string.
            var dwVersion = default(ZoomClientVersion);

            try
            {
                var dwResult = zoomDll.GetZoomClientVersion(ref dwVersion);
                var dwStatus = dwResult;
                if ((int)dwStatus == 0)
                {
                    var pluginVersionString = $"{dwVersion.dwVerMajor}.{dwVersion.dwVerMinor}.{dwVersion.dwPatchLevel}.{dwVersion.dwVerBuild}";
                    return pluginVersionString;
                }
            }
            catch (Exception e)
            {
                logger.LogError(e, "GetVersion failed.");
            }

            return string.Empty;
        }
    }

    public override bool Initialize()
    {
        try
        {
            var enabled = false;
            // Taken so enabling cannot interleave with Dispose disabling the channel.
            lock (sdkChannelLock)
            {
                enabled = SetSdkEnable();
            }
            return enabled;
        }
        catch (Exception e)
        {
            logger.LogError(e, "Initialize failed.");
        }

        return false;
    }

    public override bool SetActiveDevice(IDevice? device)
    {
        try
        {
            // A null device throws here; the catch logs it and returns false, and the finally
            // still opens the event gate.
            var deviceName = device!.GetDeviceInterfaceFriendlyName();

            // Matching the same id, ignoring case, returns true without touching the SDK or the
            // event gate's pending state.
            if (activeDevice != null && string.Equals(activeDevice!.GetId(), device.GetId(), StringComparison.OrdinalIgnoreCase))
            {
                logger.LogInformation("SetActiveDevice(): device {@deviceName} is already selected.", deviceName);
                return true;
            }

            if (string.IsNullOrEmpty(deviceName))
            {
                logger.LogWarning("SetActiveDevice(): device name is empty.");
                return false;
            }

            // The old device is cleared before the SDK call, so a failed SetAudioDeviceV2 leaves
            // the plugin with no active device.
            DeactivateActiveDevice();

            // Only the friendly name identifies the device to the SDK; the other three arguments
            // go as empty strings.
            var endpointId = "";
            var abbreviation = "";
            var hardwareId = "";

            if (!zoomDll.SetAudioDeviceV2(deviceName, hardwareId, endpointId, abbreviation))
            {
                logger.LogError("--> SetAudioDeviceV2({@deviceName}) FAILED", deviceName);
                return false;
            }

            logger.LogInformation("Zoom command: --> SetAudioDeviceV2({@deviceName}) called successfully.", deviceName);
            lock (activeDeviceLock)
            {
                activeDevice = device;
                activeDeviceName = deviceName;
            }
            OnDeviceActivated(device);
            return true;
        }
        catch (Exception e)
        {
            logger.LogError(e, "SetActiveDevice(): exception occurred.");
        }
        finally
        {
            // Runs on every exit path, including early returns and exceptions, so a pause started
            // by a device-name event always ends here.
            eventProcessingAllowed.Set();
        }
        return false;
    }

    public override void ResetActiveDevice()
    {
        try
        {
            DeactivateActiveDevice();
        }
        catch (Exception e)
        {
            logger.LogError(e, "ResetActiveDevice() exception occurred.");
        }
        finally
        {
            // Also reopens the event gate, so clearing the device ends a pending device-selection
            // pause.
            eventProcessingAllowed.Set();
        }
    }

    private void OnPluginDeviceReset()
    {
        // The state machine is reset and the base is notified while activeDevice still holds the
        // old device; DeactivateActiveDevice clears it afterwards.
        zoomCallStateMachine.Reset();
        OnDeviceReset(activeDevice);
    }

    public override string PluginActiveDeviceName => activeDeviceName;

    public override void SendSetMuteRequest(bool isMute)
    {
        try
        {
            if (isMute)
            {
                logger.LogInformation("Zoom command: --> MUTE");
                // The SDK command goes out only if the state machine accepts it; the returned
                // status is not checked.
                var zoomRequest = zoomCallStateMachine.RegisterCommand(ZoomAudioCmdData.ZoomAudio_MUTE);
                if (zoomRequest)
                {
                    var dwStatus = zoomDll.SetAudioCmd(ZoomAudioCmdData.ZoomAudio_MUTE);
                }
            }
            else
            {
                logger.LogInformation("Zoom command: --> UNMUTE");
                var zoomRequest = zoomCallStateMachine.RegisterCommand(ZoomAudioCmdData.ZoomAudio_UNMUTE);
                if (zoomRequest)
                {
                    var dwStatus = zoomDll.SetAudioCmd(ZoomAudioCmdData.ZoomAudio_UNMUTE);
                }
            }
        }
        catch (Exception e)
        {
            logger.LogError(e, "SendSetMuteRequest() exception occurred.");
        }
    }

    public override void SendAnswerCallRequest(Guid callId)
    {
        try
        {
            logger.LogInformation("Zoom command: --> HOOK_OFF");
			// Unlike mute, the registration result does not decide whether the command is sent,
			// and no back-off is scheduled for answering.
			zoomCallStateMachine.RegisterCommand(ZoomAudioCmdData.ZoomAudio_HOOK_OFF);
            var dwStatus = zoomDll.SetAudioCmd(ZoomAudioCmdData.ZoomAudio_HOOK_OFF);
        }
        catch (Exception e)
        {
            logger.LogError(e, "SendAnswerCallRequest() exception occurred.");
        }
    }

    public override void SendEndCallRequest(Guid callId)
    {
        try
        {
            logger.LogInformation("SendEndCallRequest({@callId}): Zoom command: --> HOOK_ON", callId);
            zoomCallStateMachine.RegisterCommand(ZoomAudioCmdData.ZoomAudio_HOOK_ON);
            var dwStatus = zoomDll.SetAudioCmd(ZoomAudioCmdData.ZoomAudio_HOOK_ON);
            // If scheduling fails, for example because the channel is disabled, HOOK_ON has still
            // been sent; only the synthetic follow-up is lost.
            ScheduleBackOffEvent(ZoomAudioCmdData.ZoomAudio_HOOK_ON, HookOnBackOff);
        }
        catch (Exception e)
        {
            logger.LogError(e, "SendEndCallRequest() exception occurred.");
        }
    }

    public override void SendHoldCallRequest(Guid callId)
    {
        try
        {
            logger.LogInformation("Zoom command: --> HOLD");
			zoomCallStateMachine.RegisterCommand(ZoomAudioCmdData.ZoomAudio_HOLD);
			var dwStatus = zoomDll.SetAudioCmd(ZoomAudioCmdData.ZoomAudio_HOLD);
            ScheduleBackOffEvent(ZoomAudioCmdData.ZoomAudio_HOLD, HoldBackOff);
        }
        catch (Exception e)
        {
            logger.LogError(e, "SendHoldCallRequest() exception occurred.");
        }
    }

    public override void SendFlashRequest(Guid callId)
    {
        try
        {
			// The state machine decides what a flash means right now: CallAccepted answers, Hold
			// holds, and any other result resumes.
			var action = zoomCallStateMachine.ProcessEvent(ZoomAudioCmdData.ZoomAudio_Flash);
			if (action == ZoomAggregateEvent.CallAccepted)
				SendAnswerCallRequest(callId);
			else if (action == ZoomAggregateEvent.Hold)
				SendHoldCallRequest(callId);
			else
				SendResumeCallRequest(callId);
        }
        catch (Exception e)
        {
            logger.LogError(e, "SendFlashRequest() exception occurred.");
        }
    }

    public override void SendRejectCallRequest(Guid callId)
    {
        try
        {
            logger.LogInformation("SendRejectCallRequest({@callId}): Zoom command: --> HOOK_ON", callId);
            // Sends the same HOOK_ON as ending a call, but schedules no back-off event.
            zoomCallStateMachine.RegisterCommand(ZoomAudioCmdData.ZoomAudio_HOOK_ON);
            var dwStatus = zoomDll.SetAudioCmd(ZoomAudioCmdData.ZoomAudio_HOOK_ON);
        }
        catch (Exception e)
        {
            logger.LogError(e, "SendRejectCallRequest() exception occurred.");
        }
    }

    public override void SendResumeCallRequest(Guid callId)
    {
        try
        {
            logger.LogInformation("Zoom command: --> UNHOLD");
            zoomCallStateMachine.RegisterCommand(ZoomAudioCmdData.ZoomAudio_UNHOLD);
            var dwStatus = zoomDll.SetAudioCmd(ZoomAudioCmdData.ZoomAudio_UNHOLD);
            // Schedules a synthetic UNHOLD 1000 ms later, handled by the state machine's synthetic
            // path.
            ScheduleBackOffEvent(ZoomAudioCmdData.ZoomAudio_UNHOLD, UnHoldBackOff);
        }
        catch (Exception e)
        {
            logger.LogError(e, "SendRejectCallRequest() exception occurred.");
        }
    }

    private void SendGetDeviceName()
    {
        try
        {
            logger.LogInformation("Zoom command: --> ZoomAudio_GETDEVNAME");
            // The reply arrives later as a GETDEVNAME event through the audio callback.
            var dwStatus = zoomDll.SetAudioCmd(ZoomAudioCmdData.ZoomAudio_GETDEVNAME);
        }
        catch (Exception e)
        {
            logger.LogError(e, "SendGetDeviceName() exception occurred.");
        }
    }

    /// <summary>
    /// Ts is a delay in milliseconds, not a timestamp.
    /// </summary>
    public bool ScheduleBackOffEvent(ZoomAudioCmdData cmd, long Ts)
    {
        try
        {
            // Requires a live cancellation source from SetSdkEnable; the loop started below is
            // bound to that token, so disabling the channel stops it.
            if (audioResponseProcessingCts == null || audioResponseProcessingCts.IsCancellationRequested)
            {
                logger.LogWarning("ScheduleBackOffEvent({cmd}): audio processing token not available or canceled.", cmd);
                return false;
            }

            if (!isSDKChannelEnabled)
            {
                logger.LogWarning("ScheduleBackOffEvent({cmd}): SDK channel not enabled.", cmd);
                return false;
            }

            // Negative delays are clamped to zero, so the command fires as soon as it reaches the
            // head.
            if (Ts < 0) Ts = 0;

            lock (backOffLock)
            {
                backOffQueue.Add((cmd, Ts));
                // The flag is checked under the same lock the loop uses when it finds the list
                // empty and exits. So either the running loop sees the new entry, or a new loop is
                // started.
                if (!backOffProcessingActive)
                {
                    backOffProcessingActive = true;
                    backOffProcessingTask = System.Threading.Tasks.Task.Run(() => BackOffProcessingLoop(audioResponseProcessingCts.Token));
                }
            }
            logger.LogInformation("Scheduled backoff command {cmd} with delay {delay}ms.", cmd, Ts);
            return true;
        }
        catch (Exception e)
        {
            logger.LogError(e, "ScheduleBackOffEvent({cmd}) failed.", cmd);
            return false;
        }
    }

    /// <summary>
    /// Handles one head entry at a time: wait its delay, remove it unless it was canceled
    /// meanwhile, then enqueue it as a synthetic event. It exits when the list is empty or the
    /// token is canceled.
    /// </summary>
    private async System.Threading.Tasks.Task BackOffProcessingLoop(CancellationToken token)
    {
        try
        {
            while (!token.IsCancellationRequested)
            {
                // pick first item (FIFO) without removing; remove only after waiting, before processing
                (ZoomAudioCmdData cmd, long ts) next;
                lock (backOffLock)
                {
                    if (backOffQueue.Count == 0)
                    {
                        backOffProcessingActive = false;
                        return;
                    }
                    next = backOffQueue[0];
                    backOffHeadCanceled = false;
                }

                // ensure non-negative delay
                var delayMs = next.ts < 0 ? 0 : next.ts;
                // Task.Delay takes an int, so delays are capped at int.MaxValue milliseconds.
                var maxDelay = 2147483647L;
                if (delayMs > maxDelay) delayMs = maxDelay;

                logger.LogInformation("BackOffProcessingLoop: waiting {delay}ms for command {cmd}.", delayMs, next.cmd);
                try
                {
                    await System.Threading.Tasks.Task.Delay((int)delayMs, token);
                }
                catch (OperationCanceledException)
                {
                    // Cancellation ends the loop without processing; the finally clears the active
                    // flag.
                    return;
                }

                if (token.IsCancellationRequested)
                {
                    break;
                }

                // remove the item unless it was canceled while waiting, then process it
                lock (backOffLock)
                {
                    // The head was canceled during the wait. Looping back makes the new head start
                    // its full delay from now.
                    if (backOffHeadCanceled)
                    {
                        backOffHeadCanceled = false;
                        continue;
                    }
                    // The list may have been emptied by SetSdkDisable during the wait.
                    if (backOffQueue.Count > 0)
                    {
                        backOffQueue.RemoveAt(0);
                    }
                }

                // Runs outside backOffLock, so enqueueing never holds both locks at once.
                ProcessBackoffEvent(next.cmd, token);
            }
        }
        catch (Exception e)
        {
            logger.LogError(e, "BackOffProcessingLoop encountered an unexpected error and will stop.");
        }
        finally
        {
            lock (backOffLock)
            {
                backOffProcessingActive = false;
            }
        }
    }

    private void ProcessBackoffEvent(ZoomAudioCmdData cmd, CancellationToken token)
    {
        if (token.IsCancellationRequested)
        {
            logger.LogInformation("ProcessBackoffEvent({cmd}): canceled before execution.", cmd);
            return;
        }

        try
        {
            logger.LogInformation("ProcessBackoffEvent: {cmd}.", cmd);

            lock (sdkChannelLock)
            {
                // Only audioStatus is filled in; the App tag sends it through
                // ProcessSyntheticEvent instead of ProcessEvent.
                var audioResponseData = new AudioResponseData();
                audioResponseData.audioStatus = cmd;
                logger.LogInformation("Manually triggering Zoom event: {zoomEventStatus}", audioResponseData.audioStatus);
                audioResponseQueue.Add((audioResponseData, ZoomEventSource.App));
            }
        }
        catch (Exception e)
        {
            logger.LogError(e, "ProcessBackoffEvent({cmd}) failed.", cmd);
        }
    }

    private void CancelLastBackoffEvent(ZoomAudioCmdData cmd)
    {
        try
        {
            logger.LogInformation("Canceling last occurrence of backoff event: {cmd}.", cmd);
            lock (backOffLock)
            {
                // Searches from the end. In [HOOK_OFF, HOLD, HOOK_OFF] it removes index 2 and
                // leaves the first HOOK_OFF pending.
                var lastIndex = backOffQueue.FindLastIndex(x => x.cmd == cmd);
                if (lastIndex >= 0)
                {
                    logger.LogInformation("Canceled backoff event: {cmd}.", cmd);
                    // With [HOOK_OFF(500), HOLD(1000)] and the loop waiting on HOOK_OFF, the list
                    // becomes [HOLD] and the flag is set. The loop then skips its removal and
                    // waits 1000 ms for HOLD.
                    if (lastIndex == 0)
                    {
                        backOffHeadCanceled = true;
                    }
                    backOffQueue.RemoveAt(lastIndex);
                }
                else
                {
                    logger.LogInformation("Didn't find any backoff events with type: {cmd} to cancel.", cmd);
                }
            }
        }
        catch (Exception e)
        {
            logger.LogError(e, "CancelBackoffEvent({cmd}) failed.", cmd);
        }
    }

    private void OnZoomAudioCallback(ref AudioResponseData audioData)
    {
        lock (sdkChannelLock)
        {
            logger.LogInformation("Queuing Zoom event: {zoomEventStatus}.", audioData.audioStatus);
            // Runs on the caller's thread and only enqueues; all handling happens on the event
            // loop.
            audioResponseQueue.Add((audioData, ZoomEventSource.SDK));
        }
    }

    private void ZoomEventsProcessingLoop(CancellationToken cancellationToken)
    {
        // Signals before the first wait, which releases SetSdkEnable's readiness check.
        audioResponseQueueReadyForProcessing.Set();

        const string loggingTemplateCanceled = "ZoomEvents processing stop requested.";

        logger.LogInformation("Started ZoomEvents processing loop.");
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                // wait for the request to process events
                eventProcessingAllowed.Wait(cancellationToken);
                // Blocks until an event arrives or the token is canceled.
                var nextEvent = audioResponseQueue.Take(cancellationToken);
                var audioResponse = nextEvent.audioResponse;
                var audioResponseStatus = audioResponse.audioStatus;

                logger.LogInformation("Processing Zoom event: {zoomEventStatus}", audioResponse.audioStatus);

                lock (activeDeviceLock)
                {
                    // With no active device, only device-selection and device-name events get
                    // through; all others are dropped, and the continue still runs the finally.
                    if (activeDevice == null &&
                        audioResponseStatus != ZoomAudioCmdData.ZoomAudio_SelectDevice &&
                        audioResponseStatus != ZoomAudioCmdData.ZoomAudio_GETDEVNAME &&
                        audioResponseStatus != ZoomAudioCmdData.ZoomAudio_SETDEVNAME)
                    {
                        logger.LogWarning("Ignore Zoom event {@zoomAudioStatus} since there is no active device to handle it.", audioResponseStatus);
                        continue;
                    }
                }

                switch (audioResponseStatus)
                {
                    case ZoomAudioCmdData.ZoomAudio_HOOK_ON:
                    case ZoomAudioCmdData.ZoomAudio_HOOK_OFF:
                    case ZoomAudioCmdData.ZoomAudio_MUTE:
                    case ZoomAudioCmdData.ZoomAudio_UNMUTE:
                    case ZoomAudioCmdData.ZoomAudio_RING_ON:
                    case ZoomAudioCmdData.ZoomAudio_HOLD:
                    case ZoomAudioCmdData.ZoomAudio_UNHOLD:
                    case ZoomAudioCmdData.ZoomAudio_HOOK_ON_FAILED:
                        ZoomAggregateEvent aggregatedEvent = ZoomAggregateEvent.Ignore;
                        // The origin decides which state machine path runs, so SDK confirmations
                        // and synthetic back-off events can be told apart.
                        if (nextEvent.source == ZoomEventSource.SDK)
                        {
                            aggregatedEvent = zoomCallStateMachine.ProcessEvent(audioResponseStatus);
                        }
                        else
                        {
                            aggregatedEvent = zoomCallStateMachine.ProcessSyntheticEvent(audioResponseStatus);
                        }

                        ProcessZoomAggregatedEvent(aggregatedEvent);
                        break;
                    case ZoomAudioCmdData.ZoomAudio_GETDEVNAME:
                        // The gate is reset before the handler runs, so the next iteration blocks
                        // until the host answers through SetActiveDevice or ResetActiveDevice.
                        eventProcessingAllowed.Reset(); // hold processing the queue until the device names are retrieved
                        OnZoomEventGetDEVNAME(audioResponse);
                        break;
                    case ZoomAudioCmdData.ZoomAudio_SelectDevice:
                        eventProcessingAllowed.Reset(); // hold processing the queue until the device selection is handled
                        OnZoomEventSelectDevice(audioResponse);
                        break;
                    default:
                        logger.LogInformation("Zoom event: {zoomEventStatus} ignored.", audioResponse.audioStatus);
                        break;
                }
            }
            catch (OperationCanceledException e)
            {
                logger.LogInformation(e, loggingTemplateCanceled);
            }
            catch (Exception e)
            {
                logger.LogError(e, "ZoomEventsProcessingLoop(): event handler for Zoom event failed. Stopping processing queue.");
                break;
            }
            finally
            {
                // Cleared after every iteration; it is only read once, while SetSdkEnable waits
                // for startup.
                audioResponseQueueReadyForProcessing.Reset();
            }
        }

        logger.LogInformation("ZoomEvents processing loop stopped.");
    }

    void ProcessZoomAggregatedEvent(ZoomAggregateEvent aggregatedEvent)
    {
        logger.LogInformation("ProcessZoomAggregatedEvent() - Processing aggregate event: {de}.", aggregatedEvent);

        // Every notification carries Guid.Empty; this plugin does not track call ids.
        switch (aggregatedEvent)
        {
            case ZoomAggregateEvent.Ringing:
                OnIncomingCallRinging(Guid.Empty);
                break;
            case ZoomAggregateEvent.CallAccepted:
                OnCallAccepted(Guid.Empty);
                break;
            case ZoomAggregateEvent.CallAcceptedOrDeclined:
                OnCallAcceptedOrDeclined(Guid.Empty);
                break;
            // RecreateCall raises the same notification as EndCallConfirmationShowed but does not
            // cancel a pending HOOK_OFF.
            case ZoomAggregateEvent.RecreateCall:
                OnEndCallConfirmationShowed(Guid.Empty);
                break;
            case ZoomAggregateEvent.HookOffBackoff:
                // Schedules a synthetic HOOK_OFF 500 ms later.
                ScheduleBackOffEvent(ZoomAudioCmdData.ZoomAudio_HOOK_OFF, HookOffBackOff);
                break;
            case ZoomAggregateEvent.CallEnded:
                OnCallEnded(Guid.Empty);
                break;
            case ZoomAggregateEvent.OutgoingCallStarted:
                OnOutgoingCallStarted(Guid.Empty);
                break;
            case ZoomAggregateEvent.EndCallConfirmationShowed:
                // Drops the most recent pending HOOK_OFF before notifying, so that synthetic
                // hook-off never fires.
                CancelLastBackoffEvent(ZoomAudioCmdData.ZoomAudio_HOOK_OFF);
                OnEndCallConfirmationShowed(Guid.Empty);
                break;
            case ZoomAggregateEvent.AllCallsEnded:
                OnAllCallsEnded();
                break;
            case ZoomAggregateEvent.Hold:
                OnCallHeld(Guid.Empty);
                break;
            case ZoomAggregateEvent.Resume:
                OnCallResumed(Guid.Empty);
                break;
            case ZoomAggregateEvent.Muted:
            case ZoomAggregateEvent.UnMuted:
                ZoomMuteEventHandler(aggregatedEvent == ZoomAggregateEvent.Muted);
                break;
            default:
                logger.LogDebug("ProcessZoomAggregatedEvent() - Aggregate event: {de} will be skipped.", aggregatedEvent);
                break;
        }
    }

    private void ZoomMuteEventHandler(bool isMuted)
    {
        var currThreadId = System.Threading.Thread.CurrentThread.ManagedThreadId;
        logger.LogInformation("SDK:ZoomMuteEventHandler. Thread Id {@threadId}", currThreadId);

        // Held so a mute notification cannot interleave with a device being set or cleared.
        lock (activeDeviceLock)
        {
            if (isMuted)
            {
                OnMixerMuted(Guid.Empty);
            }
            else
            {
                OnMixerUnmuted(Guid.Empty);
            }
        }
    }

    private void OnZoomEventSelectDevice(AudioResponseData audioData)
    {
        var deviceName = audioData.deviceName;
        var deviceGUID = audioData.deviceGUID;
        // An empty name raises no notification, and the gate that the loop reset stays closed
        // until SetActiveDevice or ResetActiveDevice is called.
        if (!string.IsNullOrEmpty(deviceName))
        {
            OnDeviceSelected(new PluginSelectedDevice
            {
                DeviceName = deviceName,
                DeviceId = deviceGUID
            });
        }
    }

    public override void Dispose()
    {
        // Disabling uses the same lock as Initialize; ResetActiveDevice then runs and reopens the
        // event gate.
        lock (sdkChannelLock)
        {
            SetSdkDisable();
        }
        ResetActiveDevice();
    }

    private void OnZoomEventGetDEVNAME(AudioResponseData audioData)
    {
        var deviceName = audioData.deviceName;
        var deviceGUID = audioData.deviceGUID;

        // Same handling as SelectDevice: a non-empty name is reported to the host as the selected
        // device.
        if (!string.IsNullOrEmpty(deviceName))
        {
            OnDeviceSelected(new PluginSelectedDevice
            {
                DeviceName = deviceName,
                DeviceId = deviceGUID
            });
        }
    }

    private bool SetSdkEnable()
    {
        try
        {
            // Repeated calls return true without re-registering.
            if (isSDKChannelEnabled)
            {
                logger.LogInformation("SetSdkEnable(): ignored, Zoom SDK channel is already enabled.");
                return true;
            }

            var dwResult = false;
            var isAvailable = zoomDll.GetSDKAvailableFeatures();
            // Bitmask test: audio must be among the available features before registering for
            // audio messages.
            var dwStatus = (ZoomFeature.ZoomFeature_AudioFunc == (isAvailable & ZoomFeature.ZoomFeature_AudioFunc));
            if (dwStatus)
            {
                dwResult = zoomDll.RegisterMsg(ZoomFeature.ZoomFeature_AudioFunc);
                if (dwResult)
                {
                    audioResponseProcessingCts = new CancellationTokenSource();
                    // The consumer loop starts before the callback is registered, so events have a
                    // reader as soon as they can arrive.
                    audioResponseQueueProcessing = System.Threading.Tasks.Task.Run(() =>
                    {
                        ZoomEventsProcessingLoop(audioResponseProcessingCts.Token);
                    });

                    // wait for the audio response queue to become ready for processing
                    if (!audioResponseQueueReadyForProcessing.Wait(WaitAudioResponseQueueToBecomeReady, audioResponseProcessingCts.Token))
                    {
                        audioResponseProcessingCts.Cancel();
                        throw new OperationCanceledException("Timeout while waiting for audio response queue to become ready for processing.");
                    }

                    zoomAudioCallback = OnZoomAudioCallback;
                    var resultAudioCallback = zoomDll.SetAudioCallBack(zoomAudioCallback);

                    dwResult = resultAudioCallback == ZoomSdkErrorCode.ZoomSdkErrorCode_Success;
                    if (dwResult)
                    {
                        isSDKChannelEnabled = dwResult;
                        logger.LogInformation("SetSdkEnable(): Zoom SDK channel was enabled successfully.");

                        // get the current device name after the channel is enabled
                        SendGetDeviceName();
                    }
                }
            }

            if (!dwResult)
            {
#pragma warning disable CA1062
                logger.LogError("SetSdkEnable(): Failed to enable Zoom SDK channel.");
#pragma warning restore CA1062
                // Registration or callback setup failed, so the already started loop is stopped if
                // one exists.
                audioResponseProcessingCts?.Cancel();
            }

            return dwResult;
        }
        catch (OperationCanceledException e)
        {
            // Tears down the SDK channel and discards anything queued before the loop failed to
            // start.
            var result = zoomDll.DestroySdkChannel();
            audioResponseQueue = new BlockingCollection<(AudioResponseData, ZoomEventSource)>();
            logger.LogInformation(e, "SetSdkEnable(): Audio response processing loop canceled or failed to start. Handling Zoom events will not be possible. Tearing down Zoom SDK communication with status: {opStatus}.", result);
        }
        catch (Exception e)
        {
            logger.LogError(e, "SetSdkEnable(): exception occurred.");
        }

        return false;
    }

    private bool SetSdkDisable()
    {
        try
        {
            // Disabling an already disabled channel counts as success.
            var sdkChannelWasAlreadyDisabled = !isSDKChannelEnabled;
            if (sdkChannelWasAlreadyDisabled)
            {
                logger.LogInformation("SetSdkDisable(): ignored, Zoom SDK channel is already disabled.");
                return true;
            }

            var dwStatus = zoomDll.DestroySdkChannel();
            bool sdkDestroyed = dwStatus == ZoomSdkErrorCode.ZoomSdkErrorCode_Success;
            if (sdkDestroyed)
            {
                // Canceling this source stops both the event loop and any back-off loop, since
                // both use its token.
                audioResponseProcessingCts?.Cancel();
                lock (backOffLock)
                {
                    backOffQueue.Clear();
                    backOffProcessingActive = false;
                }
                // Pending events are discarded, and the device and state machine are cleared
                // without raising a device-reset notification.
                audioResponseQueue = new BlockingCollection<(AudioResponseData, ZoomEventSource)>();

                lock (activeDeviceLock)
                {
                    activeDevice = null;
                    activeDeviceName = string.Empty;
                }

                zoomCallStateMachine.Reset();
                // Evaluates to false here, because this branch runs only when sdkDestroyed is
                // true.
                isSDKChannelEnabled = false == sdkDestroyed;
                logger.LogInformation("Zoom SDK channel was disabled successfully.");
            }
            else
            {
                logger.LogError("SetSdkDisable(): Failed to disable Zoom SDK channel.");
            }
            return sdkDestroyed;
        }
        catch (Exception e)
        {
            logger.LogError(e, "SetSdkDisable failed.");
        }
        return false;
    }

    void DeactivateActiveDevice()
    {
        // The device is checked and cleared under two separate locks, so OnPluginDeviceReset and
        // its base notification run without holding activeDeviceLock.
        lock (activeDeviceLock)
        {
            if (activeDevice == null)
            {
                logger.LogWarning("DeactivateActiveDevice() Zoom plugin has no active device set!");
                return;
            }
        }

        logger.LogInformation("DeactivateActiveDevice() Resetting active audio device");

        OnPluginDeviceReset();

        lock (activeDeviceLock)
        {
            activeDevice = null;
            activeDeviceName = string.Empty;
        }
    }
}
