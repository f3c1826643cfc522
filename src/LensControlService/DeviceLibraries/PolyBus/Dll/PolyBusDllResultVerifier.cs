/*
 * Turns a native result code into either a silent return or an exception. The code is matched to a
 * short description, and any value other than Success causes an InvalidOperationException whose
 * text joins the caller's message, that description and the code's integer value. The method is
 * static and keeps no state, so it can be called from any thread.
 */
using PolyBusDllResult = LensControlService.DeviceLibraries.ValnenexBus.Dll.ValnenexBusDllResult;

namespace LensControlService.DeviceLibraries.PolyBus.Dll;

/// <summary>
/// Class for validating PolyBusDllResult return value and throwing in case of error
/// </summary>
class PolyBusDllResultVerifier
{
    /// <summary>
    /// Throw exception in case of error
    /// </summary>
    /// <param name="result">PolyBusDllResult value to test</param>
    /// <param name="message">Custom message</param>
    /// <exception cref="InvalidOperationException"></exception>
    public static void Verify(PolyBusDllResult result, string message)
    {
        // The description is built for every value, including Success, though it is only used when
        // throwing. Any value without its own arm, such as an integer cast to the enum that has no
        // named member, falls through to the discard arm and reads as an unknown result.
        var details = result switch
        {
            PolyBusDllResult.Success => "operation finished successfully",
            PolyBusDllResult.Failure => "operation failed",
            PolyBusDllResult.BufferTooSmall => "buffer too small",
            PolyBusDllResult.IllegalArgument => "illegal argument",
            PolyBusDllResult.NotFound => "not found",
            PolyBusDllResult.NotSupported => "not supported",
            PolyBusDllResult.DataNotAvailable => "data not available",
            PolyBusDllResult.Busy => "busy",
            PolyBusDllResult.UsageNotFound => "usage not found",
            PolyBusDllResult.NotImplemented => "not implemented",
            PolyBusDllResult.InvalidProductSerialNumber => "invalid product serial number",
            PolyBusDllResult.InvalidProductBuildNumber => "invalid product build number",
            PolyBusDllResult.InvalidReference => "invalid reference",
            PolyBusDllResult.InvalidPointer => "invalid pointer",
            PolyBusDllResult.InvalidHandle => "invalid handle",
            PolyBusDllResult.InvalidDeviceHandle => "invalid device handle",
            PolyBusDllResult.InvalidDeviceApi => "invalid device api",
            PolyBusDllResult.HidDeviceError => "hid device error",
            PolyBusDllResult.SystemError => "system error",
            PolyBusDllResult.NoMemory => "no memory",
            PolyBusDllResult.NotEnoughMemory => "not enough memory",
            PolyBusDllResult.AccessDenied => "access denied",
            PolyBusDllResult.SharingViolation => "sharing violation",
            PolyBusDllResult.Timeout => "timeout",
            PolyBusDllResult.BladeRunnerNotSupported => "blade runner not supported",
            PolyBusDllResult.BladeRunnerProtocolError => "blade runner protocol error",
            PolyBusDllResult.BladeRunnerResultException => "blade runner result exception",
            PolyBusDllResult.BladeRunnerBadVersion => "blade runner bad version",
            PolyBusDllResult.BladeRunnerCancelled => "blade runner cancelled",
            PolyBusDllResult.BladeRunnerCanRepeat => "blade runner can repeat",
            PolyBusDllResult.HidWriteError => "hid write error",
            PolyBusDllResult.HidReadError => "hid read error",
            PolyBusDllResult.IoSystemError => "io system error",
            PolyBusDllResult.StdLibException => "stdlib exception",
            PolyBusDllResult.QueueCancelled => "queue cancelled",
            PolyBusDllResult.DeviceAlreadyExists => "device already exists",
            PolyBusDllResult.DeviceNotConnected => "device not connected",
            PolyBusDllResult.ServiceClosed => "service closed",
            PolyBusDllResult.JsonSyntaxError => "json syntax error",
            PolyBusDllResult.JsonInvalidRequestList => "json invalid request list",
            PolyBusDllResult.JsonInvalidRequest => "json invalid request",
            _ => "Unknown result"
        };

        // For example, Verify(PolyBusDllResult.Timeout, "Reading devices") throws with the text
        // "Reading devices, timeout (n)", where n is Timeout's integer value; the cast keeps the
        // raw number visible even when the description is only the unknown-result text. Success
        // returns without throwing.
        if (result != PolyBusDllResult.Success)
            throw new InvalidOperationException($"{message}, {details} ({(int)result})");
    }
}
