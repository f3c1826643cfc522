/*
 * Watches macOS system power notifications through IOKit and raises SystemSleeping and
 * SystemResuming from them. The constructor starts a background thread that registers for power
 * notifications, attaches the notification port to that thread's run loop, sets runLoopReady and
 * then blocks in the run loop, where IOKit calls PowerMessageCallback. Dispose waits for that
 * signal, stops the loop from outside, joins the thread and releases the native handles. The
 * thread also releases those handles when its loop ends.
 */
using System;
using System.Runtime.Versioning;
using System.Threading;
using Microsoft.Extensions.Logging;

namespace LensControlService.SystemEventMonitor
{
    [SupportedOSPlatform("macos")]
    public class MacPowerEventWatcher : IPowerEventWatcher, IDisposable
    {
        // IOKit iokit_common_msg(0x270): system asks whether idle sleep may proceed.
        private const uint KIOMessageCanSystemSleep = 0xE0000270;

        private readonly ILogger<MacPowerEventWatcher> logger;
        /// <summary>
        /// Kept in a field so the delegate handed to native code stays reachable while IOKit may
        /// still call it; a delegate created only at the call could be garbage-collected.
        /// </summary>
        private readonly MacOSIOKitInterop.IOServiceInterestCallback powerCallback;
        /// <summary>
        /// Set on success, on each early failure and on an exception, so the wait in Dispose ends
        /// once runLoop has been assigned or setup has given up.
        /// </summary>
        private readonly ManualResetEventSlim runLoopReady = new(initialState: false);
        private readonly Thread runLoopThread;

        private IntPtr notificationPort;
        private IntPtr notifier;
        private IntPtr rootPort;
        private IntPtr runLoop;
        private int disposed;

        public MacPowerEventWatcher(ILogger<MacPowerEventWatcher> logger)
        {
            this.logger = logger;
            powerCallback = PowerMessageCallback;
            runLoopThread = new Thread(StartRunLoop)
            {
                IsBackground = true,
                Name = "MacPowerEventWatcher"
            };
            runLoopThread.Start();
        }

        public event EventHandler PowerStatusChanged = (sender, args) => { }; // Placeholder, as macOS does not have a direct equivalent to Windows' PowerStatusChange

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (Interlocked.Exchange(ref disposed, 1) != 0)
            {
                return;
            }

            if (!disposing)
            {
                return;
            }

            logger.LogInformation("Disposing MacPowerEventWatcher and cleaning up resources.");

            // Without this wait, Dispose could read runLoop before the thread assigns it, skip the
            // stop, and leave the thread blocked in CFRunLoopRun; the wait is capped at 5 seconds.
            runLoopReady.Wait(TimeSpan.FromSeconds(5));
            runLoopReady.Dispose();

            var loop = runLoop; // the run loop thread clears the field as soon as the loop stops
            if (loop != IntPtr.Zero)
            {
                // Stop ends CFRunLoopRun on the watcher thread, and WakeUp makes an idle loop act
                // on the stop at once.
                MacOSCoreFoundationInterop.CFRunLoopStop(loop);
                MacOSCoreFoundationInterop.CFRunLoopWakeUp(loop);
            }

            if (!runLoopThread.Join(TimeSpan.FromSeconds(1)))
            {
                logger.LogWarning("Timed out waiting for macOS power event run loop to stop.");
            }

            ReleaseNativeResources();
        }

        /// <summary>
        /// Occurs when the system is about to enter sleep mode.
        /// </summary>
        public event EventHandler SystemSleeping;

        /// <summary>
        /// Occurs when the system has resumed from sleep mode.
        /// </summary>
        public event EventHandler SystemResuming;

        private void StartRunLoop()
        {
            try
            {
                runLoop = MacOSCoreFoundationInterop.CFRunLoopGetCurrent();

                // notificationPort and notifier come back through out parameters; rootPort is kept
                // because IOAllowPowerChange needs it to answer sleep messages.
                rootPort = MacOSIOKitInterop.IORegisterForSystemPower(
                    IntPtr.Zero,
                    out notificationPort,
                    powerCallback,
                    out notifier);

                // A zero for any of the three handles counts as failure: whatever was obtained is
                // released, and runLoopReady is set so Dispose does not wait out its timeout.
                if (rootPort == IntPtr.Zero || notificationPort == IntPtr.Zero || notifier == IntPtr.Zero)
                {
                    logger.LogError(
                        "Failed to register for system power notifications. RootPort: {RootPort}, NotificationPort: {NotificationPort}, Notifier: {Notifier}",
                        rootPort,
                        notificationPort,
                        notifier);

                    ReleaseNativeResources();
                    runLoopReady.Set();
                    return;
                }

                var runLoopSource = MacOSIOKitInterop.IONotificationPortGetRunLoopSource(notificationPort);

                if (runLoopSource == IntPtr.Zero)
                {
                    logger.LogError("Failed to acquire macOS power notification run loop source.");
                    ReleaseNativeResources();
                    runLoopReady.Set();
                    return;
                }

                MacOSCoreFoundationInterop.CFRunLoopAddSource(
                    runLoop,
                    runLoopSource,
                    MacOSCoreFoundationInterop.CFStringCreateWithCString(
                        IntPtr.Zero,
                        "kCFRunLoopDefaultMode",
                        1536));

                logger.LogInformation("Successfully registered for system power notifications.");
                runLoopReady.Set();

                MacOSCoreFoundationInterop.CFRunLoopRun();
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "macOS power notification loop terminated unexpectedly.");
                runLoopReady.Set();
            }
            finally
            {
                // Runs after a normal stop too and zeroes runLoop, which Dispose reads to decide
                // whether a stop is still needed.
                ReleaseNativeResources();
            }
        }

        /// <summary>
        /// Releases the notifier, the notification port and the root connection in that order,
        /// zeroing each field so a later call skips handles already released; runLoop is only
        /// cleared, as CFRunLoopGetCurrent returns a reference the caller does not own.
        /// </summary>
        private void ReleaseNativeResources()
        {
            if (notifier != IntPtr.Zero)
            {
                MacOSIOKitInterop.IODeregisterForSystemPower(ref notifier);
                notifier = IntPtr.Zero;
            }

            if (notificationPort != IntPtr.Zero)
            {
                MacOSIOKitInterop.IONotificationPortDestroy(notificationPort);
                notificationPort = IntPtr.Zero;
            }

            if (rootPort != IntPtr.Zero)
            {
                MacOSIOKitInterop.IOServiceClose(rootPort);
                rootPort = IntPtr.Zero;
            }

            runLoop = IntPtr.Zero;
        }

        /// <summary>
        /// Runs on the run loop thread. For a will-sleep message, subscribers run before
        /// IOAllowPowerChange, so their work finishes before the system is allowed to sleep. A
        /// can-sleep query is allowed without raising an event, and any other message is only
        /// logged.
        /// </summary>
        internal void PowerMessageCallback(
            IntPtr context,
            IntPtr service,
            uint messageType,
            IntPtr messageArgument)
        {
            switch (messageType)
            {
                case MacOSIOKitInterop.kIOMessageSystemWillSleep:
                    SystemSleeping?.Invoke(this, EventArgs.Empty);
                    MacOSIOKitInterop.IOAllowPowerChange(rootPort, messageArgument);
                    break;

                case MacOSIOKitInterop.kIOMessageSystemHasPoweredOn:
                    SystemResuming?.Invoke(this, EventArgs.Empty);
                    break;

                case KIOMessageCanSystemSleep:
                    MacOSIOKitInterop.IOAllowPowerChange(rootPort, messageArgument);
                    break;

                default:
                    logger.LogDebug("Received unhandled macOS power message type: {MessageType}", messageType);
                    break;
            }
        }
    }
}
