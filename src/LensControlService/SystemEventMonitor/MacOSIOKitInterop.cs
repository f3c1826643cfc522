/*
 * P/Invoke declarations into IOKit for system sleep and wake messages. A caller registers a
 * callback with IORegisterForSystemPower and attaches the returned port's run-loop source to a run
 * loop. It answers sleep messages with IOAllowPowerChange. On shutdown it deregisters, destroys
 * the port and closes the connection.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace LensControlService.SystemEventMonitor
{
    /// <summary>
    /// Calls into the macOS IOKit framework for the system power notifications.
    /// </summary>
    [SupportedOSPlatform("macos")]
    internal static class MacOSIOKitInterop
    {
        /// <summary>
        /// This is the absolute path to the framework's binary, which DllImport loads.
        /// </summary>
        private const string IOKitLibrary = "/System/Library/Frameworks/IOKit.framework/IOKit";

        // iokit_common_msg(0x280) and iokit_common_msg(0x300)
        public const uint kIOMessageSystemWillSleep = 0xE0000280;
        public const uint kIOMessageSystemHasPoweredOn = 0xE0000300;

        /// <summary>
        /// The delegate passed to IORegisterForSystemPower must stay referenced for as long as the
        /// registration lives. Otherwise the garbage collector may collect it while native code
        /// still calls it.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void IOServiceInterestCallback(IntPtr refCon, IntPtr service, uint messageType, IntPtr messageArgument);

        /// <summary>
        /// This returns the root power domain connection, or zero on failure. thePortRef and
        /// notifier must be kept for cleanup.
        /// </summary>
        [DllImport(IOKitLibrary)]
        public static extern IntPtr IORegisterForSystemPower(IntPtr refCon, out IntPtr thePortRef, IOServiceInterestCallback callback, out IntPtr notifier);

        [DllImport(IOKitLibrary)]
        public static extern IntPtr IONotificationPortGetRunLoopSource(IntPtr notifyPort);

        [DllImport(IOKitLibrary)]
        public static extern int IODeregisterForSystemPower(ref IntPtr notifier);

        [DllImport(IOKitLibrary)]
        public static extern void IONotificationPortDestroy(IntPtr notifyPort);

        [DllImport(IOKitLibrary)]
        public static extern int IOServiceClose(IntPtr connect);

        /// <summary>
        /// notificationID is the messageArgument that arrives with a sleep message, and without
        /// this reply sleep is delayed until it times out.
        /// </summary>
        [DllImport(IOKitLibrary)]
        public static extern int IOAllowPowerChange(IntPtr kernelPort, IntPtr notificationID);
    }
}
