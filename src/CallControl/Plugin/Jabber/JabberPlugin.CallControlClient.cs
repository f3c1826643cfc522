/*
 * Connects a Jabber call-control API to the plugin base class. Initialize resets the native plugin
 * slot and starts a background loop that polls for one JabberMessage at a time, waiting
 * timeoutSeconds between polls until Dispose cancels the token source. Each message is dispatched
 * first by message type, then by call or device state. Call-state handlers use the shared
 * CallStateInfo flags to decide which base notification to raise: ringing, accepted, outgoing
 * started, held or all ended. Blacklist alerts set a status and clear it three seconds later, and
 * ResetActiveDevice closes the slot and clears the device under a lock.
 */
using System.Text;
using System.Text.Json;

using Microsoft.Extensions.Logging;

using CallControl.Plugins;
using CallControl.Softphones;

namespace CallControl.Plugin.Jabber;

public class JabberPlugin(ILogger<JabberPlugin> logger,
                          Guid pluginGuid,
                          int pluginId,
                          string pluginName,
                          IJabberApi jabberApi,
                          int timeoutSeconds) : BasePlugin(pluginGuid, pluginId, pluginName)
{
    private readonly ILogger<JabberPlugin> logger = logger;
    private readonly IJabberApi jabberApi = jabberApi;

    /// <summary>
    /// The polling loop reads this token once at start. Because the delay is not given the token,
    /// cancellation takes effect only after the current delay finishes.
    /// </summary>
    private CancellationTokenSource cts = new();
    /// <summary>
    /// Flags the call handlers check before raising a notification, so a state Jabber repeats
    /// doesn't raise the same event twice.
    /// </summary>
    private readonly CallStateInfo callState = new();

    /// <summary>
    /// Guards reads and writes of activeDevice. ResetActiveDevice releases it between its null
    /// check and the final clear.
    /// </summary>
    private readonly object activeDeviceLock = new();
    private IDevice? activeDevice;
    /// <summary>
    /// Seconds to wait between polls. For example, 2 means at most one event is taken every two
    /// seconds, plus handler time.
    /// </summary>
    private readonly int timeoutSeconds = timeoutSeconds;

    /// <summary>
    /// Cancels first so the poll loop winds down, then resets the device, which closes the plugin
    /// slot when a device is active.
    /// </summary>
    public override void Dispose()
    {
        // Cancel the cancellation token
        cts.Cancel();

        // Dispose of the cancellation token
        cts.Dispose();

        ResetActiveDevice();
    }

    public override string PluginVersion
    {
        get
        {
            // Queried from the Jabber API on every read; nothing is cached.
            return jabberApi.getServiceVersion();
        }
    }

    public override string PluginActiveDeviceName
    {
        get
        {
            // Empty string when no device is active.
            return activeDevice?.GetDeviceInterfaceFriendlyName() ?? string.Empty;
        }
    }

    public override bool Initialize()
    {
        try
        {
            // The Jabber plugin is treated as a USB plugin and is always reset.
            // The Jabber DLL can handle opening the slot more than once.
            jabberApi.resetPluginSlot();

            // Directly start listening for Jabber notifications ("event loop").
            Task.Run(() => ListenCallControlEvents());

            // The loop task is not awaited, so true only means the slot reset succeeded and the
            // loop was scheduled.
            return true;
        }
        catch (Exception ex)
        {
            if (logger.IsEnabled(LogLevel.Error))
            {
                logger.LogError(ex, "Initialize() Exception in Jabber plugin initialization");
            }
        }

        return false;
    }

    /// <summary>
    /// Returns early with a warning when no device is set. Otherwise it closes the slot and raises
    /// OnDeviceReset outside the lock, then clears the field. Exceptions are logged and swallowed,
    /// so Dispose never sees them.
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
                        logger.LogWarning("ResetActiveDevice() Jabber plugin has no active device set!");
                    }

                    return;
                }
            }

            if (logger.IsEnabled(LogLevel.Information))
            {
                logger.LogInformation("ResetActiveDevice() Jabber plugin reset active device");
            }

            jabberApi.closePluginSlot();

            OnDeviceReset(activeDevice);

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

    private async Task ListenCallControlEvents()
    {
#pragma warning disable CS8630
        // Both arrays must be exactly 64 bytes or the constructor throws; the string fields may
        // stay null.
        JabberMessage message = new(MessageType.UNKNOWN,
                                    JabberCallState.UNKNOWN,
                                    DeviceState.INSERVICE,
                                    0,
                                    null,
                                    null,
                                    null,
                                    new byte[64],
                                    new byte[64],
                                    0);
#pragma warning restore CS8630

        // JabberMessage contains basic types only; the char array pointers are empty for all Jabber events.
        var messageSizeInBytes = (uint)System.Runtime.InteropServices.Marshal.SizeOf(message);

        if (logger.IsEnabled(LogLevel.Information))
        {
            logger.LogInformation("ListenCallControlEvents() Listening for Jabber events...");
        }

        // Token captured once; Dispose disposing the source later does not affect reading
        // IsCancellationRequested from this copy.
        var token = cts.Token;

        // Each pass polls once and awaits the handler, so events are handled in arrival order,
        // then sleeps for the configured interval.
        while (!token.IsCancellationRequested)
        {
            // The out parameter overwrites message; false means nothing was pending and only the
            // delay runs.
            bool isMessage = jabberApi.getCallControlEvent(out message);
            if (isMessage)
            {
                await OnJabberCallControlEvent(message);
            }

            await Task.Delay(timeoutSeconds * 1000);
        }
    }

    #region Handle Jabber event messages

    // Ringing is delayed by 500ms - Jabber sends pre-ringing and Idle states.
    private async Task OnJabberCallControlEvent(JabberMessage message)
    {
        // Dispatch is two-level: msgId picks call-state or device-state handling, then state or
        // device picks the handler. Unlisted values fall to empty defaults.
        switch (message.msgId)
        {
            case MessageType.CALL_STATE_EVENT:
                switch (message.state)
                {
                    case JabberCallState.IDLE:
                        OnJabberCallIdle();
                        break;
                    case JabberCallState.RINGING:
                        // This 500 ms blocks the polling loop. OnJabberCallRinging adds another
                        // 500 ms but returns at its own await, so ringing is raised about one
                        // second after the event.
                        await Task.Delay(500);
                        OnJabberCallRinging();
                        break;
                    case JabberCallState.PRESENTING:
                        OnJabberCallPresenting();
                        break;
                    case JabberCallState.TALKING:
                        OnJabberCallTalking();
                        break;
                    case JabberCallState.HOLD:
                        OnJabberCallHold();
                        break;
                    default:
                        break;
                }
                break;
            case MessageType.DEVICE_STATE_EVENT:
                switch (message.device)
                {
                    case DeviceState.INSERVICE:
                        OnJabberDeviceInService();
                        break;
                    case DeviceState.OUTOFSERVICE:
                        // Passes the 64-byte option buffer as the out-of-service reason text.
                        OnJabberDeviceOutOfService(message.option!);
                        break;
                    case DeviceState.NUMBER_BLOCKED:
                        break;
                    case DeviceState.HOLD_UNSUPPORTED:
                        break;
                    case DeviceState.REMOVED:
                        OnJabberDeviceRemoved();
                        break;
                    case DeviceState.BLACKLIST_ALERT:
                        // message.id picks one of two fixed numbers: id 0 gives the first, any
                        // other id the second.
                        OnJabberDeviceBlacklistAlert(message.id == 0 ? "+15550100001" : "+15550100002");

                        // Fake event.
                        await Task.Delay(3000);
                        // After three seconds the same number is cleared, so each alert is paired
                        // with a removal; the polling loop is held for those three seconds.
                        OnJabberDeviceBlacklistRemove(message.id == 0 ? "+15550100001" : "+15550100002");
                        break;
                    case DeviceState.UNKNOWN:
                        break;
                    default:
                        break;
                }
                break;
            case MessageType.UNKNOWN:
            default:
                // Reached for UNKNOWN and any unlisted message type; the message is only logged.
                if (logger.IsEnabled(LogLevel.Warning))
                {
                    logger.LogWarning("ProcessMessage() Unknown message type received from Jabber!");
                }
                break;
        }
    }

    /// <summary>
    /// Flags are cleared only from the ringing state, but OnAllCallsEnded is raised for every Idle
    /// event.
    /// </summary>
    private void OnJabberCallIdle()
    {
        if (IsRingingState())
        {
            callState.Ringing = false;
            callState.OnHold = false;
            callState.InCall = false;
        }

        OnAllCallsEnded();
    }

    // Ringing is delayed by 500ms - Jabber sends pre-ringing and Idle states.
    private async void OnJabberCallRinging()
    {
        // The second 500 ms wait; the state is checked only after it, so an Idle or Talking event
        // handled meanwhile changes the outcome.
        await Task.Delay(500);

        // HOLD and RINGING state can happen during an existing phone call hold transfer or hold conferencing.
        // This event occurs 1-2 seconds after the actual phone call has ended.
        // Happening both for IN and OUT calls.
        if (IsIdleState())
        {
            // Ringing is set only from idle, so a Ringing event during an active or held call
            // raises nothing.
            callState.Ringing = true;
            callState.OnHold = false;
            callState.InCall = false;

            OnIncomingCallRinging(Guid.Empty);
        }
    }

    private void OnJabberCallPresenting()
    {

    }

    /// <summary>
    /// Ringing or held moves to accepted, and idle moves to outgoing started. Any other state, such
    /// as already in a call, raises nothing, which prevents a second accepted notification.
    /// </summary>
    private void OnJabberCallTalking()
    {
        // Jabber goes from Idle to Talking directly if the phone is off-hook but the user does not hear anything.
        // In that case, a check is needed to prevent a double OnCallAccepted trigger.
        if (IsRingingState() || callState.OnHold)
        {
            callState.Ringing = false;
            callState.OnHold = false;
            callState.InCall = true;

            OnCallAccepted(Guid.Empty);
        }
        else if (IsIdleState())
        {
            callState.Ringing = false;
            callState.OnHold = false;
            callState.InCall = true;

            OnOutgoingCallStarted(Guid.Empty);
        }
    }

    private void OnJabberCallHold()
    {
        // Sets OnHold without checking InCall. A later Talking event then takes the accepted
        // branch, because OnHold is true.
        callState.OnHold = true;

        OnCallHeld(Guid.Empty);
    }

    private void OnJabberDeviceInService()
    {
    }

    private void OnJabberDeviceOutOfService(byte[] option)
    {
        if (logger.IsEnabled(LogLevel.Error))
        {
            // All 64 bytes are decoded as UTF-8, including any trailing zero bytes.
            logger.LogError("OnJabberDeviceOutOfService() Device is out of service: {ReasonSize}", Encoding.UTF8.GetString(option));
        }
    }

    private void OnJabberDeviceRemoved()
    {
    }

    private void OnJabberDeviceBlacklistAlert(string number)
    {
        // Stores the number, then raises the status. The remove handler below mirrors this with
        // false.
        callState.Number = number;
        OnSetBlacklistStatus(true);
    }

    private void OnJabberDeviceBlacklistRemove(string number)
    {
        callState.Number = number;
        OnSetBlacklistStatus(false);
    }

    #endregion
}
