/*
 * Wraps one CallControl SDK softphone handle for a single USB device. ConnectToController creates
 * the handle and connects by the device serial number. It then blocks until the SDK reports the
 * connection result and acknowledges exclusive mode, or until each 3-second timeout runs out.
 * DisconnectController undoes these steps in reverse order. SDK callbacks arrive through two
 * delegates: device events are raised as .NET events, volume keys go straight to the current
 * device, and exclusive-mode acknowledgements release the waits. Call-state and mute methods pass
 * straight through to the SDK with the current handle.
 */
using CallControl.CallControlProvider;
using CallControl.Plugins;
using CallControlSDK;
using Microsoft.Extensions.Logging;
using Types = CallControl.CallControlProvider;

namespace CallControlProvider.CallControllers;

/// <summary>
/// Controls a USB audio call device by forwarding all commands and events to/from the CallControl SDK.
/// </summary>
internal class UsbDeviceCallController : IDeviceCallController
{
    private bool disposed;
    /// <summary>
    /// Both callback delegates are kept in fields for as long as the handle exists and are cleared
    /// only after DisconnectController destroys the handle.
    /// </summary>
    private SoftphoneEventHandlerDelegate eventHandlerDelegate;
    private InternalEventHandlerDelegate internalEventHandlerDelegate;
    private const int DEVICE_LIFECYCLE_EVENT_TIMEOUT_SECONDS = 3;
    private const int EXCLUSIVE_MODE_EVENT_TIMEOUT_SECONDS = 3;
    /// <summary>
    /// Set by OnCCSDKEvent on ConnectSuccess or ConnectFailed and awaited in ConnectToController;
    /// being auto-reset, it releases one waiter and then clears itself.
    /// </summary>
    private readonly AutoResetEvent deviceLifecycleEvent = new(false);
    /// <summary>
    /// Set by OnInternalSdkEvent on ExclusiveEnabled or ExclusiveDisabled and awaited after each
    /// ExclusiveInc or ExclusiveDec command.
    /// </summary>
    private readonly AutoResetEvent exclusiveModeEvent = new(false);
    private readonly object connectionLock = new();
    /// <summary>
    /// Holds the result of ConnectSoftphone; after a disconnect it is true only if
    /// DisconnectSoftphone returned false.
    /// </summary>
    private bool connected;
    private readonly ILogger<UsbDeviceCallController> logger;
    private IDevice? currentDevice;
    /// <summary>
    /// Zero before the first connect and after DisconnectController.
    /// </summary>
    private uint softphoneHandle;

    public UsbDeviceCallController(ILoggerFactory loggerFactory)
    {
        this.logger = loggerFactory.CreateLogger<UsbDeviceCallController>();
    }

    /// <summary>
    /// Disconnects before setting the flag, so a second call returns without touching the SDK.
    /// </summary>
    public void Dispose()
    {
        if (this.disposed)
        {
            return;
        }

        this.DisconnectController();
        this.disposed = true;
    }

    /// <summary>
    /// Holds connectionLock through both waits, so a concurrent disconnect blocks for up to 6
    /// seconds; if already connected, it returns without creating another handle.
    /// </summary>
    public void ConnectToController(IDevice device)
    {
        lock (this.connectionLock)
        {
            if (this.connected)
            {
                return;
            }

            this.eventHandlerDelegate = this.OnCCSDKEvent;
            this.softphoneHandle = CallControlSDK.CallControl.CreateSoftphoneHandle(this.eventHandlerDelegate);

            this.internalEventHandlerDelegate = this.OnInternalSdkEvent;
            this.connected = CallControlSDK.CallControl.ConnectSoftphone(this.softphoneHandle, device.GetDeviceSerialNumber(), this.internalEventHandlerDelegate);
            // The device is recorded even when ConnectSoftphone fails, so volume events can still
            // reach it.
            this.currentDevice = device;

            if (this.connected)
            {
                // The result of the wait is not checked, so the exclusive-mode request follows
                // after ConnectSuccess, ConnectFailed or a 3-second timeout.
                this.deviceLifecycleEvent.WaitOne(TimeSpan.FromSeconds(DEVICE_LIFECYCLE_EVENT_TIMEOUT_SECONDS));

                // Cleared first so that a signal left over from an earlier exclusive event cannot
                // end this wait at once.
                this.exclusiveModeEvent.Reset();
                CallControlSDK.CallControl.SendInternalCommand(this.softphoneHandle, InternalCommand.ExclusiveInc);
                this.exclusiveModeEvent.WaitOne(TimeSpan.FromSeconds(EXCLUSIVE_MODE_EVENT_TIMEOUT_SECONDS));
            }
        }
    }

    public void DisconnectController()
    {
        lock (this.connectionLock)
        {
            if (!this.connected)
            {
                return;
            }

            // The device is returned to Idle before exclusive mode is released and the softphone
            // disconnects.
            CallControlSDK.CallControl.SetCallState(this.softphoneHandle, CallControlSDK.CallState.Idle);
            this.exclusiveModeEvent.Reset();
            CallControlSDK.CallControl.SendInternalCommand(this.softphoneHandle, InternalCommand.ExclusiveDec);
            this.exclusiveModeEvent.WaitOne(TimeSpan.FromSeconds(EXCLUSIVE_MODE_EVENT_TIMEOUT_SECONDS));
            this.connected = !CallControlSDK.CallControl.DisconnectSoftphone(this.softphoneHandle);

            // The handle is destroyed and zeroed whatever DisconnectSoftphone returned.
            CallControlSDK.CallControl.DestroySoftphoneHandle(this.softphoneHandle);
            this.softphoneHandle = 0;
            this.eventHandlerDelegate = null;
            this.internalEventHandlerDelegate = null;
        }
    }

    /// <summary>
    /// These state setters take no lock and do not check the connected flag; after a disconnect
    /// they pass handle 0 to the SDK.
    /// </summary>
    public void Active()
    {
        CallControlSDK.CallControl.SetCallState(this.softphoneHandle, CallControlSDK.CallState.Active);
    }

    public void ActiveAndHeld()
    {
        CallControlSDK.CallControl.SetCallState(this.softphoneHandle, CallControlSDK.CallState.ActiveAndHeld);
    }

    public void ActiveAndIncoming()
    {
        CallControlSDK.CallControl.SetCallState(this.softphoneHandle, CallControlSDK.CallState.ActiveAndIncoming);
    }

    public void Held()
    {
        CallControlSDK.CallControl.SetCallState(this.softphoneHandle, CallControlSDK.CallState.Held);
    }

    public void Idle()
    {
        CallControlSDK.CallControl.SetCallState(this.softphoneHandle, CallControlSDK.CallState.Idle);
    }

    public void Incoming()
    {
        CallControlSDK.CallControl.SetCallState(this.softphoneHandle, CallControlSDK.CallState.Incoming);
    }

    public void Outgoing()
    {
        CallControlSDK.CallControl.SetCallState(this.softphoneHandle, CallControlSDK.CallState.Outgoing);
    }

    public void Muted()
    {
        CallControlSDK.CallControl.SetMuteState(this.softphoneHandle, true);
    }

    public void Unmuted()
    {
        CallControlSDK.CallControl.SetMuteState(this.softphoneHandle, false);
    }

    public void SendInternalCommand(InternalCommand command)
    {
        CallControlSDK.CallControl.SendInternalCommand(this.softphoneHandle, command);
    }

    /// <summary>
    /// Translates SDK device events into the public events; both connect outcomes also release
    /// ConnectToController's wait. Events not listed here are only logged.
    /// </summary>
    private void OnCCSDKEvent(SdkEvent sdkEvent, uint handle)
    {
        this.logger.LogInformation("App <-- Device: {sdkEvent}.", sdkEvent);

        switch (sdkEvent)
        {
            case SdkEvent.ConnectSuccess:
                this.deviceLifecycleEvent.Set();
                this.ControllerConnectionSucceeded?.Invoke();
                break;
            case SdkEvent.ConnectFailed:
                this.deviceLifecycleEvent.Set();
                this.ControllerConnectionFailed?.Invoke();
                break;
            case SdkEvent.Disconnect:
                this.Disconnect?.Invoke();
                break;
            case SdkEvent.Answer:
                this.Answer?.Invoke();
                break;
            case SdkEvent.Reject:
                this.Reject?.Invoke();
                break;
            case SdkEvent.Hold:
                this.Hold?.Invoke();
                break;
            case SdkEvent.Resume:
                this.Resume?.Invoke();
                break;
            case SdkEvent.Redial:
                this.Redial?.Invoke();
                break;
            case SdkEvent.Flash:
                this.Flash?.Invoke();
                break;
            case SdkEvent.Mute:
                this.Mute?.Invoke();
                break;
            case SdkEvent.Unmute:
                this.Unmute?.Invoke();
                break;
            case SdkEvent.Terminate:
                this.Terminate?.Invoke();
                break;
        }
    }

    /// <summary>
    /// Exclusive-mode acknowledgements only release the pending wait, and HID volume keys adjust
    /// the current device directly; every other internal event is passed to InternalEventReceived
    /// subscribers.
    /// </summary>
    private void OnInternalSdkEvent(InternalEvent internalEvent, uint handle)
    {
        switch (internalEvent)
        {
            case InternalEvent.ExclusiveEnabled:
            case InternalEvent.ExclusiveDisabled:
                this.exclusiveModeEvent.Set();
                break;
            case InternalEvent.HID2VolumeUp:
                this.currentDevice?.VolumeUp();
                break;
            case InternalEvent.HID2VolumeDown:
                this.currentDevice?.VolumeDown();
                break;
            default:
                this.InternalEventReceived?.Invoke(internalEvent);
                break;
        }
    }

    /// <summary>
    /// Always sends Active first and then the target state. For example, OnHold sends Active and
    /// then Held, and Outgoing sends Active twice and never the SDK Outgoing state. Unknown, Ended
    /// and any state without a case end as Idle.
    /// </summary>
    public void MakeTransitionToState(Types.CallState state)
    {
        this.Active();
        switch (state)
        {
            case Types.CallState.Unknown:
            case Types.CallState.Ended:
                this.Idle();
                break;
            case Types.CallState.OnHold:
            case Types.CallState.OnHoldOthersHeld:
                this.Held();
                break;
            case Types.CallState.Active:
                this.Active();
                break;
            case Types.CallState.Incoming:
                this.Incoming();
                break;
            case Types.CallState.ActiveAndIncoming:
                this.ActiveAndIncoming();
                break;
            case Types.CallState.ActiveOthersHeld:
                this.ActiveAndHeld();
                break;
            case Types.CallState.Outgoing:
                this.Active();
                break;
            default:
                this.Idle();
                break;
        }
    }

    public event Action? ControllerConnectionSucceeded;

    public event Action? ControllerConnectionFailed;

    public event Action? Disconnect;

    public event Action? Answer;

    public event Action? Terminate;

    public event Action? Reject;

    public event Action? Hold;

    public event Action? Resume;

    public event Action? Redial;

    public event Action? Flash;

    public event Action? Mute;

    public event Action? Unmute;

    /// <summary>
    /// Raised only for internal events that OnInternalSdkEvent does not handle itself.
    /// </summary>
    public event Action<InternalEvent>? InternalEventReceived;
}
