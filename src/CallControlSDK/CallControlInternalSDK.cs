/*
 * Exposes a native call-control library to managed code through P/Invoke, with every import using
 * the Cdecl convention and UTF-8 string marshalling. There are two families of calls. The
 * parameterless ones act on a single global headset connection and treat only a native return of 1
 * as success. The ccsdk_internal ones take a uint handle from CreateSoftphoneHandle and treat any
 * nonzero byte as success. Device ids come back as native string pointers, and events reach
 * managed code through the delegate types passed to the registration and connect calls.
 */
using System;
using System.Runtime.InteropServices;

namespace CallControlSDK;

/// <summary>
/// Values are fixed integers because the enum crosses the native boundary as int; Invalid sits at
/// 255, apart from the contiguous 0 to 11 range.
/// </summary>
public enum SdkEvent : int {
    Answer = 0,
    Terminate = 1,
    Reject = 2,
    Hold = 3,
    Resume = 4,
    Redial = 5,
    Flash = 6,
    Mute = 7,
    Unmute = 8,
    Disconnect = 9,
    ConnectSuccess = 10,
    ConnectFailed = 11,
    Invalid = 255,
}

/// <summary>
/// Callback signature for events on the global headset connection, registered through
/// RegisterEventHandler.
/// </summary>
public delegate void EventHandlerDelegate(SdkEvent sdkEvent);

/// <summary>
/// Passed by value as int to set_call_state and ccsdk_internal_set_call_state, so the numeric
/// values, not the names, are what the native side receives.
/// </summary>
public enum CallState : int {
    Idle = 0,
    Incoming = 1,
    Outgoing = 2,
    Active = 3,
    ActiveAndIncoming = 4,
    ActiveAndHeld = 5,
    Held = 6,
}

/// <summary>
/// Each protocol is a separate bit, so a combined value such as 0x03 means Standard together with
/// Exclusive; None is zero, with no bit set.
/// </summary>
public enum InternalProtocol : int {
    None = 0,
    Standard = 0x01,
    Exclusive = 0x02,
    Replicant = 0x04,
}

public enum InternalEvent : int {
    ExclusiveEnabled = 0,
    ExclusiveDisabled = 1,
    MirrorHookOff = 2,
    MirrorHookOn = 3,
    MirrorRingOn = 4,
    MirrorRingOff = 5,
    MirrorHoldOn = 6,
    MirrorHoldOff = 7,
    MirrorMuteOn = 8,
    MirrorMuteOff = 9,
    HID2TalkBtn = 10,
    ProtocolChanged = 11,
    HID2VolumeUp = 12,
    HID2VolumeDown = 13,
    Invalid = 255,
}

public enum InternalCommand : int {
    ExclusiveInc = 0,
    ExclusiveDec = 1,
    ExclusiveClear = 2,
    MocHookOff = 3,
    MocHookOn = 4,
    MocFlash = 5,
    Hid2Reject = 6,
    Invalid = 255,
}

/// <summary>
/// The uint argument carries a softphone handle of the kind CreateSoftphoneHandle returns.
/// </summary>
public delegate void InternalEventHandlerDelegate(InternalEvent internalEvent, uint handle);

public delegate void SoftphoneEventHandlerDelegate(SdkEvent sdkEvent, uint handle);

public static partial class CallControl {

    const string LIB_NAME = "call_control_internal_sdk";
    
    /// <summary>
    /// Returns true only when the native call returns exactly 1; any other byte, including 2,
    /// counts as failure.
    /// </summary>
    public static bool ConnectHeadset(string serialNumber) {
        return connect_headset(serialNumber) == 1;
    }

    public static bool ConnectBtHeadset(string bleAddress) {
        return connect_bt_headset(bleAddress) == 1;
    }

    public static bool ConnectBtHeadsetByName(string deviceName) {
        return connect_bt_headset_by_name(deviceName) == 1;
    }

    public static bool DisconnectHeadset() {
        return disconnect_headset() == 1;
    }

    /// <summary>
    /// The returned pointer is read as a null-terminated UTF-8 string; a zero pointer yields null
    /// rather than an empty string.
    /// </summary>
    public static string GetDeviceId() {
        IntPtr result_ptr = get_device_id();
        return result_ptr != IntPtr.Zero ? Marshal.PtrToStringUTF8(result_ptr) : null;
    }

    [DllImport(LIB_NAME, CallingConvention = CallingConvention.Cdecl)]
    private static extern byte register_event_handler(EventHandlerDelegate eventHandler);

    /// <summary>
    /// Holding the delegate in a static field keeps it reachable, so the garbage collector does not
    /// reclaim it while native code may still call through the function pointer it was marshalled
    /// to; a later registration replaces it.
    /// </summary>
    private static EventHandlerDelegate registeredEventHandler;

    public static bool RegisterEventHandler(EventHandlerDelegate eventHandler) {
        // The field is set before the native call, so the reference is kept even when registration
        // reports failure.
        registeredEventHandler = eventHandler;
        return register_event_handler(eventHandler) == 1;
    }

    public static bool SetCallState(CallState callState) {
        return set_call_state(callState) == 1;
    }

    /// <summary>
    /// UnmanagedType.Bool sends the flag as a 4-byte integer, 1 for true and 0 for false.
    /// </summary>
    [DllImport(LIB_NAME, CallingConvention = CallingConvention.Cdecl)]
    private static extern byte set_mute_state([MarshalAs(UnmanagedType.Bool)] bool muteState);

    public static bool SetMuteState(bool muteState) {
        return set_mute_state(muteState) == 1;
    }

    [DllImport(LIB_NAME, CallingConvention = CallingConvention.Cdecl)]
    private static extern uint ccsdk_internal_create_softphone_handle(
        SoftphoneEventHandlerDelegate eventHandler
    );

    [DllImport(LIB_NAME, CallingConvention = CallingConvention.Cdecl)]
    private static extern byte ccsdk_internal_set_mute_state(
        uint handle,
        [MarshalAs(UnmanagedType.Bool)] bool muteState
    );

    /// <summary>
    /// Returns the raw handle from native code; every other handle-based method takes this value.
    /// </summary>
    public static uint CreateSoftphoneHandle(SoftphoneEventHandlerDelegate eventHandler) {
        return ccsdk_internal_create_softphone_handle(eventHandler);
    }

    public static bool ConnectSoftphone(uint handle, string serialNumber, InternalEventHandlerDelegate eventHandler) {
        // Unlike the global calls, handle-based results count any nonzero byte as success, so a
        // native return of 2 yields true here.
        return ccsdk_internal_connect_softphone(handle, serialNumber, eventHandler) != 0;
    }

    public static bool ConnectBleSoftphone(uint handle, string bleAddress) {
        return ccsdk_internal_connect_ble_softphone(handle, bleAddress) != 0;
    }

    public static bool ConnectBleSoftphoneByName(uint handle, string bleName) {
        return ccsdk_internal_connect_ble_softphone_by_name(handle, bleName) != 0;
    }

    public static bool DisconnectSoftphone(uint handle) {
        return ccsdk_internal_disconnect_softphone(handle) != 0;
    }

    public static bool DestroySoftphoneHandle(uint handle) {
        return ccsdk_internal_destroy_softphone_handle(handle) != 0;
    }

    public static bool SetCallState(uint handle, CallState callState) {
        return ccsdk_internal_set_call_state(handle, callState) != 0;
    }

    public static bool SetMuteState(uint handle, bool muteState) {
        return ccsdk_internal_set_mute_state(handle, muteState) != 0;
    }

    public static InternalProtocol GetCurrentProtocol(uint handle) {
        return ccsdk_internal_get_current_protocol(handle);
    }

    /// <summary>
    /// The native int is cast directly to InternalProtocol, so a value with several bits set comes
    /// back as an unnamed combination such as 0x05.
    /// </summary>
    public static InternalProtocol GetSupportedProtocols(uint handle) {
        return ccsdk_internal_get_supported_protocols(handle);
    }

    public static string GetDeviceId(uint handle) {
        IntPtr result_ptr = ccsdk_internal_get_device_id(handle);
        return result_ptr != IntPtr.Zero ? Marshal.PtrToStringUTF8(result_ptr) : null;
    }

    public static bool SendInternalCommand(uint handle, InternalCommand command) {
        return ccsdk_internal_send_command(handle, command) != 0;
    }

    /// <summary>
    /// LPUTF8Str copies the string into a null-terminated UTF-8 buffer for the duration of the
    /// call.
    /// </summary>
    [DllImport(LIB_NAME, CallingConvention = CallingConvention.Cdecl)]
    private static extern byte connect_headset(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string serialNumber
    );

    [DllImport(LIB_NAME, CallingConvention = CallingConvention.Cdecl)]
    private static extern byte connect_bt_headset(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string bleAddress
    );

    [DllImport(LIB_NAME, CallingConvention = CallingConvention.Cdecl)]
    private static extern byte connect_bt_headset_by_name(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string deviceName
    );

    [DllImport(LIB_NAME, CallingConvention = CallingConvention.Cdecl)]
    private static extern byte disconnect_headset();

    [DllImport(LIB_NAME, CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr get_device_id();

    [DllImport(LIB_NAME, CallingConvention = CallingConvention.Cdecl)]
    private static extern byte set_call_state(CallState callState);

    /// <summary>
    /// The delegate is marshalled to a native function pointer; keeping it alive after this call
    /// returns is left to the caller.
    /// </summary>
    [DllImport(LIB_NAME, CallingConvention = CallingConvention.Cdecl)]
    private static extern byte ccsdk_internal_connect_softphone(
        uint handle,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string serialNumber,
        InternalEventHandlerDelegate eventHandler
    );

    [DllImport(LIB_NAME, CallingConvention = CallingConvention.Cdecl)]
    private static extern byte ccsdk_internal_connect_ble_softphone(
        uint handle,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string bleAddress
    );

    [DllImport(LIB_NAME, CallingConvention = CallingConvention.Cdecl)]
    private static extern byte ccsdk_internal_connect_ble_softphone_by_name(
        uint handle,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string bleName
    );

    [DllImport(LIB_NAME, CallingConvention = CallingConvention.Cdecl)]
    private static extern byte ccsdk_internal_disconnect_softphone(
        uint handle
    );

    [DllImport(LIB_NAME, CallingConvention = CallingConvention.Cdecl)]
    private static extern byte ccsdk_internal_destroy_softphone_handle(
        uint handle
    );

    [DllImport(LIB_NAME, CallingConvention = CallingConvention.Cdecl)]
    private static extern byte ccsdk_internal_set_call_state(
        uint handle,
        CallState callState
    );

    [DllImport(LIB_NAME, CallingConvention = CallingConvention.Cdecl)]
    private static extern InternalProtocol ccsdk_internal_get_current_protocol(
        uint handle
    );

    [DllImport(LIB_NAME, CallingConvention = CallingConvention.Cdecl)]
    private static extern InternalProtocol ccsdk_internal_get_supported_protocols(
        uint handle
    );

    [DllImport(LIB_NAME, CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr ccsdk_internal_get_device_id(
        uint handle
    );

    [DllImport(LIB_NAME, CallingConvention = CallingConvention.Cdecl)]
    private static extern byte ccsdk_internal_send_command(
        uint handle,
        InternalCommand internalCommand
    );

}
