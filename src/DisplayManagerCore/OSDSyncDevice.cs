using DisplayManagerCore.Utils;
using Serilog;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace DisplayManagerCore
{
    /// <summary>
    /// OSDSyncDevice periodically checks display features for changes and synchronizes them.
    /// </summary>
    public class OSDSyncDevice : IDisposable
    {
        /// <summary>
        /// Device ID or Serial Number of the monitor device.
        /// </summary>
        protected string _deviceId;

        /// <summary>
        /// List of supported feature to sync.
        /// </summary>
        protected List<object> _features;

        /// <summary>
        /// Thread dedicated to sync OSD settings.
        /// </summary>
        protected Thread _syncThread;

        /// <summary>
        /// Function called to check if the feature value has changed.
        /// </summary>
        /// <param name="feature"></param>
        /// <param name="value"></param>
        /// <returns><c>true</c> when feature value is changed, <c>false</c> otherwise</returns>
        public delegate bool CheckFeatureValueChangeDelegate(object feature, out object value);
        /// <summary>
        /// Called on the sync thread for each feature. While it is null, every check returns
        /// without touching the display.
        /// </summary>
        public CheckFeatureValueChangeDelegate CheckFeatureValueChange;

        /// <summary>
        /// Function called when feature value is changed.
        /// </summary>
        /// <param name="featureName">Name/code of the feature.</param>
        /// <param name="val">Changed value</param>
        /// <returns><c>true</c> when feature value is successfully updated in the application, <c>false</c> otherwise.</returns>
        public delegate bool FeatureValueChangedDelegate(object featureName, object val);
        /// <summary>
        /// Invoked only when the check reports a change, and its return value is not looked at
        /// here.
        /// </summary>
        public FeatureValueChangedDelegate FeatureValueChanged;

        /// <summary>
        /// Object for sync thread synchronization.
        /// Protects _syncThread and _cancellationTokenSource being modified at the same time from multiple threads.
        /// </summary>
        private object _threadStateLock;

        /// <summary>
        /// Stopwatch to track the duration of OSD sync activities.
        /// It is used to manage the cycle duration and ensure that the sync process does not exceed a predefined time limit.
        /// </summary>
        private Stopwatch _osdStopwatch;

        /// <summary>
        /// Cancellation token source to signal shutdown to the sync thread.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;

        /// <summary>
        /// Cycle duration defines how often the OSD checks and updates the monitor settings.
        /// </summary>
        protected int _cycleDurationMs;

        /// <summary>
        /// Indicates if the instance has been disposed.
        /// </summary>
        private bool disposed = false;

        /// <summary>
        /// Initializes a new instance of <see cref="OSDSyncDevice"/>.
        /// </summary>
        /// <param name="deviceId">Device ID or serial number of the display.</param>
        /// <param name="features">List of features on which OSD sync should work.</param>
        /// <exception cref="ArgumentNullException">Thrown when deviceId is null or empty.</exception>
        public OSDSyncDevice(string deviceId, List<object> features)
        {
            // An empty id is rejected too, with the same exception type as null.
            if (string.IsNullOrEmpty(deviceId))
            {
                throw new ArgumentNullException(nameof(deviceId), "Device Id cannot be null.");
            }

            _deviceId = deviceId;
            // A null list becomes empty, so the sync cycles have nothing to check.
            _features = features ?? new List<object>();
            _threadStateLock = new object();
            _osdStopwatch = new Stopwatch();
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    // Stop runs before the list is cleared, so the sync thread is asked to end
                    // first. After disposal the lock object is null, so Start and Stop must not be
                    // called again.
                    Stop();
                    _features.Clear();
                    _features = null;
                    _osdStopwatch = null;
                    _threadStateLock = null;
                    Log.Information($"OSDSyncDevice for {_deviceId} disposed.");
                }

                disposed = true;
            }
        }

        /// <summary>
        /// Disposes OSDSyncDevice.
        /// </summary>
        public virtual void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Start a thread to synchronize OSD settings for the monitor.
        /// </summary>
        /// <param name="osdCycleDurationMs">OSD cycle in millsec</param>
        /// <returns><c>true</c> on success, <c>false</c> otherwise</returns>
        public bool Start(int osdCycleDurationMs)
        {
            lock (_threadStateLock)
            {
                // There is one sync thread per instance; a thread that has already finished may be
                // replaced.
                if (_syncThread != null && _syncThread.IsAlive)
                {
                    Log.Warning($"OSDSync thread for {_deviceId} is already running.");
                    return false;
                }

                _cycleDurationMs = osdCycleDurationMs;

                // A fresh source is made on each start, since a cancelled source cannot be reset.
                _cancellationTokenSource = new CancellationTokenSource();

                _syncThread = new Thread(() =>
                {
                    Log.Information($"Thread Name: {Thread.CurrentThread.Name} started");
                    SyncOSDSettings();
                    Log.Information($"Thread Name: {Thread.CurrentThread.Name} ended");
                })
                {
                    // The thread runs in the background, so it does not keep the process alive at
                    // exit.
                    IsBackground = true,
                    Name = $"OSDSyncThread_{_deviceId}",
                };
                _syncThread.Priority = ThreadPriority.Lowest; // low priority: avoid blocking other systems
                _syncThread.Start();

                Log.Information($"Starting OSDSync thread for {_deviceId} with cycle duration {_cycleDurationMs} ms.");

                return true;
            }
        }

        public bool Stop()
        {
            lock (_threadStateLock)
            {
                if (_syncThread == null || !_syncThread.IsAlive)
                {
                    Log.Warning($"OSDSync thread for {_deviceId} is not running.");
                    return false;
                }

                // Cancelling wakes the thread's waits, and the join below gives it up to 5
                // seconds. If it is still running, the source is disposed anyway. The wait at the
                // end of its cycle then hits ObjectDisposedException, which ends the loop.
                _cancellationTokenSource?.Cancel();

                // Wait for the thread to finish gracefully
                if (!_syncThread.Join(TimeSpan.FromSeconds(5)))
                {
                    Log.Warning($"OSD sync thread for {_deviceId} did not stop within timeout.");
                }

                _syncThread = null;
                _cancellationTokenSource.Dispose();

                Log.Information($"OSDSync thread for {_deviceId} has been stopped.");
                return true;
            }
        }

        protected void SyncOSDSettings()
        {
            // The first check comes one full cycle after start. A cancel during this wait ends it
            // early.
            _cancellationTokenSource.Token.WaitHandle.WaitOne(_cycleDurationMs);
            // This is the floor on the pause between cycles, so an overrunning cycle never starts
            // the next one at once. Example: a 1000 ms cycle that took 950 ms waits 100 ms, and
            // one that took 300 ms waits 700 ms.
            int minimumInterCycleDelayMs = 100;
            bool tokenSourceDisposed = false;
            while (!_cancellationTokenSource.Token.IsCancellationRequested)
            {
                int remainderTimeMs = _cycleDurationMs;
                try
                {
                    // If processing throws, the full cycle length is waited instead.
                    remainderTimeMs = ProcessMonitorFeatureSet(_cycleDurationMs, _cancellationTokenSource.Token);
                }
                catch (ThreadInterruptedException)
                {
                    // Only an interrupt ends the loop. Any other error is logged, and the next
                    // cycle still runs.
                    Log.Warning("Polling thread interrupted for " + _deviceId + ".");
                    break;
                }
                catch (Exception ex)
                {
                    Log.Error("Error during polling for " + _deviceId + ": " + ex.Message);
                }
                finally
                {
                    try
                    {
                        _cancellationTokenSource.Token.WaitHandle.WaitOne(remainderTimeMs > minimumInterCycleDelayMs ? remainderTimeMs : minimumInterCycleDelayMs);
                    }
                    catch (ObjectDisposedException)
                    {
                        Log.Warning("OSDSync CancellationTokenSource disposed during inter-cycle wait for " + _deviceId + ". Exiting.");
                        tokenSourceDisposed = true;
                    }
                }

                if (tokenSourceDisposed)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Checks a single feature for changes and updates if necessary.
        /// </summary>
        /// <param name="feature"></param>
        private void CheckAndUpdateSetting(object feature)
        {
            try
            {
                if (CheckFeatureValueChange == null)
                {
                    return;
                }

                object val = null;

                // The gate is keyed per device and feature. A null token means the channel is held
                // elsewhere, and this feature is skipped until the next cycle instead of waited
                // for.
                using (var cmdToken = DisplayControlsGate.Acquire($"{_deviceId}/{feature}"))
                {
                    if (cmdToken == null)
                    {
                        Log.Warning($"DDC/CI channel busy for feature {feature} on device {_deviceId}, skipping.");
                        return;
                    }

                    if (CheckFeatureValueChange(feature, out val))
                    {
                        FeatureValueChanged?.Invoke(feature, val);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error($"Error checking feature value change for feature {feature} on device {_deviceId}: {ex.Message}");
                // The exception is rethrown so each caller decides. The cycle loop swallows
                // everything except ThreadInterruptedException.
                throw;
            }
        }

        /// <summary>
        /// Process the monitor feature set, checking for changes and updating if necessary.
        /// </summary>
        /// <param name="cycleDurationMs">OSD cycle in millsec.</param>
        /// <param name="token">Cancellation token</param>
        /// <returns>Remainder time in millsec.</returns>
        protected int ProcessMonitorFeatureSet(int cycleDurationMs, CancellationToken token)
        {
            _osdStopwatch.Reset();
            _osdStopwatch.Start();

            foreach (object feature in _features)
            {
                // Check if the cycle duration exceeded.
                // Check if the cancellation token is requested.
                if (_osdStopwatch.Elapsed.TotalMilliseconds >= cycleDurationMs || token.IsCancellationRequested)
                {
                    return 0;
                }

                try
                {
                    CheckAndUpdateSetting(feature);
                }
                catch (Exception ex) when (!(ex is ThreadInterruptedException))
                {
                    // Already logged in CheckAndUpdateSetting; continue with the next feature.
                }

                Thread.Yield(); // Allow other threads to run
            }

            // At this point, cycle is done & remainder time will be elapsed waiting for next cycle.
            return cycleDurationMs - (int)_osdStopwatch.Elapsed.TotalMilliseconds;
        }

        /// <summary>
        /// Re-check and update all display settings.
        /// </summary>
        public void RefreshDisplaySettings()
        {
            // Refresh all the features to reflect the latest state
            foreach (var feature in _features)
            {
                // This runs on the caller's thread, with no time limit, and may overlap the sync
                // thread. An error in one feature is logged and does not stop the rest.
                try
                {
                    CheckAndUpdateSetting(feature);
                }
                catch (Exception ex)
                {
                    Log.Error($"Error refreshing display settings for feature {feature} on device {_deviceId}: {ex.Message}");
                }
            }
        }
    }
}
