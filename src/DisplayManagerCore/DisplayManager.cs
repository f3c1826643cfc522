using DisplayManagerCore.DisplayCamera;
using DisplayManagerCore.FirmwareUpdate;
using HP.ExternalDisplayControl;
using HP.ExternalDisplayControl.Enumerations;
using HP.ExternalDisplayControl.Interfaces;
using HP.ExternalDisplayControl.Model;
using HP.ExternalDisplayControl.Utilities;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using static DisplayManagerCore.Defines.DisplayControlsDefines;
using static HP.ExternalDisplayControl.Utilities.EventWindowHandler;

namespace DisplayManagerCore
{
    /// <summary>
    /// DisplayManager class to manage displays and their settings.
    /// Handles display discovery, eventing, settings, and firmware updates.
    /// </summary>
    public class DisplayManager : IDisplayManager, IDisposable
    {
        /// <summary>
        /// Guards _displays. Changes to its entries need the write lock, and everything else needs
        /// at least the read lock.
        /// </summary>
        private readonly ReaderWriterLockSlim _lock;

        /// <summary>
        /// Dictionary containing all the displays connected to the system.
        /// </summary>
        protected readonly Dictionary<string, IDisplay> _displays;

        /// <summary>
        /// Display controls instance.
        /// </summary>
        protected IDisplayControls _displayControls;

        /// <summary>
        /// The thread that runs the application for the DisplayControls.
        /// This is where the event handling happens.
        /// </summary>
        private Thread _appThread;

        /// <summary>
        /// The thread that monitors the foreground window changes.
        /// </summary>
        private Thread _foregroundWatcherThread;

        /// <summary>
        /// The foreground monitor instance that monitors the foreground window changes.
        /// </summary>
        private TalneRelForegroundMonitor _foregroundMonitor;

        /// <summary>
        /// Application context running the message loop for display control events.
        /// </summary>
        private EventWindowReceiver _eventWindowReceiver;

        /// <summary>
        /// Indicates if the instance has been disposed.
        /// </summary>
        private bool disposed = false;

        /// <summary>
        /// Used to handle firmware update events for monitors.
        /// </summary>
        protected IFirmwareUpdateHandler _firmwareUpdateHandler;

        /// <summary>
        /// Used to handle display cameras events and state.
        /// </summary>
        protected IDisplayCamerasHandler _camerasHandler;

        /// <summary>
        /// Event raised when the display manager detects a change in the state of a display device.
        /// This event allows subscribers to react to changes such as display connection, disconnection, or other device state updates.
        /// The event provides a <see cref="CallbackEvent"/> object, which encapsulates information about the event.
        /// </summary>
        public event Action<CallbackEvent> EventHandler;

        /// <summary>
        /// Delay in milliseconds used to batch and process display change events.
        /// </summary>
        private readonly int _stateEventProcessingDelay;

        /// <summary>
        /// Default state event processing delay in milliseconds.
        /// </summary>
        private const int _defaultStateEventProcessingDelay = 5000;       // 5 seconds

        /// <summary>
        /// Event handler for deferred processing of display change events.
        /// </summary>
        private readonly DeferredEventHandler<DeviceStateChangeEvent> _displayEventHandler;

        /// <summary>
        /// Cancellation token source to signal shutdown to background tasks and sync threads.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;

        /// <summary>
        /// Initializes a new <see cref="DisplayManager"/> instance with default settings.
        /// </summary>
        /// <remarks>
        /// This constructor creates a DisplayManager using the default <see
        /// cref="DisplayControls"/> configuration and does not specify a custom state event processing delay.
        /// </remarks>
        public DisplayManager() : this(new DisplayControls(null), null) { }

        /// <summary>
        /// Number of readiness checks per display during enumeration.
        /// </summary>
        private readonly int _maxRetryCount = 2;
        /// <summary>
        /// Pause between readiness checks. It is cut short when the token is cancelled.
        /// </summary>
        private readonly int _retryDelayMs = 500;

        /// <summary>
        /// Initializes a new instance of the <see cref="DisplayManager"/> class.
        /// </summary>
        /// <param name="displayControls">The display controls interface to use for all display operations.</param>
        /// <param name="stateEventProcessingDelay">Optional delay in milliseconds for batching and processing display change events (default: 5000 ms).</param>
        /// <exception cref="ArgumentNullException">Thrown if <paramref name="displayControls"/> is null.</exception>
        public DisplayManager(IDisplayControls displayControls, int? stateEventProcessingDelay)
        {
            // The token source must exist before the deferred handler, which takes its token.
            _cancellationTokenSource = new CancellationTokenSource();
            // A null delay means 5000 ms. The same value is also used as the wait in
            // RefreshDisplays.
            _stateEventProcessingDelay = stateEventProcessingDelay ?? _defaultStateEventProcessingDelay;
            _displayEventHandler = new DeferredEventHandler<DeviceStateChangeEvent>(_stateEventProcessingDelay, IsDeviceChangeEventReadyForProcess, ProcessDeviceChangeEvent, _cancellationTokenSource.Token);
            _lock = new ReaderWriterLockSlim();
            _displays = new Dictionary<string, IDisplay>();

            _displayControls = displayControls ?? throw new ArgumentNullException(nameof(displayControls), "Display controls cannot be null.");

            // Setup and enumeration failures are logged, not thrown, so a constructed instance may
            // be only partly set up or have no displays.
            try
            {
                Setup();
                Initialize();
            }
            catch (Exception ex)
            {
                Log.Error("Exception during DisplayManager initialization: " + ex.Message);
            }
        }

        /// <summary>
        /// Disposes managed and unmanaged resources held by the DisplayManager.
        /// </summary>
        /// <param name="disposing">True if called from Dispose, false if from finalizer.</param>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    Log.Information("Disposing DisplayManager...");

                    // Cancel first, so retry waits in IsDisplayReady and the deferred handler stop
                    // before the lock is taken.
                    _cancellationTokenSource.Cancel();

                    // The write lock waits for any reader, such as a running setting call, to
                    // finish before displays and handlers are torn down.
                    using (new ReaderWriterLockScope(_lock, ReaderWriterLockScope.LockType.Write))
                    {
                        RemoveAllDisplays();
                        TearDown();
                    }

                    _displayEventHandler.Dispose();
                    // The lock is disposed here, so any call that takes it after Dispose fails.
                    _lock.Dispose();
                    _cancellationTokenSource.Dispose();

                    Log.Information("DisplayManager disposed.");
                }

                // A second Dispose does nothing.
                disposed = true;
            }
        }

        /// <summary>
        /// Disposes the DisplayManager and all managed resources.
        /// </summary>
        public virtual void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Initializes the displays and their settings.
        /// </summary>
        /// <returns>True if at least one display was found and initialized; otherwise, false.</returns>
        private bool Initialize()
        {
            Log.Information("DisplayManager initializing...");
            using (new ReaderWriterLockScope(_lock, ReaderWriterLockScope.LockType.Write))
            {
                // Enumerate and initialize displays
                var displayInfos = EnumerateDisplays();

                if (displayInfos == null || displayInfos.Count == 0)
                {
                    Log.Information("No displays found during initialization.");
                    return false;
                }

                foreach (var monitorInfo in displayInfos)
                {
                    // The first display with a given serial number wins, and later ones are
                    // skipped.
                    if (_displays.ContainsKey(monitorInfo.SerialNumber))
                    {
                        Log.Warning($"Duplicate display with serial number {monitorInfo.SerialNumber} found during initialization. Skipping.");
                        continue;
                    }

                    var display = CreateDisplay(monitorInfo);

                    if (display == null)
                    {
                        Log.Warning($"Display {monitorInfo.SerialNumber} is not supported.");
                        continue;
                    }

                    _displays.Add(monitorInfo.SerialNumber, display);
                }
            }

            Log.Information("DisplayManager initialization done.");

            // True even when every enumerated display was skipped as unsupported.
            return true;
        }

        /// <summary>
        /// Initialize displays and attach events.
        /// Should be called after the DisplayManager is constructed and events are subscribed.
        /// </summary>
        public void Init()
        {
            // The constructor enumerates displays before anyone can subscribe. This replays attach
            // events once subscribers exist, on a thread-pool thread, so it returns before any
            // event is raised.
            Task.Run(() =>
            {
                using (new ReaderWriterLockScope(_lock, ReaderWriterLockScope.LockType.Read))
                {
                    AttachAllDisplays();
                }
            });
        }

        /// <summary>
        /// Enumerates all connected displays and their details, including serial number and manufacturer.
        /// </summary>
        /// <returns>List of MonitorInfo for all enumerated displays.</returns>
        private List<MonitorInfo> EnumerateDisplays()
        {
            try
            {
                var start = DateTime.Now;

                // Get basic info for all displays.
                // Low overhead operation.
                var displaysInfo = _displayControls.GetDisplaysWithDetails();

                if (displaysInfo == null)
                {
                    Log.Warning("No display information returned from GetDisplaysWithDetails().");
                    return null;
                }

                var first = DateTime.Now;

                // Displays that are unsupported or fail the readiness check are only logged here.
                // They stay in the returned list, and CreateDisplay filters manufacturers again.
                foreach (var displayInfo in displaysInfo)
                {
                    if (!Defines.DisplayVendorIdDefines.IsManufacturerSupported(displayInfo.Manufacturer))
                    {
                        Log.Warning($"Manufacturer {displayInfo.Manufacturer} is not supported for display {displayInfo.SerialNumber}.");
                        continue;
                    }

                    // Fill VCP-based details.
                    _displayControls.FillVCPBasedDetails(displayInfo.SerialNumber);

                    if (!IsDisplayReady(displayInfo.SerialNumber, _maxRetryCount))
                    {
                        Log.Warning($"Display {displayInfo.SerialNumber} is not ready after retries. Skipping further details fetch.");
                        continue;
                    }
                }

                var second = DateTime.Now;

                // The first term is the GetDisplaysWithDetails time, and the second is the VCP
                // fill plus readiness checks for all displays.
                Log.Information($"Enumerated {displaysInfo.Count} displays in {(second - start).TotalMilliseconds} ms ({(first - start).TotalMilliseconds} + {(second - first).TotalMilliseconds})");

                return displaysInfo;
            }
            catch (Exception ex)
            {
                Log.Error("Exception in EnumerateDisplays: " + ex.Message);
                return null;
            }
        }

        private bool IsDisplayReady(string serialNumber, int retryCount)
        {
            // A do-while, so the display is checked at least once even when retryCount is 0. With
            // retryCount 2 and 500 ms, two checks are made and the worst case is about 1000 ms of
            // waiting.
            var attempt = 0;
            do
            {
                if (_displayControls.IsDisplayReady(serialNumber))
                {
                    Log.Information($"Display {serialNumber} is ready.");
                    return true;
                }

                Log.Information($"Display {serialNumber} not ready. Retrying {attempt + 1}/{retryCount}...");
                // Waits on the cancellation handle instead of sleeping, so Dispose ends the wait
                // at once and the loop condition then stops further retries.
                _cancellationTokenSource.Token.WaitHandle.WaitOne(_retryDelayMs);

                attempt++;
            }
            while (attempt < retryCount && !_cancellationTokenSource.Token.IsCancellationRequested);

            return false;
        }

        /// <summary>
        /// Sets up display controls, firmware update handler, cameras handler, and foreground watcher.
        /// </summary>
        private void Setup()
        {
            SetupDisplayControls();
            SetupFirmwareUpdateHandler();
            SetupCamerasHandler();
            SetupForegroundWatcher();
        }

        /// <summary>
        /// Tears down foreground watcher, cameras handler, firmware update handler, and display controls.
        /// </summary>
        private void TearDown()
        {
            // Reverse of Setup. The display controls go last because the cameras and firmware
            // handlers were built on them.
            TearDownForegroundWatcher();
            TearDownCamerasHandler();
            TearDownFirmwareUpdateHandler();
            TearDownDisplayControls();
        }

        /// <summary>
        /// Sets up the foreground watcher for monitoring foreground window changes.
        /// </summary>
        protected virtual void SetupForegroundWatcher()
        {
            _foregroundMonitor = new TalneRelForegroundMonitor();
            _foregroundWatcherThread = new Thread(_foregroundMonitor.Run)
            {
                Name = "ForegroundWatcher",
                IsBackground = true
            };
            // The foreground monitor runs on its own STA thread. As a background thread, it does
            // not keep the process alive.
            _foregroundWatcherThread.SetApartmentState(ApartmentState.STA);
            _foregroundWatcherThread.Start();

            Log.Information("ForegroundWatcher thread started.");
        }

        protected virtual void TearDownForegroundWatcher()
        {
            Log.Information("Tearing down ForegroundWatcher...");
            _foregroundMonitor?.Dispose();

            if (_foregroundWatcherThread?.IsAlive == true)
            {
                // Bounded so Dispose cannot hang on the watcher. After 3 s the thread is abandoned
                // with a warning.
                if (!_foregroundWatcherThread.Join(TimeSpan.FromSeconds(3)))
                {
                    Log.Warning("ForegroundWatcher thread did not stop within timeout.");
                }
            }

            _foregroundMonitor = null;
            _foregroundWatcherThread = null;
        }

        protected virtual void SetupDisplayControls()
        {
            Log.Information("Setting up DisplayControls...");
            _displayControls.Initialize("");

            // The receiver is created on this thread so its message loop runs here. Device and
            // mode-change handlers are attached before the loop starts.
            _appThread = new Thread(() =>
            {
                Log.Information($"Thread name: {Thread.CurrentThread.Name} started. DisplayControls event handling.");

                _eventWindowReceiver = new EventWindowReceiver();
                System.Windows.Forms.Application.Run(_eventWindowReceiver);    // ExitThread on the receiver will exit this thread.

                Log.Information($"Thread name: {Thread.CurrentThread.Name} ended.");
            })
            {
                Name = "MessageEvents",
                IsBackground = true
            };

            _displayControls.WindowHandler.DeviceChanged += OnDeviceChanged;
            _displayControls.WindowHandler.DisplayModeChanged += OnDisplayModeChanged;

            _appThread.Start();
        }
        protected virtual void TearDownDisplayControls()
        {
            if (_displayControls == null)
            {
                Log.Warning($"DisplayControls isn't setup.");
                return;
            }

            Log.Information("Tearing down DisplayControls...");
            _displayControls.WindowHandler.DeviceChanged -= OnDeviceChanged;
            _displayControls.WindowHandler.DisplayModeChanged -= OnDisplayModeChanged;

            // Exit the message loop
            _eventWindowReceiver?.ExitThread();

            if (_appThread != null && _appThread.IsAlive)
            {
                // Joins without a timeout, so teardown waits until the message loop has exited.
                _appThread.Join();
            }

            _displayControls?.DeInitialize();
        }

        protected virtual void SetupFirmwareUpdateHandler()
        {
            Log.Information("Setting up FirmwareUpdateHandler...");
            // The handler gets the same dictionary instance, not a copy, so it sees displays added
            // and removed later.
            _firmwareUpdateHandler = new FirmwareUpdateHandler(_displays);
            _firmwareUpdateHandler.UpdateCallback += HandleFirmwareUpdateEvent;
            FirmwareUpdateMonitor.Initialize(_displayControls, OnFirmwareUpdateAvailable, null);
        }

        protected virtual void TearDownFirmwareUpdateHandler()
        {
            Log.Information("Tearing down FirmwareUpdateHandler...");

            if (_firmwareUpdateHandler != null)
            {
                _firmwareUpdateHandler.UpdateCallback -= HandleFirmwareUpdateEvent;
                _firmwareUpdateHandler.Dispose();
            }

            FirmwareUpdateMonitor.Dispose();
        }

        protected virtual void SetupCamerasHandler()
        {
            Log.Information("Setting up CamerasHandler...");
            // Built on the shared display controls. Every Display gets this same handler from
            // CreateDisplay.
            _camerasHandler = new DisplayCamerasHandler(_displayControls);
        }

        protected virtual void TearDownCamerasHandler()
        {
            Log.Information("Tearing down CamerasHandler...");

            _camerasHandler?.Dispose();
            _camerasHandler = null;
        }

        /// <summary>
        /// Creates a new Display instance for the specified supported monitor.
        /// </summary>
        /// <param name="info">The monitor info to create the display for.</param>
        /// <returns>The created Display instance or null if manufacturer is not supported.</returns>
        protected IDisplay CreateDisplay(MonitorInfo info)
        {
            if (!Defines.DisplayVendorIdDefines.IsManufacturerSupported(info.Manufacturer))
            {
                Log.Warning($"Manufacturer {info.Manufacturer} is not supported for display {info.SerialNumber}.");
                return null;
            }

            // Each display is created with every FeatureName value. The update callback is
            // attached before the instance is stored.
            return new Display(info, _displayControls, _camerasHandler, Enum.GetValues(typeof(Defines.FeatureName)).Cast<Defines.FeatureName>().ToList())
            {
                FeatureUpdateEvent = OnFeatureValueUpdate,
            };
        }

        /// <summary>
        /// Returns a list of all displays managed by this manager.
        /// </summary>
        /// <returns>List of DisplayInfo for all displays.</returns>
        public List<DisplayInfo> GetDisplays()
        {
            // Returns fresh info objects, so callers never hold references into _displays.
            using (new ReaderWriterLockScope(_lock, ReaderWriterLockScope.LockType.Read))
            {
                var displayList = new List<DisplayInfo>();

                foreach (var displayPair in _displays)
                {
                    displayList.Add(displayPair.Value.CreateInfo());
                }

                return displayList;
            }
        }

        /// <summary>
        /// Gets a new display that is not already managed by this manager.
        /// </summary>
        /// <param name="displaysInfos">The list of monitor infos to compare against.</param>
        /// <returns>The serial number of the new display, or null if none found.</returns>
        private string GetNewDisplay(List<MonitorInfo> displaysInfos)
        {
            // An empty list is treated like null here. GetRemovedDisplay, by contrast, treats an
            // empty list as every display being removed.
            if (displaysInfos == null || displaysInfos.Count == 0)
            {
                Log.Warning("No display information passed into GetNewDisplay.");
                return null;
            }

            try
            {
                string serialNumber = null;

                foreach (var displayInfo in displaysInfos)
                {
                    // Only the first unmanaged, supported display is added per call. The caller
                    // loops to add the rest.
                    if (!_displays.ContainsKey(displayInfo.SerialNumber))
                    {
                        var display = CreateDisplay(displayInfo);

                        if (display == null)
                        {
                            Log.Warning($"Display {displayInfo.SerialNumber} is not supported.");
                            continue;
                        }

                        _displays.Add(displayInfo.SerialNumber, display);
                        Log.Information("New Display added: " + displayInfo.SerialNumber);
                        serialNumber = displayInfo.SerialNumber;
                        break;
                    }
                }

                return serialNumber;
            }
            catch (Exception ex)
            {
                Log.Error("Exception in GetNewDisplay: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Gets a display that is removed and is not present in the enumerated list of displays info.
        /// </summary>
        /// <param name="displaysInfos">Enumerated list of present monitor infos.</param>
        /// <returns>Removed serial number or null if none found.</returns>
        private string GetRemovedDisplay(List<MonitorInfo> displaysInfos)
        {
            if (displaysInfos == null)
            {
                Log.Warning("Null display information passed into GetRemovedDisplay.");
                return null;
            }

            try
            {
                string serialNumber = null;

                foreach (var display in _displays)
                {
                    // Removing from the dictionary while enumerating it invalidates the
                    // enumerator, so the loop must break right after the Remove. The caller calls
                    // again until null comes back, so one display goes per call.
                    if (!displaysInfos.Any(d => d.SerialNumber == display.Key))
                    {
                        serialNumber = display.Key;
                        display.Value.Dispose();
                        _displays.Remove(display.Key);
                        Log.Information("Display " + serialNumber + " removed.");
                        break;
                    }
                }

                return serialNumber;
            }
            catch (Exception ex)
            {
                Log.Error("Exception in GetRemovedDisplay: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Retrieves the settings of a display by its serial number.
        /// </summary>
        /// <param name="serialNumber">The serial number of the display.</param>
        /// <returns>List of DisplaySetting or null if not found.</returns>
        public List<DisplaySetting> GetDisplaySettings(string serialNumber)
        {
            using (new ReaderWriterLockScope(_lock, ReaderWriterLockScope.LockType.Read))
            {
                // A null serialNumber makes the Dictionary lookup throw ArgumentNullException.
                // Unknown serials return null.
                if (!_displays.TryGetValue(serialNumber, out var display))
                {
                    return null;
                }

                return display.GetSettings();
            }
        }

        /// <summary>
        /// Retrieves a specific setting from a display by its serial number and setting name.
        /// </summary>
        /// <param name="serialNumber">The serial number of the display.</param>
        /// <param name="name">The name of the setting to retrieve.</param>
        /// <returns>The DisplaySetting or null if not found.</returns>
        public DisplaySetting GetDisplaySetting(string serialNumber, string name)
        {
            using (new ReaderWriterLockScope(_lock, ReaderWriterLockScope.LockType.Read))
            {
                if (!_displays.TryGetValue(serialNumber, out var display))
                {
                    return null;
                }

                return display.GetSetting(name);
            }
        }

        /// <summary>
        /// Sets a specific setting on a display by its serial number and setting name.
        /// </summary>
        /// <param name="serialNumber">The serial number of the display.</param>
        /// <param name="name">The name of the setting to set.</param>
        /// <param name="value">The new value for the setting.</param>
        /// <returns>True if the setting was set successfully, false otherwise.</returns>
        public bool SetDisplaySetting(string serialNumber, string name, object value)
        {
            // A read lock is enough because only the dictionary lookup is protected. Calls to
            // different or the same display may run concurrently.
            using (new ReaderWriterLockScope(_lock, ReaderWriterLockScope.LockType.Read))
            {
                if (!_displays.TryGetValue(serialNumber, out var display))
                {
                    Log.Error($"No display found with serial number '{serialNumber}'.");
                    return false;
                }

                if (!display.SetSetting(name, value))
                {
                    Log.Error($"Failed to set display setting '{name}' with value '{value}' for display '{serialNumber}'.");
                    return false;
                }

                Log.Information($"Display setting '{name}' set to '{value}' for display '{serialNumber}'.");
                return true;
            }
        }

        /// <summary>
        /// Detaches all displays by sending EVENT_DETACHED.
        /// </summary>
        private void DetachAllDisplays()
        {
            // The caller must hold the lock. Subscribers run on the calling thread while it is
            // held.
            foreach (var display in _displays)
            {
                var callbackEvent = new CallbackEvent
                {
                    Command = CallBackCommand.EVENT_DETACHED,
                    DeviceId = display.Key
                };

                EventHandler?.Invoke(callbackEvent);
            }
        }

        /// <summary>
        /// Attaches all displays by sending EVENT_ATTACHED.
        /// </summary>
        private void AttachAllDisplays()
        {
            foreach (var monitor in _displays)
            {
                var callbackEvent = new CallbackEvent
                {
                    Command = CallBackCommand.EVENT_ATTACHED,
                    DeviceId = monitor.Key,
                    DisplayInfo = monitor.Value.CreateInfo()
                };

                EventHandler?.Invoke(callbackEvent);
            }
        }

        /// <summary>
        /// Processes display updates based on the provided list of monitor information.
        /// </summary>
        /// <param name="monitorInfos">The list of monitor information to process.</param>
        private void ProcessDisplayUpdates(List<MonitorInfo> monitorInfos)
        {
            // Removals run before additions, and each helper changes at most one entry per call.
            // The loops repeat until nothing is left to change. Duplicate serial numbers in
            // monitorInfos are already in _displays by their second turn, so they are skipped.
            while (true)
            {
                var serialNumber = GetRemovedDisplay(monitorInfos);
                // GetRemovedDisplay also returns null when monitorInfos is null or it throws, so a
                // failed enumeration ends this loop and no display is removed.
                if (string.IsNullOrEmpty(serialNumber))
                {
                    Log.Information("No more display to remove.");
                    break;
                }

                Log.Information("Display removed: " + serialNumber);
            }

            while (true)
            {
                var serialNumber = GetNewDisplay(monitorInfos);
                // Unsupported monitors are skipped inside GetNewDisplay, so null only comes back
                // once every supported serial is managed or an exception was caught. That keeps
                // this loop finite.
                if (serialNumber == null)
                {
                    Log.Information("No more new display found.");
                    break;
                }

                Log.Information("New display added: " + serialNumber);
            }
        }

        public void ProcessDeviceChangeEvent(DeviceStateChangeEvent displayEvent)
        {
            try
            {
                Log.Information($"Processing change event for {displayEvent.Type}");

                switch (displayEvent.Type)
                {
                    case DeviceType.Monitor:
                        // The write lock keeps setting and query calls out while _displays is
                        // rebuilt. EventHandler subscribers are invoked while this lock is still
                        // held.
                        using (new ReaderWriterLockScope(_lock, ReaderWriterLockScope.LockType.Write))
                        {
                            // Disable all monitor sync
                            OSDSyncManager.DisableAll();

                            // Enumerate and initialize displays
                            var displayInfos = EnumerateDisplays();

                            // On a null result the display set is left unchanged and no attach
                            // events are sent.
                            if (displayInfos == null)
                            {
                                Log.Warning("No display information returned from EnumerateDisplays after device change event.");
                                return;
                            }

                            // Process display updates
                            ProcessDisplayUpdates(displayInfos);

                            // Enable all monitor sync
                            OSDSyncManager.EnableAll();

                            // Attach events go out for all displays, not only the new ones, to
                            // pair with the detach-all sent from OnDeviceChanged.
                            AttachAllDisplays();
                        }

                        break;
                    default:
                        // Covers camera and any other non-monitor events. No lock is taken because
                        // _displays is not touched.
                        _camerasHandler?.RefreshCamerasList();
                        break;
                }
            }
            catch (Exception ex)
            {
                Log.Error("Exception in ProcessDeviceChangeEvent: " + ex.Message);
            }
        }

        /// <summary>
        /// Check if the device change event is ready for processing based on the elapsed time since the event.
        /// </summary>
        /// <param name="displayEvent">Device change event to validate.</param>
        /// <param name="eventTime">Time when event was added to deferred event handler.</param>
        /// <returns><c>true</c> when deferred state event processing time hase expired, <c>false</c> otherwise</returns>
        public bool IsDeviceChangeEventReadyForProcess(DeviceStateChangeEvent displayEvent, DateTime eventTime)
        {
            // With the default 5000 ms, an event added at time t becomes ready at t + 5000 ms or
            // later. Device events that arrive in between are folded into one enumeration.
            return (DateTime.Now - eventTime).TotalMilliseconds >= _stateEventProcessingDelay;
        }

        /// <summary>
        /// Handles display change events (connect/disconnect).
        /// </summary>
        /// <param name="deviceType">The type of device that changed.</param>
        /// <param name="connectionStatus">The connection status.</param>
        public void OnDeviceChanged(DeviceType deviceType, ConnectionStatus connectionStatus)
        {
            Log.Information($"Device change detected: {deviceType} - {connectionStatus}");

            // While flashing, the monitor drops off and reappears. Those events are ignored here
            // because HandleFirmwareUpdateEvent runs RefreshDisplays once the update completes.
            if (_firmwareUpdateHandler?.IsFirmwareUpdateInProgress() == true)
            {
                Log.Information("Ignoring device change event as firmware update is in progress.");
                return;
            }

            var currentConnectionStatus = connectionStatus;
            switch (deviceType)
            {
                case DeviceType.Monitor:
                    // A connect cancels any queued disconnect. A disconnect is dropped while a
                    // connect is queued. When both arrive within the delay window, the queue holds
                    // the connect, which leads to a full re-enumeration anyway.
                    if (connectionStatus == ConnectionStatus.Connected)
                    {
                        // Cancel any pending disconnect event for this device type.
                        _displayEventHandler.RemoveEvent(new DeviceStateChangeEvent(deviceType, ConnectionStatus.Disconnected));
                    }
                    else if (_displayEventHandler.HasEvent(new DeviceStateChangeEvent(deviceType, ConnectionStatus.Connected)))
                    {
                        Log.Information($"Ignoring disconnect event for {deviceType} as a connect event is already pending.");
                        return;
                    }
                    
                    // Detach all displays, since we are not sure about the affected monitor during the disconnect.
                    using (new ReaderWriterLockScope(_lock, ReaderWriterLockScope.LockType.Read))
                    {
                        DetachAllDisplays();
                    }
                    break;
                case DeviceType.Camera:
                    // Camera events are always queued as Connected. The default branch of
                    // ProcessDeviceChangeEvent refreshes the camera list whatever the real status
                    // was.
                    currentConnectionStatus = ConnectionStatus.Connected;
                    break;
                default:
                    break;
            }

            _displayEventHandler.AddEvent(new DeviceStateChangeEvent(deviceType, currentConnectionStatus));
        }

        /// <summary>
        /// Handles display setting changes reported by the OSD sync manager.
        /// </summary>
        /// <param name="serialNumber">Serial number of the display</param>
        /// <param name="setting">The updated setting</param>
        public void OnFeatureValueUpdate(string serialNumber, DisplaySetting setting)
        {
            var e = new CallbackEvent
            {
                Command = CallBackCommand.EVENT_SETTING_UPDATE,
                DeviceId = serialNumber,
                DisplaySetting = setting        // Different instance
            };

            EventHandler?.Invoke(e);
        }

        /// <summary>
        /// Removes all displays from management, disposing them and clearing the list.
        /// </summary>
        private void RemoveAllDisplays()
        {
            foreach (var display in _displays.Values)
            {
                display.Dispose();
            }

            _displays.Clear();

            Log.Information("Removed all displays.");
        }

        /// <summary>
        /// Refreshes all displays: sends detach events, re-initializes, and sends attach events.
        /// Optionally waits for settings to be fetched.
        /// </summary>
        /// <param name="shouldWaitForGetSettings">If true, waits for settings fetch completion.</param>
        /// <returns>True if refresh was successful.</returns>
        public bool RefreshDisplays(bool shouldWaitForGetSettings = true)
        {
            using (new ReaderWriterLockScope(_lock, ReaderWriterLockScope.LockType.Write))
            {
                Log.Information("Sending detach events for all displays");

                // Detach events must go out before RemoveAllDisplays, because detach reads the
                // serial numbers from _displays.
                DetachAllDisplays();
                RemoveAllDisplays();

                // If EnumerateDisplays returns null, both helpers return null at once and the
                // manager is left with no displays.
                ProcessDisplayUpdates(EnumerateDisplays());

                _camerasHandler?.RefreshCamerasList();

                Log.Information("Sending attach events for all enumerated displays");

                AttachAllDisplays();
            }

            // The waits run under a read lock only, so other readers are not blocked. With the
            // default delay, the fixed pause alone adds 5000 ms on top of the per-display waits.
            if (shouldWaitForGetSettings)
            {
                // Wait for all displays to complete their GetSettings request
                using (new ReaderWriterLockScope(_lock, ReaderWriterLockScope.LockType.Read))
                {
                    foreach (var display in _displays.Values)
                    {
                        display.WaitForGetSettingsRequest(_stateEventProcessingDelay);
                    }
                }

                // Wait for side display tag/label retrieval.
                // Not an efficient to send events for getting labels for each display.
                Task.Delay(_stateEventProcessingDelay).Wait();
            }

            // Always true, whatever the enumeration found.
            return true;
        }

        /// <summary>
        /// Process the firmware update request and send the appropriate callback events.
        /// </summary>
        /// <param name="serialNumber">Serial number of the display</param>
        /// <param name="firmwareUpdateStarted"><c>true</c> when firmware update is started, <c>false</c> otherwise.</param>
        /// <param name="status"><c>true</c> when firmware update is successful, <c>false</c> otherwise.</param>
        public void HandleFirmwareUpdateEvent(string serialNumber, bool firmwareUpdateStarted, bool status)
        {
            // Only the serial number is checked here. An unknown one is logged and the OSD sync
            // and monitor states are left unchanged.
            if (!_displays.ContainsKey(serialNumber))
            {
                Log.Error($"No display found with serial number '{serialNumber}'.");
                return;
            }

            if (firmwareUpdateStarted)
            {
                // OSD sync and the availability monitor stay disabled for the whole update. They
                // are re-enabled only on the completion branch below.
                OSDSyncManager.DisableAll();
                FirmwareUpdateMonitor.Disable();
                EventHandler?.Invoke(new CallbackEvent
                {
                    Command = CallBackCommand.EVENT_FIRMWARE_UPDATE_STARTED,
                    DeviceId = serialNumber,
                });
            }
            else
            {
                // The displays are rebuilt before the completed event is raised, so subscribers
                // handling it see the post-update display set. With the default argument this call
                // blocks the callback for the settings waits plus the fixed delay.
                RefreshDisplays();
                EventHandler?.Invoke(new CallbackEvent
                {
                    Command = CallBackCommand.EVENT_FIRMWARE_UPDATE_COMPLETED,
                    DeviceId = serialNumber,
                    Success = status,
                });
                OSDSyncManager.EnableAll();
                FirmwareUpdateMonitor.Enable();
            }
        }

        /// <summary>
        /// Handles firmware update available event and sends the appropriate callback event.
        /// </summary>
        /// <param name="serialNumber">Serial number of the display</param>
        /// <param name="version">Available firmware version</param>
        public void OnFirmwareUpdateAvailable(string serialNumber, string version)
        {
            Log.Information($"Firmware update available for display {serialNumber}: {version}");

            EventHandler?.Invoke(new CallbackEvent
            {
                Command = CallBackCommand.EVENT_FIRMWARE_UPDATE_AVAILABLE,
                DeviceId = serialNumber,
                FirmwareVersion = version
            });
        }

        /// <summary>
        /// Handles display mode changes (e.g., duplicate vs. extend).
        /// </summary>
        private void OnDisplayModeChanged()
        {
            Log.Information("Display mode changed");
        }

        /// <summary>
        /// Checks for firmware update availability for a specific display.
        /// Be aware that this call is BLOCKING for about 5-6 seconds.
        /// </summary>
        /// <param name="serialNumber">The serial number of the display.</param>
        /// <param name="firmwareVersion">Output: the current firmware version.</param>
        /// <returns>True if an update is available; otherwise, false.</returns>
        public bool CheckFirmwareUpdateAvailability(string serialNumber, out string firmwareVersion)
        {
            firmwareVersion = string.Empty;

            // The read lock is held for the whole 5-6 s check, so write-lock paths such as
            // device-change processing wait until it returns.
            using (new ReaderWriterLockScope(_lock, ReaderWriterLockScope.LockType.Read))
            {
                if (!_displays.ContainsKey(serialNumber))
                {
                    Log.Error($"No display found with serial number '{serialNumber}'.");
                    return false;
                }

                return FirmwareUpdateMonitor.IsFirmwareUpdateAvailable(serialNumber, out firmwareVersion);
            }
        }

        /// <summary>
        /// Executes a firmware update for the specified display.
        /// Be aware that this call is BLOCKING until the firmware update is completed.
        /// </summary>
        /// <param name="serialNumber">The serial number of the display.</param>
        /// <returns>True if the update was successful; otherwise, false.</returns>
        public bool ExecuteFirmwareUpdate(string serialNumber)
        {
            // The read lock is held until the update returns, so re-enumeration and
            // RefreshDisplays cannot take the write lock while flashing.
            using (new ReaderWriterLockScope(_lock, ReaderWriterLockScope.LockType.Read))
            {
                if (!_displays.ContainsKey(serialNumber))
                {
                    Log.Error($"No display found with serial number '{serialNumber}'.");
                    return false;
                }

                if (!_firmwareUpdateHandler.ExecuteFirmwareUpdate(_displayControls, serialNumber))
                {
                    Log.Error($"Firmware update failed for display '{serialNumber}'.");
                    return false;
                }
            }

            return true;
        }
    }
}
