/*
 * Wraps one native softphone handle in an object: the constructor obtains the handle, and every
 * other call forwards it to the matching CallControl method. Disposal, explicit or from the
 * finalizer, disconnects and then destroys the handle once, guarded by the disposed flag.
 */
using System;

namespace CallControlSDK;

public class CallControlSoftphone : IDisposable {
    /// <summary>
    /// Obtained once in the constructor and passed to every native call.
    /// </summary>
    readonly uint handle;

    /// <summary>
    /// Stays null until Connect or ConnectBle succeeds; a failed connect leaves the previous value
    /// in place.
    /// </summary>
    string serialNumber;

    /// <summary>
    /// Keeping the delegates in fields holds them reachable while native code may invoke them;
    /// internalEventHandler is set only after a successful Connect.
    /// </summary>
    SoftphoneEventHandlerDelegate eventHandler;

    InternalEventHandlerDelegate internalEventHandler;

    bool disposed = false;

    public CallControlSoftphone(SoftphoneEventHandlerDelegate eventHandler) {
        handle = CallControl.CreateSoftphoneHandle(eventHandler);
        serialNumber = null;
        this.eventHandler = eventHandler;
    }

    public bool Connect(string serialNumber, InternalEventHandlerDelegate internalEventHandler) {
        var success = CallControl.ConnectSoftphone(handle, serialNumber, internalEventHandler);
        if (success) {
            this.serialNumber = serialNumber;
            this.internalEventHandler = internalEventHandler;
        }
        return success;
    }

    public bool ConnectBle(string bleAddress) {
        var success = CallControl.ConnectBleSoftphone(handle, bleAddress);
        if (success) {
            this.serialNumber = bleAddress; // Use the BLE address as the serial number
        }
        return success;
    }

    /// <summary>
    /// Unlike ConnectBle, success here does not update SerialNumber.
    /// </summary>
    public bool ConnectBleByName(string bleName) {
        var success = CallControl.ConnectBleSoftphoneByName(handle, bleName);
        return success;
    }

    public bool Disconnect() {
        return CallControl.DisconnectSoftphone(handle);
    }

    public bool Destroy() {
        return CallControl.DestroySoftphoneHandle(handle);
    }

    public bool SetCallState(CallState callState) {
        return CallControl.SetCallState(handle, callState);
    }

    public bool SetMuteState(bool muteState) {
        return CallControl.SetMuteState(handle, muteState);
    }

    public InternalProtocol GetCurrentProtocol() {
        return CallControl.GetCurrentProtocol(handle);
    }

    public InternalProtocol GetSupportedProtocols() {
        return CallControl.GetSupportedProtocols(handle);
    }

    public bool SendInternalCommand(InternalCommand command) {
        return CallControl.SendInternalCommand(handle, command);
    }
    
    public uint Handle => handle;

    public string SerialNumber => serialNumber;

    public void Dispose() {
        Dispose(true);
        GC.SuppressFinalize(this); // Suppress finalization.
    }

    /// <summary>
    /// disposing is true from Dispose and false from the finalizer; both paths disconnect before
    /// destroying, and only the explicit path clears the delegate fields.
    /// </summary>
    protected virtual void Dispose(bool disposing) {
        if (!disposed) {
            if (disposing) {
                Disconnect();
                Destroy();
                eventHandler = null;
                internalEventHandler = null;
            } else {
                CallControl.DisconnectSoftphone(handle);
                CallControl.DestroySoftphoneHandle(handle);
            }
            disposed = true;
        }
    }

    ~CallControlSoftphone() {
        Dispose(false);
    }
}
