/*
 * Watches a set of display serial numbers on a low-priority background thread and, at a fixed
 * interval, asks the display controls whether each one has a firmware update, passing positive
 * results to a notification callback. Initialize must run first, because AddSerial ignores serials
 * until it has. Adding the first serial starts the thread, and removing the last one or disabling
 * stops it. Settings come from a parameter or a JSON settings file. The serial list, the thread
 * and the settings are static state shared by all callers and guarded by one lock.
 */
using Newtonsoft.Json.Linq;
using Serilog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace DisplayManagerCore.FirmwareUpdate
{
    /// <summary>
    /// A daily time-of-day window in which checks may run, plus the pause between passes, in
    /// milliseconds.
    /// </summary>
    public class TimeSpanData
    {
        public TimeSpan StartTime { get; set; }
        public TimeSpan EndTime { get; set; }
        public int CheckInterval { get; set; }
    };

    public class FirmwareUpdateMonitor
    {
        // private members
        private static bool _disabled = false;
        /// <summary>
        /// Checking counts as disabled if either the local flag set by Disable or the configuration
        /// flag is set, so Enable alone cannot turn it on while the configuration flag is set.
        /// </summary>
        private static bool _isDisabled => _disabled || DisplayManagerCore.Utils.LensDisplayManagerConfig.IsDisplayDFUDisabled;

        private static HP.ExternalDisplayControl.Interfaces.IDisplayControls _displayControls = null;
        private static Action<string, string> _notificationCallBack = null;
        private static List<string> _serials = new List<string>();

        private static Thread _fwthread = null;
        /// <summary>
        /// The default window, 0h to 24h, covers every time of day, so checks are never skipped by
        /// time. Passes run every 900000 ms.
        /// </summary>
        private static TimeSpanData _timeSpanData = new TimeSpanData()
        {
            StartTime = TimeSpan.Zero,
            EndTime = TimeSpan.FromHours(24),
            CheckInterval = 15 * 60 * 1000 // 15 min
        };
        private static CancellationTokenSource _cancellationTokenSource = null;
        /// <summary>
        /// Guards the serial list and is also taken for reads of the thread state and for the reset
        /// in Dispose.
        /// </summary>
        private static readonly object _serialsLock = new object();

        private static bool _initialized = false;

        /// <summary>
        /// Join runs before the lock is taken. The worker takes the same lock on each pass, so
        /// joining while holding it could block forever. Afterwards every static field returns to
        /// its starting value, so Initialize must be called again before serials are accepted.
        /// </summary>
        public static void Dispose()
        {
            if (IsRunning)
            {
                Log.Information("Disposing FirmwareUpdateMonitor: stopping firmware update monitoring thread.");
                _cancellationTokenSource?.Cancel();
                _fwthread.Join();
            }
            lock (_serialsLock)
            {
                _cancellationTokenSource?.Dispose();
                _cancellationTokenSource = null;
                _fwthread = null;
                _displayControls = null;
                _notificationCallBack = null;
                _serials.Clear();
                _disabled = false;
                _initialized = false;
                _timeSpanData = new TimeSpanData()
                {
                    StartTime = TimeSpan.Zero,
                    EndTime = TimeSpan.FromHours(24),
                    CheckInterval = 15 * 60 * 1000 // 15 min
                };
            }
        }

        /// <summary>
        /// Initializes the FirmwareUpdateMonitor with the provided display controls and notification callback.
        /// </summary>
        /// <param name="displayControls">The display controls instance.</param>
        /// <param name="notificationCB">The callback to notify when firmware updates are available.</param>
        /// <param name="timeSpanDataParam">Optional TimeSpanData to override the default settings.</param>
        public static void Initialize(HP.ExternalDisplayControl.Interfaces.IDisplayControls displayControls, Action<string, string> notificationCB, TimeSpanData timeSpanDataParam)
        {
            _displayControls = displayControls;
            _notificationCallBack = notificationCB;

            if (timeSpanDataParam != null)
            {
                _timeSpanData = timeSpanDataParam;
                Log.Information($"Firmware update check time data has been updated to {_timeSpanData} from param.");
            }
            else
            {
                var jsonStrDfu = ReadDfuConfigFile();
                if (ParseCheckIntervalParam(jsonStrDfu, out var timeSpanData))
                {
                    _timeSpanData = timeSpanData;
                    Log.Information($"Firmware update check time data has been updated to {_timeSpanData} from dfu config file.");
                }
            }

            _initialized = true;
        }

        /// <summary>
        /// A missing file yields an empty string, which ParseCheckIntervalParam rejects, so the
        /// defaults stay in place.
        /// </summary>
        private static string ReadDfuConfigFile()
        {
            var filePath = @"C:\ProgramData\Valnenex\DFU\dfuAutomaticUpdateSettings";
            if (!File.Exists(filePath))
            {
                Log.Warning("Settings file not found: " + filePath);
                return string.Empty;
            }

            var jsonContent = File.ReadAllText(filePath);
            return jsonContent;
        }

        /// <summary>
        /// Parses the JSON string to extract StartTime, EndTime, and CheckInterval.
        /// </summary>
        /// <param name="json">The JSON string containing the time span data.</param>
        /// <param name="timeSpanData">The output TimeSpanData object.</param>
        /// <returns>True if parsing is successful, otherwise false.</returns>
        public static bool ParseCheckIntervalParam(string json, out TimeSpanData timeSpanData)
        {
            // The out value is always non-null but stays zeroed on any failure. Callers should use
            // it only when the method returns true.
            timeSpanData = new TimeSpanData()
            {
                StartTime = TimeSpan.Zero,
                EndTime = TimeSpan.Zero,
                CheckInterval = 0
            };

            try
            {
                if (string.IsNullOrEmpty(json))
                {
                    Log.Warning("Empty JSON string provided to LoadDfuAutomaticUpdateSettings.");
                    return false;
                }

                // Malformed JSON makes Parse throw, and the catch below turns that into false. A
                // missing key casts to null, which TryParse rejects.
                var jsonObject = JObject.Parse(json);
                var startTimeStr = (string)jsonObject["StartTime"];
                var endTimeStr = (string)jsonObject["EndTime"];
                var checkIntervalStr = (string)jsonObject["CheckInterval"];

                if (!TimeSpan.TryParse(startTimeStr, out var startTime))
                {
                    Log.Warning("Invalid StartTime format in settings file: " + startTimeStr);
                    return false;
                }

                if (!TimeSpan.TryParse(endTimeStr, out var endTime))
                {
                    Log.Warning("Invalid EndTime format in settings file: " + endTimeStr);
                    return false;
                }

                if (!TimeSpan.TryParse(checkIntervalStr, out var checkInterval))
                {
                    Log.Warning("Invalid CheckInterval format in settings file: " + checkIntervalStr);
                    return false;
                }

                timeSpanData.StartTime = startTime;
                timeSpanData.EndTime = endTime;
                // CheckInterval is read as a TimeSpan string and stored in milliseconds:
                // "00:15:00" gives 900000. A span of more than about 24.8 days exceeds int range
                // when cast.
                timeSpanData.CheckInterval = (int)checkInterval.TotalMilliseconds;

                return true;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to read or parse DfuAutomaticUpdateSettings.");
                return false;
            }
        }

        /// <summary>
        /// Thread monitoring firmware updates.
        /// (This method is intended to be invoked from a separate thread.)
        /// </summary>
        private static void CheckFirmwareUpdate()
        {
            // Each pass checks every serial while holding the lock. Callbacks therefore run under
            // the lock, and AddSerial, RemoveSerial and IsRunning wait until the pass ends.
            while (!_cancellationTokenSource.IsCancellationRequested)
            {
                try
                {
                    // Querying firmware update availability.
                    lock (_serialsLock)
                    {
                        foreach (var serial in _serials)
                        {
                            if (IsFirmwareUpdateAvailable(serial, out var newFWVersion))
                            {
                                Log.Information($"Firmware update available for display {serial}: {newFWVersion}");
                                _notificationCallBack?.Invoke(serial, newFWVersion);
                            }
                            continue;
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    // Thread was canceled, exit gracefully.
                    Log.Information("Firmware update monitor thread was cancelled.");
                    continue;
                }
                catch (Exception ex)
                {
                    // Log other errors but continue monitoring.
                    Log.Error(ex, "Error during firmware update monitoring.");
                    continue;
                }
                finally
                {
                    // Runs after every pass, even a failed one. It sleeps for the interval but
                    // wakes at once when cancellation is signalled, so stopping does not wait out
                    // the full interval.
                    _cancellationTokenSource.Token.WaitHandle.WaitOne(_timeSpanData.CheckInterval);
                }
            }
        }

        /// <summary>
        /// Checks if a firmware update is available for the specified serial number.
        /// If so, outputs the new firmware version.
        /// </summary>
        public static bool IsFirmwareUpdateAvailable(string serialNumber, out string newFWVersion)
        {
            // get current time
            var currentTime = DateTime.Now.TimeOfDay;

            // Check if the current time is within the FW update time range.
            bool isInTimeRange;
            // Both ends are inclusive. With 17:00–05:00, a time of 23:00 is at or after the start
            // and counts as inside, while 12:00 meets neither test and is skipped.
            if (_timeSpanData.StartTime <= _timeSpanData.EndTime)
            {
                // Normal case: e.g., 9:00:00 to 17:00:00.
                isInTimeRange = (currentTime >= _timeSpanData.StartTime && currentTime <= _timeSpanData.EndTime);
            }
            else
            {
                // Overnight case: e.g., 17:00:00 to 5:00:00 next day.
                isInTimeRange = (currentTime >= _timeSpanData.StartTime || currentTime <= _timeSpanData.EndTime);
            }

            // If FW update is disabled, return false without querying.
            if (_isDisabled)
            {
                newFWVersion = null;
                Log.Warning($"Firmware update is disabled. Skipping check for {serialNumber}");
                return false;
            }

            // If the current time is not within the defined range, skip checking for updates.
            if (!isInTimeRange)
            {
                newFWVersion = null;
                Log.Information($"Current time {currentTime} is outside update window " +
                    $"({_timeSpanData.StartTime} - {_timeSpanData.EndTime}). Skipping firmware check for {serialNumber}.");
                return false;
            }

            // The reported version is always the literal "latest", not a value read from the
            // display. The second call carries no serial, so the serial reaches the display
            // controls only through the call before it.
            newFWVersion = "latest";
            _displayControls.InitializeFWUpdateService(serialNumber);
            return _displayControls.CheckFirmwareUpdateAvailable();
        }

        public static void AddSerial(string serial)
        {
            lock (_serialsLock)
            {
                // Serials are dropped before Initialize, and empty or duplicate serials are
                // dropped too. The start attempt still runs either way.
                if (_initialized && !string.IsNullOrEmpty(serial) && !_serials.Contains(serial))
                {
                    _serials.Add(serial);
                }
            }

            // Called outside the lock, so that starting does not happen while the serial list is
            // locked.
            StartFirmwareUpdateMonitoring();
        }

        public static void RemoveSerial(string serial)
        {
            lock (_serialsLock)
            {
                if (!string.IsNullOrEmpty(serial) && _serials.Contains(serial))
                {
                    _serials.Remove(serial);
                }
            }

            // Monitoring stops only when no serials remain (or checking is disabled). Removing one
            // of several serials leaves the thread running.
            StopFirmwareUpdateMonitoring();
        }

        private static void StartFirmwareUpdateMonitoring()
        {
            // No new thread is created if one is still alive, so repeated calls from AddSerial or
            // Enable start at most one worker.
            if (!_isDisabled && _serials.Count > 0 && !IsRunning)
            {
                Log.Information("Starting firmware update monitoring thread.");
                _cancellationTokenSource = new CancellationTokenSource();
                _fwthread = new Thread(() =>
                {
                    Log.Information($"Thread name: {Thread.CurrentThread.Name} started.");
                    CheckFirmwareUpdate();
                    Log.Information($"Thread name: {Thread.CurrentThread.Name} ended.");
                })
                {
                    // As a background thread it does not keep the process alive at exit.
                    Name = "FirmwareUpdateMonitor",
                    IsBackground = true,
                    Priority = ThreadPriority.Lowest
                };
                _fwthread.Start();
            }
        }

        /// <summary>
        /// The thread field is not cleared here. IsRunning checks IsAlive, so a finished thread
        /// reads as not running, and the next start creates a new one.
        /// </summary>
        private static void StopFirmwareUpdateMonitoring()
        {
            if (_isDisabled || _serials.Count == 0)
            {
                if (IsRunning)
                {
                    Log.Information("Stopping firmware update monitoring thread.");
                    _cancellationTokenSource.Cancel();
                    _fwthread.Join();
                    _cancellationTokenSource.Dispose();
                    _cancellationTokenSource = null;
                }
            }
        }

        /// <summary>
        /// Sets only the local flag. The thread is stopped regardless of how many serials remain.
        /// </summary>
        public static void Disable()
        {
            _disabled = true;
            StopFirmwareUpdateMonitoring();
            Log.Information("Firmware update monitoring is disabled.");
        }

        /// <summary>
        /// Clears only the local flag. A thread starts only if serials are present and the
        /// configuration flag is not set.
        /// </summary>
        public static void Enable()
        {
            _disabled = false;
            StartFirmwareUpdateMonitoring();
            Log.Information("Firmware update monitoring is enabled.");
        }

        /// <summary>
        /// True only while a worker thread exists and has not finished. Before the first start, and
        /// after Dispose, the field is null and this returns false.
        /// </summary>
        public static bool IsRunning
        {
            get
            {
                lock (_serialsLock)
                {
                    return _fwthread?.IsAlive ?? false;
                }
            }
        }

        public static int SerialCount
        {
            get
            {
                lock (_serialsLock)
                {
                    return _serials.Count;
                }
            }
        }
    }
}
