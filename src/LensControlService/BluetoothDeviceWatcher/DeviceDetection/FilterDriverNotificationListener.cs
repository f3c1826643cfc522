/*
 * Listens to a driver's control device for pairing requests and raises DeviceInitiatedPairing for
 * each request whose payload carries a MAC address and is not flagged as already paired. Starting
 * the listener runs discovery on a background task. Discovery registers a Configuration Manager
 * notification for the control interface and lists the interfaces already present. When one is
 * found, the listener opens it, binds an IO completion port, registers for handle notifications,
 * and starts a monitor task while keeping NumberOfConcurrentEvents overlapped IOCTLs outstanding.
 * The started flag, the device name, the handles and the notification contexts are shared between
 * callers, native callbacks and tracked tasks, and they are guarded by startedMutex. A value of -1
 * marks a closed handle and IntPtr.Zero marks an unregistered context.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using LensControlService.Utilities;
using Microsoft.Extensions.Logging;
using BluetoothDeviceWatcher.DeviceDetection;

namespace LensControlService.BluetoothDeviceWatcher.DeviceDetection
{
    /*
        This class monitors the driver's control device for pairing requests.

        1. Register for notifications (CM_Register_Notification) whenever the control device interface changes.

        2. When the device interface is present or arrives
            2.1 Get the control device name and open its handle.
            2.2 Open an IO completion port for the device handle.
            2.3 Register for device handle change notifications.
            2.4 Start a task that monitors the IO completion port and send NumberOfConcurrentEvents pair notification requests to the driver.
            2.5 Whenever a request completes it is sent to the driver again and, unless the device is already paired, the consumers are
            informed that the device is trying to pair.

        3. When removal of the device is requested the monitoring is stopped and the completion port and device handles are closed.
           If the removal fails, communication with the driver is set up again.
    */
    public partial class FilterDriverNotificationListener : IFilterDriverNotificationListener, IDisposable
    {
        // Control device interface exposed by the driver
        private static readonly Guid quavoDorControlInterface = new Guid("e042db47-ce90-449c-a35c-3f7fac46ab8c");

        /// <summary>
        /// Number of pair-notification IOCTLs kept pending at once; each is identified by a request
        /// id from 0 to 4 and is reissued with the same id when it completes.
        /// </summary>
        private const int NumberOfConcurrentEvents = 5;
        /// <summary>
        /// RequestId carried by the wake-up packet that StopListeningQuavoDorNotifications posts;
        /// the monitor loop sees the cancelled token and returns before reading it, and
        /// RegisterQuavoDorNotificationCallback would reject this negative id anyway.
        /// </summary>
        private const int CancelationRequestId = -1;

        private readonly ILogger<FilterDriverNotificationListener> logger;
        private readonly IInterop interop;
        private readonly IOverlappedWrapper overlappedWrapper;
        /// <summary>
        /// Kept in a field so the delegate stays referenced for the object's lifetime, because
        /// native code calls it after CallCmRegisterNotification returns; both the interface and
        /// the handle registrations use this same instance.
        /// </summary>
        private readonly Interop.CmNotifyCallback notificationCallback;
        /// <summary>
        /// Lock for started, deviceName, both handles and both notification contexts; Monitor locks
        /// are reentrant, which lets OnQuavoDorDeviceDiscovered call SetupQuavoDorNotifications
        /// while holding it.
        /// </summary>
        private readonly object startedMutex;
        /// <summary>
        /// Empty means no control device has been adopted; while it is set, further discovered
        /// names are ignored. Stopping, removal with unregistering, and setup failure clear it so a
        /// later arrival can be adopted.
        /// </summary>
        private string deviceName = string.Empty;

        /// <summary>
        /// Handle to the control device, or -1 when closed; SetupQuavoDorNotifications treats both
        /// this and completionPortHandle being open as "already set up".
        /// </summary>
        private IntPtr driverHandle;
        private IntPtr completionPortHandle;
        private bool started;
        /// <summary>
        /// Context of the control-interface registration; the stop paths swap it to IntPtr.Zero
        /// under the lock and unregister the old value outside it, so only one path ever
        /// unregisters a given context.
        /// </summary>
        private IntPtr interfaceNotificationsContext;
        private IntPtr devHandleNotificationsContext;

        private readonly IEtlLogger etlLogger;
        private readonly ILowerFiltersSettingWatchdog lowerFiltersSettingWatchdog;
        /// <summary>
        /// Collects the background tasks (discovery, watchdog start, monitor loop, removal
        /// handling) that StopFilterDriverListener waits for before clearing started.
        /// </summary>
        private readonly TasksTracker tasksTracker = new TasksTracker();

        public event Action<DetectedBluetoothDevice>? DeviceInitiatedPairing;
        /// <summary>
        /// Replaced each time listening starts; its cancelled state tells the monitor loop to exit
        /// and makes repeated stop requests do nothing.
        /// </summary>
        internal CancellationTokenSource? CtsCompletionPortMonitor { get; private set; }

        public FilterDriverNotificationListener(ILogger<FilterDriverNotificationListener> logger, IInterop interop,
            IOverlappedWrapper overlappedWrapper, IEtlLogger etlLogger,
            ILowerFiltersSettingWatchdog lowerFiltersSettingWatchdog)
        {
            this.logger = logger;
            this.interop = interop;
            this.overlappedWrapper = overlappedWrapper;
            this.etlLogger = etlLogger;
            this.lowerFiltersSettingWatchdog = lowerFiltersSettingWatchdog;

            this.startedMutex = new object();
            this.driverHandle = new IntPtr(-1);
            this.completionPortHandle = new IntPtr(-1);
            // Created up front so StopListeningQuavoDorNotifications can read it through the
            // null-forgiving operator even if listening never started.
            this.CtsCompletionPortMonitor = new CancellationTokenSource();
            this.interfaceNotificationsContext = IntPtr.Zero;
            this.devHandleNotificationsContext = IntPtr.Zero;

            this.notificationCallback = new Interop.CmNotifyCallback(DeviceNotificationsCallback);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Unregisters whichever notifications are still registered, closes both handles and resets
        /// every field to its "closed" marker, so a second call finds nothing left to release.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposing)
            {
                return;
            }

            if (this.interfaceNotificationsContext != IntPtr.Zero)
            {
                this.interop.CallCmUnregisterNotification(this.interfaceNotificationsContext);
                this.interfaceNotificationsContext = IntPtr.Zero;
            }

            if (this.devHandleNotificationsContext != IntPtr.Zero)
            {
                this.interop.CallCmUnregisterNotification(this.devHandleNotificationsContext);
                this.devHandleNotificationsContext = IntPtr.Zero;
            }

            CloseHandle(this.completionPortHandle);
            this.completionPortHandle = new IntPtr(-1);
            CloseHandle(this.driverHandle);
            this.driverHandle = new IntPtr(-1);
        }

        /// <summary>
        /// Sets started while still holding the lock, after queueing discovery;
        /// OnQuavoDorDeviceDiscovered takes the same lock, so it cannot observe started as false
        /// for this start. A second call while started returns a completed true task without doing
        /// anything.
        /// </summary>
        public Task<bool> StartFilterDriverListener()
        {
            this.logger.LogInformation("Starting filter driver notification listener...");
            lock (this.startedMutex)
            {
                if (this.started)
                {
                    this.logger.LogInformation("Listener already started...");

                    return Task.FromResult(true);
                }
                this.etlLogger.Start();

                // The returned task completes with DiscoverQuavoDorDevice's result, which is false
                // only when notification registration or the initial interface listing fails;
                // failures after a device is found still yield true.
                Task<bool> initiateDiscoveryTask = (Task<bool>)this.tasksTracker.Add(Task.Run(() => DiscoverQuavoDorDevice()));
                this.started = true;

                return initiateDiscoveryTask;
            }
        }

        /// <summary>
        /// Tears down in order: interface notifications, handle notifications, monitor and handles,
        /// watchdog, then waits for tracked tasks. Contexts are taken and zeroed under the lock but
        /// unregistered outside it, so the lock is not held during the native call while callbacks
        /// that take the same lock may be running.
        /// </summary>
        public void StopFilterDriverListener(CancellationToken cancellationToken)
        {
            this.logger.LogInformation("Stopping filter driver notification listener...");
            IntPtr notificationsContext;
            lock (this.startedMutex)
            {
                if (!this.started)
                {
                    this.logger.LogInformation("Filter driver notification listener already stopped...");
                    return;
                }

                notificationsContext = this.interfaceNotificationsContext;
                this.interfaceNotificationsContext = IntPtr.Zero;
            }

            try
            {
                if (notificationsContext != IntPtr.Zero)
                {
                    this.interop.CallCmUnregisterNotification(notificationsContext);
                }

                lock (this.startedMutex)
                {
                    notificationsContext = this.devHandleNotificationsContext;
                    this.devHandleNotificationsContext = IntPtr.Zero;
                }

                if (notificationsContext != IntPtr.Zero)
                {
                    this.interop.CallCmUnregisterNotification(notificationsContext);
                }

                lock (this.startedMutex)
                {
                    // Cancels the monitor token and posts the wake-up packet while the completion
                    // port is still open, before both handles are closed.
                    StopListeningQuavoDorNotifications();
                    CloseHandle(this.completionPortHandle);
                    this.completionPortHandle = new IntPtr(-1);
                    CloseHandle(this.driverHandle);
                    this.driverHandle = new IntPtr(-1);
                    this.deviceName = string.Empty;

                    this.lowerFiltersSettingWatchdog.Stop();
                }

                // While this wait runs, started is still true, so a concurrent
                // StartFilterDriverListener returns true without starting anything until the old
                // tasks have finished.
                this.tasksTracker.WaitForAllTasksToComplete(cancellationToken);

                lock (this.startedMutex)
                {
                    this.started = false;
                }
            }
            finally
            {
                // The ETL logger started in StartFilterDriverListener is stopped even if
                // unregistering, closing or waiting throws.
                this.etlLogger.Stop();
            }

            this.logger.LogInformation("Filter driver notification listener stopped.");
        }

        /// <summary>
        /// Read without taking startedMutex.
        /// </summary>
        public bool Started => this.started;

        /// <summary>
        /// Registers for interface arrival before listing present interfaces, so an interface that
        /// appears right after the listing still reaches the callback; if both paths see the same
        /// device, the deviceName check makes the second adoption a no-op.
        /// </summary>
        private bool DiscoverQuavoDorDevice()
        {
            if (!RegisterForDeviceInterfaceChange())
            {
                this.logger.LogError("Can't proceed without device discovery. Listener is stopped.");
                lock (this.startedMutex)
                {
                    // Nothing was registered on this path, so only the flag needs resetting for a
                    // later start to try again.
                    started = false;
                }

                return false;
            }

            if (!GetDeviceInterfaceList(quavoDorControlInterface, out string[] deviceInterfaces))
            {
                this.logger.LogError("GetDeviceInterfaceList failed. Can't proceed. Stopping listener.");
                IntPtr notificationsContext;
                lock (this.startedMutex)
                {
                    // Same swap-then-unregister pattern as StopFilterDriverListener, so the
                    // context is unregistered exactly once.
                    notificationsContext = this.interfaceNotificationsContext;
                    this.interfaceNotificationsContext = IntPtr.Zero;
                    started = false;
                }

                if (notificationsContext != IntPtr.Zero)
                {
                    this.interop.CallCmUnregisterNotification(notificationsContext);
                }

                return false;
            }

            // The watchdog is started only after a successful listing, whether or not the device
            // is present yet; StopFilterDriverListener stops it.
            this.tasksTracker.Add(Task.Run(() => this.lowerFiltersSettingWatchdog.Start()));

            // An empty list is not an error: the interface-arrival callback registered above will
            // call OnQuavoDorDeviceDiscovered later.
            if (deviceInterfaces.Length == 0)
            {
                this.logger.LogInformation("Control device is not present. Waiting for interface arrival notification to start listener.");

                return true;
            }

            // Device already started return true, even if OnQuavoDorDeviceDiscovered fails.
            // Device interface notification will re-create notifications
            if (!OnQuavoDorDeviceDiscovered(deviceInterfaces.Last()))
            {
                this.logger.LogWarning("OnQuavoDorDeviceDiscovered failed. Relaying on device interface change event to initialize listener again.");
            }

            return true;
        }

        /// <summary>
        /// Keeps the lock through setup, so two concurrent discoveries (start-up and an arrival
        /// callback) cannot both open handles. It returns false when the listener is stopped or a
        /// name is already adopted, and otherwise returns the setup result.
        /// </summary>
        private bool OnQuavoDorDeviceDiscovered(string newDeviceName)
        {
            lock (this.startedMutex)
            {
                if (!this.started)
                {
                    this.logger.LogInformation("Listener has been stopped. New device name: {NewDeviceName} will be ignored.", newDeviceName);
                    return false;
                }

                if (!string.IsNullOrWhiteSpace(this.deviceName))
                {
                    this.logger.LogInformation("Device name already set: {DdeviceName}. New device name: {NewDeviceName} will be ignored.",
                        this.deviceName, newDeviceName);
                    return false;
                }

                this.deviceName = newDeviceName;
                this.logger.LogInformation("Detected QuavoDor control device with name: {DeviceName}. Using it for driver communication.", this.deviceName);

                return SetupQuavoDorNotifications(withDeviceHandleChangedNotifications: true);
            }
        }

        /// <summary>
        /// Opens the device handle, then the completion port, optionally registers handle
        /// notifications, and starts listening. On either open failure deviceName is cleared so a
        /// later arrival can retry; a failed handle-notification registration only logs a warning
        /// and setup still returns true.
        /// </summary>
        private bool SetupQuavoDorNotifications(bool withDeviceHandleChangedNotifications)
        {
            lock (this.startedMutex)
            {
                this.logger.LogInformation("Establishing communication with the driver.");

                if (this.driverHandle != new IntPtr(-1) &&
                    this.completionPortHandle != new IntPtr(-1))
                {
                    this.logger.LogInformation("Device handle and completion port already opened. No action is required.");
                    return true;
                }

                if (!OpenDeviceHandle())
                {
                    this.logger.LogError("Error opening device. Setting up QuavoDor notifications failed. No notifications will be received.");
                    this.deviceName = string.Empty;
                    return false;
                }

                if (!OpenCompletionPort())
                {
                    this.logger.LogError("Error opening completion port. Setting up QuavoDor notifications failed. No notifications will be received.");
                    this.deviceName = string.Empty;
                    return false;
                }

                // The query-remove-failed path passes false because the query-remove handling
                // keeps its handle registration; the context check also prevents a second
                // registration for the same device.
                if (withDeviceHandleChangedNotifications && (this.devHandleNotificationsContext == IntPtr.Zero))
                {
                    RegisterForDeviceHandleChange(this.driverHandle);
                }

                StartListeningQuavoDorNotifications();

                return true;
            }
        }

        /// <summary>
        /// For query-remove (unregisterNotifications false) only the monitor and handles are shut
        /// down, keeping deviceName and the handle registration so a failed removal can reopen the
        /// same device. For remove-pending or remove-complete it also takes the handle context and
        /// clears deviceName, then unregisters outside the lock.
        /// </summary>
        private void OnDeviceRemoveRequested(bool unregisterNotifications)
        {
            IntPtr notificationsContext = IntPtr.Zero;
            lock (this.startedMutex)
            {
                this.logger.LogDebug("Remove device requested.");

                if (this.devHandleNotificationsContext != IntPtr.Zero && unregisterNotifications)
                {
                    notificationsContext = this.devHandleNotificationsContext;
                    this.devHandleNotificationsContext = IntPtr.Zero;
                    this.deviceName = string.Empty;
                }

                StopListeningQuavoDorNotifications();
                CloseHandle(this.completionPortHandle);
                this.completionPortHandle = new IntPtr(-1);
                CloseHandle(this.driverHandle);
                this.driverHandle = new IntPtr(-1);
            }

            if (notificationsContext != IntPtr.Zero)
            {
                this.logger.LogDebug("Unregister notifications for device handle.");
                this.interop.CallCmUnregisterNotification(notificationsContext);
            }
        }

        /// <summary>
        /// Opens deviceName through CallCreateFile with the flags the overlapped IOCTLs and
        /// completion port use; a -1 result leaves driverHandle at -1 and returns false after
        /// logging the last error.
        /// </summary>
        private bool OpenDeviceHandle()
        {
            IntPtr invalidHandle = new IntPtr(-1);
            this.driverHandle = this.interop.CallCreateFile(this.deviceName, 0xC0000000,
                3, IntPtr.Zero, 3,
                0x40000000, IntPtr.Zero);

            if (this.driverHandle == invalidHandle)
            {
                // The exception is created only to format the error message and HResult for the
                // log and is never thrown.
                ControlDeviceUnavailable exception = new ControlDeviceUnavailable(this.interop.CallGetLastPInvokeError());

                this.logger.LogError("Failed to create driver handle: {0} (0x{1:X}).", exception.Message, exception.HResult);
                return false;
            }

            this.logger.LogDebug("Created driver handle: {0}.", this.driverHandle.ToString());
            return true;
        }

        /// <summary>
        /// Binds a new completion port to driverHandle. On failure the driver handle is closed and
        /// reset too, so the two are open or closed together and SetupQuavoDorNotifications does
        /// not see a half-open pair.
        /// </summary>
        private bool OpenCompletionPort()
        {
            IntPtr invalidHandle = new IntPtr(-1);
            this.completionPortHandle = this.interop.CallCreateIoCompletionPort(this.driverHandle, IntPtr.Zero, 0, 0);

            if (this.completionPortHandle == invalidHandle)
            {
                ControlDeviceUnavailable exception = new ControlDeviceUnavailable(this.interop.CallGetLastPInvokeError());

                this.logger.LogError("Failed to create IO completion port: {0} (0x{1:X}).", exception.Message, exception.HResult);

                bool bResult = this.interop.CallCloseHandle(this.driverHandle);
                if (!bResult)
                {
                    Win32Exception win32Exception = new Win32Exception(this.interop.CallGetLastPInvokeError());

                    this.logger.LogError("Failed to close driver handle: {0} ({1}).", win32Exception.Message, win32Exception.HResult);
                }
                this.driverHandle = invalidHandle;

                return false;
            }

            this.logger.LogDebug("Created completion port handle: {0}.", this.completionPortHandle.ToString());
            return true;
        }

        private void StartListeningQuavoDorNotifications()
        {
            // A fresh source is needed because stopping leaves the previous one cancelled, and the
            // monitor loop would otherwise exit on its first completion.
            this.CtsCompletionPortMonitor = new CancellationTokenSource();

            // MonitorCompletionPort task will enable us to track notifications send to the driver.
            this.tasksTracker.Add(Task.Run(() =>
            {
                MonitorCompletionPort();
            }));

            // By sending NumberOfConcurrentEvents requests there is always a request pending in the driver to deliver a notification to
            // the service.
            for (int i = 0; i < NumberOfConcurrentEvents; ++i)
            {
                RegisterQuavoDorNotificationCallback(i);
            }
        }

        /// <summary>
        /// Cancels the token before posting, so when the monitor wakes on the posted packet it sees
        /// cancellation and frees that packet's overlapped. If the port is already closed, only the
        /// token is cancelled.
        /// </summary>
        private unsafe void StopListeningQuavoDorNotifications()
        {
            const uint bytesRead = 0;
            const uint postedCompletionKey = 9;

            //
            // Post a completion with the cancelation request id to wake up the completion port monitor.
            //

            this.logger.LogDebug("Stop monitoring device completion queue.");
            // Reached after an earlier stop or after the monitor cancelled itself on an error; in
            // both cases no further wake-up packet is posted.
            if (this.CtsCompletionPortMonitor!.IsCancellationRequested)
            {
                this.logger.LogInformation("Cancelation of QuavoDor notifications already requested.");
                return;
            }

            this.CtsCompletionPortMonitor.Cancel();

            IntPtr invalidHandle = new IntPtr(-1);
            if (this.completionPortHandle == invalidHandle)
            {
                this.logger.LogWarning("QuavoDor notification are not active. Nothing to be done.");
                return;
            }

            byte[] pollingBuffer = new byte[9];
            Overlapped overlapped = new Overlapped
            {
                AsyncResult = new DeviceIoControlAsyncResult
                {
                    Buffer = pollingBuffer,
                    RequestId = CancelationRequestId
                }
            };

            // UnsafePack pins the buffer together with the overlapped; the monitor releases both
            // through CallFree after dequeuing this packet.
            NativeOverlapped* nativeOverlapped = overlapped.UnsafePack(null, pollingBuffer);
            if (!this.interop.CallPostQueuedCompletionStatus(this.completionPortHandle, postedCompletionKey, bytesRead, (IntPtr)nativeOverlapped))
            {
                Win32Exception win32Exception = new Win32Exception(this.interop.CallGetLastPInvokeError());

                this.logger.LogError("Failed to post cancelation request: {0} ({1}).", win32Exception.Message, win32Exception.HResult);
            }
        }

        /// <summary>
        /// A -1 handle is skipped and reported as success; a failed close is logged and returns
        /// false. Callers ignore the result and reset their field to -1 either way.
        /// </summary>
        private bool CloseHandle(IntPtr handle)
        {
            bool bResult = true;
            IntPtr invalidHandle = new IntPtr(-1);

            if (handle != invalidHandle)
            {
                this.logger.LogDebug("Closing handle: {0}.", handle.ToString());
                bResult = this.interop.CallCloseHandle(handle);
                if (!bResult)
                {
                    Win32Exception win32Exception = new Win32Exception(this.interop.CallGetLastPInvokeError());
                    this.logger.LogError("Failed to close handle: {0} ({1}).", win32Exception.Message, win32Exception.HResult);

                    bResult = false;
                }
            }

            return bResult;
        }

        /// <summary>
        /// Dequeues one completion per iteration. It exits on cancellation, on a failed dequeue, or
        /// on a packet without AsyncResult. Otherwise it reissues the request, parses the payload,
        /// raises the event when the payload has a MAC address and is not flagged as paired, and
        /// frees the overlapped.
        /// </summary>
        private unsafe void MonitorCompletionPort()
        {
            bool bResult;
            uint bytesRead, postedCompletionKey;
            Overlapped? overlapped;
            NativeOverlapped* nativeOverlapped = null;
            IntPtr nativeOverlappedPtr;
            DeviceIoControlAsyncResult deviceIoControlAsyncResult;
            string macAddress, deviceId, deviceBtType;

            while (true)
            {
                nativeOverlapped = null;
                bResult = this.interop.CallGetQueuedCompletionStatus(
                    this.completionPortHandle,
                    out bytesRead, out postedCompletionKey,
                    (IntPtr)(&nativeOverlapped), uint.MaxValue);

                nativeOverlappedPtr = (IntPtr)nativeOverlapped;

                // Cancelation requested - stop monitoring.
                if (this.CtsCompletionPortMonitor!.IsCancellationRequested)
                {
                    this.logger.LogInformation("Cancel was requested. Stopping monitoring.");
                    if ((IntPtr)nativeOverlapped != IntPtr.Zero)
                    {
                        this.overlappedWrapper.CallFree(nativeOverlappedPtr);
                    }
                    return;
                }

                // Failed to retrieve notification - stop listener.
                if (!bResult)
                {
                    Win32Exception win32Exception = new Win32Exception(this.interop.CallGetLastPInvokeError());

                    this.logger.LogError("GetQueuedCompletionStatus failed: {0} ({1}). Notification monitoring is stopping.",
                        win32Exception.Message, win32Exception.HResult);

                    // Cancelling first makes the StopListeningQuavoDorNotifications call inside
                    // the stop below return early instead of posting a wake-up to a loop that has
                    // already exited.
                    this.CtsCompletionPortMonitor.Cancel();
                    if ((IntPtr)nativeOverlapped != IntPtr.Zero)
                    {
                        this.overlappedWrapper.CallFree(nativeOverlappedPtr);
                    }
                    // The stop runs on a separate task because StopFilterDriverListener waits for
                    // all tracked tasks, and this monitor task is one of them.
                    StopInDifferentTask();
                    return;
                }

                this.logger.LogDebug("Completion received. Bytes read: {0}, completion key: {1}.", bytesRead, postedCompletionKey);

                // Retrieved notification pay load.
                overlapped = this.overlappedWrapper.CallUnpack(nativeOverlappedPtr);

                if (overlapped.AsyncResult == null)
                {
                    logger.LogError("Error AsyncResult is empty. Notification monitoring is stopping.");
                    this.CtsCompletionPortMonitor.Cancel();
                    this.overlappedWrapper.CallFree(nativeOverlappedPtr);
                    StopInDifferentTask();
                    return;
                }

                deviceIoControlAsyncResult = (DeviceIoControlAsyncResult)overlapped.AsyncResult;

                // Resend notification, so that we are available for next notification.
                this.logger.LogDebug("Registering back requestId: {0}.", deviceIoControlAsyncResult.RequestId);
                // Reissued before parsing so the same number of requests stays pending while this
                // payload is handled; the new request gets its own buffer, so this buffer is not
                // overwritten.
                RegisterQuavoDorNotificationCallback(deviceIoControlAsyncResult.RequestId);

                deviceId = PayloadProcessor.DeviceIdFromPayload(deviceIoControlAsyncResult.Buffer);
                deviceBtType = PayloadProcessor.DeviceBluetoothTypeFromPayload(deviceIoControlAsyncResult.Buffer);
                macAddress = PayloadProcessor.MacAddressFromPayload(deviceIoControlAsyncResult.Buffer);

                // A blank MAC address means the payload cannot identify a device; it is logged and
                // freed, and no event is raised.
                if (string.IsNullOrWhiteSpace(macAddress))
                {
                    this.logger.LogError("Notification with invalid data received. Can't notify device. Data: {0}", deviceIoControlAsyncResult.Buffer);
                    this.overlappedWrapper.CallFree(nativeOverlappedPtr);
                }
                else
                {
                    if (IsBtDevicePaired(deviceIoControlAsyncResult.Buffer))
                    {
                        this.logger.LogDebug("Device with: mac: {0}, devId: {1} is already paired. No notification is going to be sent.",
                            macAddress, deviceId);
                        this.overlappedWrapper.CallFree(nativeOverlappedPtr);
                    }
                    else
                    {
                        this.logger.LogDebug("Poly device requested pair: mac: {0}, devId: {1}, BT type: {2}.",
                            macAddress, deviceId, deviceBtType);

                        // Handlers run synchronously on the monitor thread, so a slow handler
                        // delays dequeuing later completions; the overlapped is freed only after
                        // the handlers return.
                        this.DeviceInitiatedPairing?.Invoke
                        (
                            new DetectedBluetoothDevice
                            {
                                deviceId = deviceId,
                                macAddress = macAddress,
                                devBtType = deviceBtType,
                            }
                        );
                        this.overlappedWrapper.CallFree(nativeOverlappedPtr);
                    }
                }
            } // End while (true) { ... }
        }

        /// <summary>
        /// Not added to tasksTracker, since the stop it runs waits for tracked tasks and its caller
        /// is the monitor task being waited on.
        /// </summary>
        private void StopInDifferentTask()
        {
            Task.Run(() =>
            {
                StopFilterDriverListener(CancellationToken.None);
            });
        }

        /// <summary>
        /// Packs an overlapped that carries requestIndex and a new buffer, then sends the
        /// pair-notification IOCTL with that buffer as output. Negative ids such as
        /// CancelationRequestId are rejected. The overlapped is freed here only on failure with an
        /// error other than 997; otherwise the monitor loop dequeues and frees it.
        /// </summary>
        private unsafe void RegisterQuavoDorNotificationCallback(int requestIndex)
        {
            if (requestIndex < 0 || requestIndex > NumberOfConcurrentEvents)
            {
                this.logger.LogError("Invalid request index: {0}.", requestIndex);
                return;
            }

            byte[] pollingBuffer = new byte[9];
            Overlapped overlapped = new Overlapped
            {
                AsyncResult = new DeviceIoControlAsyncResult
                {
                    Buffer = pollingBuffer,
                    RequestId = requestIndex
                }
            };

            NativeOverlapped* nativeOverlapped = overlapped.UnsafePack(null, pollingBuffer);
            IntPtr nativeOverlappedPtr = (IntPtr)nativeOverlapped;

            int bytesReturned = 0;
            bool ioctlResult = this.interop.CallDeviceIoControl(this.driverHandle, Interop.IOCTL_POLY_DEVICE_PAIR_REQUESTED_NOTIFICATION, IntPtr.Zero, 0, pollingBuffer,
                9, ref bytesReturned, nativeOverlappedPtr);

            // Read right after the call and checked only when the call returned false.
            int error = this.interop.CallGetLastPInvokeError();
            if (!ioctlResult && error != 997)
            {
                Win32Exception exception = new Win32Exception(error);

                this.logger.LogError("Failed to send IOCTL to driver: {0:X} - {1}.", error, exception.Message);
                this.overlappedWrapper.CallFree(nativeOverlappedPtr);
            }
        }

        // Driver device removal support (query removal, pending removal, complete removal).
        private int DeviceNotificationsCallback(IntPtr hNotify, IntPtr context, Interop.CmNotifyAction action, IntPtr eventDataPtr, int eventDataSize)
        {
            Interop.CmNotifyEventData eventData = Marshal.PtrToStructure<Interop.CmNotifyEventData>(eventDataPtr);
            switch (eventData.filterType)
            {
                case Interop.CmNotifyFilterType.CM_NOTIFY_FILTER_TYPE_DEVICEINTERFACE:
                    this.logger.LogDebug("Interface notification: {Action}, {FilterType}.", action, eventData.filterType);

                    // Control device interface arrived.
                    if (action == Interop.CmNotifyAction.CM_NOTIFY_ACTION_DEVICEINTERFACEARRIVAL)
                    {
                        bool bResult = GetDeviceInterfaceList(quavoDorControlInterface, out string[] deviceInterfaces);

                        // Device arrived but failed to get the name, log the error, but do not do anything to fix it.
                        if (deviceInterfaces.Length == 0 || !bResult)
                        {
                            this.logger.LogError("Interface arrived but failed to obtain device name. Can't listen for QuavoDor notifications.");
                            return 0;
                        }

                        OnQuavoDorDeviceDiscovered(deviceInterfaces.Last());
                    }

                    break;

                case Interop.CmNotifyFilterType.CM_NOTIFY_FILTER_TYPE_DEVICEHANDLE:
                    this.logger.LogDebug("Handle notification: {Action}, {EventdataFiltertype}.", action, eventData.filterType);

                    // Device removal requested.
                    if (action == Interop.CmNotifyAction.CM_NOTIFY_ACTION_DEVICEQUERYREMOVE ||
                        action == Interop.CmNotifyAction.CM_NOTIFY_ACTION_DEVICEREMOVEPENDING ||
                        action == Interop.CmNotifyAction.CM_NOTIFY_ACTION_DEVICEREMOVECOMPLETE)
                    {
                        this.logger.LogDebug("Device removal requested.");

                        // Remove-pending and remove-complete are moved to a tracked task, since
                        // that path unregisters the very handle notification whose callback is
                        // running; query-remove runs inline.
                        bool unregisterNotifications = action != Interop.CmNotifyAction.CM_NOTIFY_ACTION_DEVICEQUERYREMOVE;

                        if (unregisterNotifications)
                        {
                            this.tasksTracker.Add(Task.Run(() => OnDeviceRemoveRequested(unregisterNotifications)));
                        }
                        else
                        {
                            OnDeviceRemoveRequested(unregisterNotifications);
                        }

                        break;
                    }

                    // Device removal failed, set up communication with the driver again.
                    if (action == Interop.CmNotifyAction.CM_NOTIFY_ACTION_DEVICEQUERYREMOVEFAILED)
                    {
                        // Reopens the same deviceName kept by the query-remove path and keeps the
                        // existing handle registration.
                        if (!SetupQuavoDorNotifications(withDeviceHandleChangedNotifications: false))
                        {
                            this.logger.LogError("Re-setup of QuavoDor notifications failed after device removal failure.");
                        }
                    }
                    break;

                default:
                    this.logger.LogDebug("Unhandled notification: {Action}, {EventdataFiltertype}.", action, eventData.filterType);
                    break;
            }

            return 0;
        }

        /// <summary>
        /// Loops because the list can grow between the size query and the fetch: a CR_BUFFER_SMALL
        /// result repeats both calls with the new size. On any failure it returns false and
        /// interfacesList stays empty.
        /// </summary>
        private bool GetDeviceInterfaceList(Guid interfaceClassGuid, out string[] interfacesList)
        {
            Interop.Configret result = Interop.Configret.CR_SUCCESS;
            byte[]? deviceList = null;
            uint deviceInterfaceLength = 0;
            interfacesList = Array.Empty<string>();

            do
            {
                result = this.interop.CallCmGetDeviceInterfaceListSize(out deviceInterfaceLength, interfaceClassGuid, null,
                    Interop.CmGetDeviceInterfaceList.CM_GET_DEVICE_INTERFACE_LIST_PRESENT);
                if (result != Interop.Configret.CR_SUCCESS)
                {
                    Win32Exception win32Exception = new Win32Exception(this.interop.CallGetLastPInvokeError());
                    this.logger.LogError("Couldn't obtain interface list size: {ErrorMessage}, 0x{ErrorCode:X}.",
                        win32Exception.Message, win32Exception.NativeErrorCode);
                    return false;
                }
                // The size is counted in UTF-16 characters, so a reported length of 40 gives an
                // 80-byte buffer.
                deviceList = new byte[deviceInterfaceLength * Unsafe.SizeOf<char>()];

                result = this.interop.CallCmGetDeviceInterfaceList(
                    interfaceClassGuid,
                    null,
                    deviceList,
                    (uint)deviceList.Length,
                    Interop.CmGetDeviceInterfaceList.CM_GET_DEVICE_INTERFACE_LIST_PRESENT);

            } while (result == Interop.Configret.CR_BUFFER_SMALL);

            if (result != Interop.Configret.CR_SUCCESS)
            {
                Win32Exception win32Exception = new Win32Exception(this.interop.CallGetLastPInvokeError());
                this.logger.LogDebug("Couldn't obtain control device interface: {ErrorMessage}, 0x{ErrorCode:X}.",
                    win32Exception.Message, win32Exception.NativeErrorCode);
                return false;
            }

            // Windows devices are accessible using device symbolic links. Output list is separated
            // by NULL characters.

            string deviceListString = System.Text.Encoding.Unicode.GetString(deviceList);
            // Splitting "A\0B\0\0" on NUL gives "A", "B" and empty strings, and dropping the empty
            // ones leaves two names; an empty list gives an empty array.
            interfacesList = deviceListString.Split((char)0).Where(s => !string.IsNullOrEmpty(s)).ToArray();

            return true;
        }

        private bool RegisterForDeviceInterfaceChange()
        {
            // Filter construction is required to send the notification.
            var filter = new Interop.CmNotifyFilter(quavoDorControlInterface);

            // The out argument writes interfaceNotificationsContext directly; it stays IntPtr.Zero
            // when registration fails.
            return RegisterForDeviceChange(filter, out this.interfaceNotificationsContext);
        }

        /// <summary>
        /// Failure is only logged as a warning. The device still works, but removal events for this
        /// handle will not reach the callback.
        /// </summary>
        private bool RegisterForDeviceHandleChange(IntPtr deviceHandle)
        {
            // Filter construction is required to send the notification.
            var filter = new Interop.CmNotifyFilter(deviceHandle);

            bool result = RegisterForDeviceChange(filter, out this.devHandleNotificationsContext);
            if (!result)
            {
                this.logger.LogWarning("Failed to register for device query removal. Any changes to the BT device state will require reboot.");
            }

            return result;
        }

        /// <summary>
        /// Passes the address of the filter copy on this method's stack, which stays valid for the
        /// duration of the native call. On failure it logs the result code and last error and sets
        /// contextHandle to IntPtr.Zero.
        /// </summary>
        private unsafe bool RegisterForDeviceChange(Interop.CmNotifyFilter filter, out IntPtr contextHandle)
        {
            Interop.Configret result = this.interop.CallCmRegisterNotification((IntPtr)(&filter), IntPtr.Zero, this.notificationCallback, out contextHandle);
            if (result != Interop.Configret.CR_SUCCESS)
            {
                Win32Exception win32Exception = new Win32Exception(this.interop.CallGetLastPInvokeError());
                this.logger.LogError("Error occurred while registering for device notifications 0x{Result:X} - {ErrorMessage} 0x{ErrorCode:X}", result, win32Exception.Message, win32Exception.NativeErrorCode);

                contextHandle = IntPtr.Zero;
                return false;
            }

            return true;
        }
    }
}
