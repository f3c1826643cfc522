/*
 * Connects Microsoft Teams call control to the plugin base class. Initialize requests a USB
 * device, SetActiveDevice stores it and subscribes OnTeamsEvent, and ResetActiveDevice
 * unsubscribes, shuts the Teams API down and resets call state. Incoming Teams events update
 * shared CallStateInfo flags and raise base notifications only on a change, so repeated events are
 * ignored. Outgoing requests check the same flags before sending a HookOff, HookOn, Flash or
 * Reject command; hold and resume both send Flash. Request, device and event methods log and
 * swallow their exceptions.
 */
using Microsoft.Extensions.Logging;

using CallControl.Plugins;
using CallControl.Softphones;

namespace CallControl.Plugin.Teams;

public class TeamsPlugin(ILogger<TeamsPlugin> logger,
                         Guid pluginGuid,
                         int pluginId,
                         string pluginName,
                         ITeamsApi teamsApi)
                         : BasePlugin(pluginGuid, pluginId, pluginName)
{
    private readonly ILogger<TeamsPlugin> logger = logger;

    private readonly CancellationTokenSource cts = new();

    private readonly object activeDeviceLock = new();
    private IDevice? activeDevice;
    private readonly ITeamsApi teamsApi = teamsApi;
    /// <summary>
    /// Ringing, InCall, OnHold and Muted flags read by both the event handlers and the request
    /// methods. They decide which command is sent and which notification is raised.
    /// </summary>
    private readonly CallStateInfo callState = new();

    public override void Dispose()
    {
        // Cancels before the reset, which unsubscribes from Teams events and shuts the API down
        // when a device is active.
        cts.Cancel();
        cts.Dispose();

        ResetActiveDevice();
    }

    public override string PluginVersion
    {
        get
        {
            return string.Empty;
        }
    }

    public override string PluginActiveDeviceName
    {
        get
        {
            return activeDevice?.GetDeviceInterfaceFriendlyName() ?? string.Empty;
        }
    }

    public override bool Initialize()
    {
        try
        {
            // Does not set a device itself; it asks the base class for a USB one, and true means
            // only that the request was made without throwing.
            OnActiveDeviceRequested(SupportedDeviceConnectionType.USB);

            return true;
        }
        catch (Exception ex)
        {
            if (logger.IsEnabled(LogLevel.Error))
            {
                logger.LogError(ex, "Initialize() Exception in Teams plugin initialization");
            }
        }

        return false;
    }

    /// <summary>
    /// With no device it only logs a warning. Otherwise the order is unsubscribe, shut down, notify
    /// the reset, reset call state, and finally clear the device.
    /// </summary>
    public override void ResetActiveDevice()
    {
        try
        {
            lock (activeDeviceLock)
            {
                if (activeDevice == null)
                {
                    if (logger.IsEnabled(LogLevel.Warning))
                    {
                        logger.LogWarning("ResetActiveDevice() Microsoft Teams plugin has no active device set!");
                    }

                    return;
                }
            }

            if (logger.IsEnabled(LogLevel.Information))
            {
                logger.LogInformation("ResetActiveDevice() Microsoft Teams plugin reset active device");
            }

            // Unsubscribing before Shutdown means later Teams events no longer reach OnTeamsEvent
            // while the state is torn down.
            teamsApi.teamsEvent -= OnTeamsEvent;

            teamsApi.Shutdown();

            OnDeviceReset(activeDevice);

            callState.Reset();

            lock (activeDeviceLock)
            {
                activeDevice = null;
            }
        }
        catch (Exception ex)
        {
            if (logger.IsEnabled(LogLevel.Error))
            {
                logger.LogError(ex, "ResetActiveDevice() Exception thrown!");
            }
        }
    }

    public override void SendAnswerCallRequest(Guid callId)
    {
        try
        {
            // HookOff is sent only while ringing; otherwise the answer request does nothing.
            if (callState.Ringing)
            {
                SendTeamsCommand(TeamsCommand.HookOff);
            }
        }
        catch (Exception ex)
        {
            if (logger.IsEnabled(LogLevel.Error))
            {
                logger.LogError(ex, "SendAnswerCallRequest() Exception thrown!");
            }
        }
    }

    public override void SendEndCallRequest(Guid callId)
    {
        try
        {
            // A held call is not ended from here, because HookOn is sent only for an active,
            // unheld call.
            if (callState.InCall && !callState.OnHold)
            {
                SendTeamsCommand(TeamsCommand.HookOn);
            }
        }
        catch (Exception ex)
        {
            if (logger.IsEnabled(LogLevel.Error))
            {
                logger.LogError(ex, "SendEndCallRequest() Exception thrown!");
            }
        }
    }

    public override void SendFlashRequest(Guid callId)
    {
        try
        {
            // Flash is sent in any in-call state, held or not.
            if (callState.InCall)
            {
                SendTeamsCommand(TeamsCommand.Flash);
            }
        }
        catch (Exception ex)
        {
            if (logger.IsEnabled(LogLevel.Error))
            {
                logger.LogError(ex, "SendFlashRequest() Exception thrown!");
            }
        }
    }

    public override void SendHoldCallRequest(Guid callId)
    {
        try
        {
            // Hold and resume both send Flash. The OnHold check decides which one it acts as: hold
            // only when not held, resume only when held.
            if (callState.InCall && !callState.OnHold)
            {
                SendTeamsCommand(TeamsCommand.Flash);
            }
        }
        catch (Exception ex)
        {
            if (logger.IsEnabled(LogLevel.Error))
            {
                logger.LogError(ex, "SendHoldCallRequest() Exception thrown!");
            }
        }
    }

    public override void SendRejectCallRequest(Guid callId)
    {
        try
        {
            // Reject is sent only while ringing.
            if (callState.Ringing)
            {
                SendTeamsCommand(TeamsCommand.Reject);
            }
        }
        catch (Exception ex)
        {
            if (logger.IsEnabled(LogLevel.Error))
            {
                logger.LogError(ex, "SendRejectCallRequest() Exception thrown!");
            }
        }
    }

    public override void SendResumeCallRequest(Guid callId)
    {
        try
        {
            if (callState.InCall && callState.OnHold)
            {
                SendTeamsCommand(TeamsCommand.Flash);
            }
        }
        catch (Exception ex)
        {
            if (logger.IsEnabled(LogLevel.Error))
            {
                logger.LogError(ex, "SendResumeCallRequest() Exception thrown!");
            }
        }
    }

    public override void SendSetMuteRequest(bool isMute)
    {
        try
        {
            if (logger.IsEnabled(LogLevel.Information))
            {
                logger.LogInformation("Microsoft Teams plugin set mute to {MuteState}.", isMute);
            }

            // Sends nothing to Teams and leaves callState.Muted untouched; only the local mixer
            // notification is raised.
            if (isMute)
            {
                OnMixerMuted(Guid.Empty);
            }
            else
            {
                OnMixerUnmuted(Guid.Empty);
            }
        }
        catch (Exception ex)
        {
            if (logger.IsEnabled(LogLevel.Error))
            {
                logger.LogError(ex, "SendSetMuteRequest() Exception thrown!");
            }
        }
    }

    public override bool SetActiveDevice(IDevice dev)
    {
        try
        {
            lock (activeDeviceLock)
            {
                // Device ids are compared case-insensitively. The same device returns true without
                // resetting or subscribing again.
                if (activeDevice != null && string.Equals(activeDevice.GetId(), dev.GetId(), StringComparison.OrdinalIgnoreCase))
                {
                    if (logger.IsEnabled(LogLevel.Warning))
                    {
                        logger.LogWarning("SetActiveDevice() Microsoft Teams plugin already has set the same device!");
                    }

                    return true;
                }
            }

            // Clears any previous device first, which also unsubscribes OnTeamsEvent, so the
            // subscription below is not doubled.
            ResetActiveDevice();

            if (logger.IsEnabled(LogLevel.Information))
            {
                logger.LogInformation("SetActiveDevice() Microsoft Teams plugin set new active device " + dev.GetDeviceInterfaceFriendlyName());
            }

            lock (activeDeviceLock)
            {
                activeDevice = dev;
            }

            OnDeviceActivated(dev);

            // Subscribed only after OnDeviceActivated, so Teams events are handled only once the
            // device is announced.
            teamsApi.teamsEvent += OnTeamsEvent;

            return true;
        }
        catch (Exception ex)
        {
            if (logger.IsEnabled(LogLevel.Error))
            {
                logger.LogError(ex, "SetActiveDevice() Exception thrown!");
            }
        }

        return false;
    }

    /// <summary>
    /// Method for sending a command to Teams.
    /// </summary>
    /// <param name="command">Call control command</param>
    private void SendTeamsCommand(TeamsCommand command)
    {
        try
        {
            if (logger.IsEnabled(LogLevel.Information))
            {
                logger.LogInformation($"App -> Teams command: {command}");
            }

            // Exceptions are logged here, so the request methods' own catch blocks don't see
            // command failures.
            teamsApi.SendCommand(command);
        }
        catch (Exception ex)
        {
            if (logger.IsEnabled(LogLevel.Error))
            {
                logger.LogError(ex, "SendTeamsCommand() Exception thrown!");
            }
        }
    }

    /// <summary>
    /// Handling events from Teams
    /// </summary>
    private void OnTeamsEvent(TeamsEvent teamsEvent)
    {
        try
        {
            if (logger.IsEnabled(LogLevel.Information))
            {
                logger.LogInformation($"Teams -> App event: {teamsEvent}");
            }

            // Each Teams event maps to one handler; unlisted events are ignored.
            switch (teamsEvent)
            {
                case TeamsEvent.HookOff:
                    OnTeamsHookOff();
                    break;
                case TeamsEvent.HookOn:
                    OnTeamsHookOn();
                    break;
                case TeamsEvent.RingOn:
                    OnTeamsRingOn();
                    break;
                case TeamsEvent.RingOff:
                    OnTeamsRingOff();
                    break;
                case TeamsEvent.HoldOn:
                    OnTeamsHoldOn();
                    break;
                case TeamsEvent.HoldOff:
                    OnTeamsHoldOff();
                    break;
                case TeamsEvent.MuteOn:
                    OnTeamsMuteOn();
                    break;
                case TeamsEvent.MuteOff:
                    OnTeamsMuteOff();
                    break;
                default:
                    break;
            }
        }
        catch (Exception ex)
        {
            if (logger.IsEnabled(LogLevel.Error))
            {
                logger.LogError(ex, "OnTeamsEvent() Exception thrown!");
            }
        }
    }

    //
    // Teams typical sequences on call start:
    // - HOOK_OFF ... start of call
    //
    private void OnTeamsHookOff()
    {
        // Incoming calls.
        if (callState.Ringing)
        {
            // Ringing means an incoming call was answered, and not in a call means an outgoing
            // call started. HookOff while already in a call raises nothing.
            callState.Ringing = false;
            callState.OnHold = false;
            callState.InCall = true;

            OnCallAccepted(Guid.Empty);
        }
        // Outgoing calls.
        else if (!callState.InCall)
        {
            callState.Ringing = false;
            callState.OnHold = false;
            callState.InCall = true;

            OnOutgoingCallStarted(Guid.Empty);
        }
    }

    private void OnTeamsHookOn()
    {
        // Only for ended calls (so no hold).
        if (callState.InCall && !callState.OnHold)
        {
            // Ends the call only when in a call and not held; HookOn during hold is ignored, so
            // the held call stays tracked.
            callState.Reset();

            OnAllCallsEnded();
        }
    }

    private void OnTeamsRingOn()
    {
        if (callState.Ringing)
        {
            // A repeated RingOn is ignored, so the ringing notification fires once per ring.
            return;
        }

        // InCall is left as it was, so a ring during an active call keeps InCall true.
        callState.Ringing = true;

        OnIncomingCallRinging(Guid.Empty);
    }

    //
    // Teams typical sequence to reject the call:
    // - RING_OFF ... stop ringing
    //
    private void OnTeamsRingOff()
    {
        // Only if the call has not been answered yet.
        if (callState.Ringing && !callState.InCall && !callState.OnHold)
        {
            // Reached only for an unanswered call. After HookOff clears Ringing, a later RingOff
            // is ignored.
            if (logger.IsEnabled(LogLevel.Information))
            {
                logger.LogInformation("Call is rejected - end all calls!");
            }

            callState.Reset();

            OnAllCallsEnded();
        }
    }

    private void OnTeamsHoldOn()
    {
        // Hold is accepted only during a call.
        if (callState.InCall)
        {
            callState.OnHold = true;

            OnCallHeld(Guid.Empty);
        }
    }

    private void OnTeamsHoldOff()
    {
        // Resume requires both InCall and OnHold; the flags are then set back to in-call, unheld
        // and not ringing.
        if (callState.InCall && callState.OnHold)
        {
            callState.Ringing = false;
            callState.OnHold = false;
            callState.InCall = true;

            OnCallResumed(Guid.Empty);
        }
    }

    private async void OnTeamsMuteOn()
    {
        // The Muted flag drops repeated MuteOn events. The notification runs on the thread pool,
        // and as async void it is not awaited by OnTeamsEvent.
        if (!callState.Muted)
        {
            callState.Muted = true;

            await Task.Run(() => { TeamsMuteEventHandler(true); });
        }
    }

    private async void OnTeamsMuteOff()
    {
        // Mirrors mute: only a change from muted raises the unmute notification.
        if (callState.Muted)
        {
            callState.Muted = false;

            await Task.Run(() => { TeamsMuteEventHandler(false); });
        }
    }

    private void TeamsMuteEventHandler(bool isMuted)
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
