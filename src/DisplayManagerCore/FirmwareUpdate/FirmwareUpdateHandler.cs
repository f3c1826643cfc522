/*
 * Runs a firmware update for at most one display at a time on a background task.
 * ExecuteFirmwareUpdate checks the serial and the configuration flag, then, under _dfuSerialLock,
 * claims the single slot by storing the serial, waits out any earlier task and starts a new one.
 * That task prepares the update service, checks for an update, downloads and flashes it, and
 * finally clears the serial and reports the result through UpdateCallback.
 * IsFirmwareUpdateInProgress reads the stored serial, and Dispose blocks until a running task
 * ends.
 */
using HP.ExternalDisplayControl;
using HP.ExternalDisplayControl.Interfaces;
using HP.ExternalDisplayControl.Model.FirmwareUpdate;
using Serilog;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace DisplayManagerCore.FirmwareUpdate
{
    public class FirmwareUpdateHandler : IFirmwareUpdateHandler, IDisposable
    {
        private readonly IReadOnlyDictionary<string, IDisplay> _displays;
        /// <summary>
        /// An empty value means no update is running. It is set and cleared under _dfuSerialLock.
        /// </summary>
        private string _activeDfuSerial;
        private readonly object _dfuSerialLock;

        private Task _dfuTask;
        /// <summary>
        /// Arguments are the serial, a flag that is true when flashing starts and false when the
        /// run ends, and a success flag that is meaningful on the final call.
        /// </summary>
        public event Action<string, bool, bool> UpdateCallback;

        public FirmwareUpdateHandler(Dictionary<string, IDisplay> displays)
        {
            _displays = displays ?? throw new ArgumentNullException(nameof(displays), "Displays dictionary cannot be null.");
            _activeDfuSerial = string.Empty;
            _dfuSerialLock = new object();
        }

        public void Dispose()
        {
            Reset();
        }

        public bool ExecuteFirmwareUpdate(IDisplayControls displayControls, string serial)
        {
            // Validate inputs
            if (string.IsNullOrEmpty(serial))
            {
                Log.Error("Serial number cannot be null or empty for firmware update operation.");
                return false;
            }

            if (DisplayManagerCore.Utils.LensDisplayManagerConfig.IsDisplayDFUDisabled)
            {
                Log.Warning($"Firmware update feature is disabled in the configuration. Serial: {serial}");
                return false;
            }

            // Check for existing firmware update operations
            lock (_dfuSerialLock)
            {
                // Checking and claiming inside the lock stops two callers from both starting,
                // because the task clears the serial under the same lock.
                if (IsFirmwareUpdateInProgress())
                {
                    Log.Warning($"Firmware update is already in progress for one display ({serial})");
                    return false;
                }

                _activeDfuSerial = serial;
                // The previous task may still be in its finally block after clearing the serial,
                // so this waits for it to finish. That block has already released the lock, so
                // waiting here cannot block on it.
                Reset();
                Start(displayControls);
            }
            return true;
        }

        private void Start(IDisplayControls displayControls)
        {
            // After Reset, the task is either null or already completed, so a new one is started.
            if (_dfuTask == null || _dfuTask.IsCompleted)
            {
                _dfuTask = Task.Run(() =>
                {
                    if (Thread.CurrentThread.Name == null)
                    {
                        // A pooled thread is named only the first time it runs this task.
                        Thread.CurrentThread.Name = $"FirmwareUpdate_{_activeDfuSerial}_Thread";
                    }
                    Log.Information($"Thread name: {Thread.CurrentThread.Name} started");

                    RunFirmwareUpdateTask(displayControls);

                    Log.Information($"Thread name: {Thread.CurrentThread.Name} ended");
                });
            }
            else
            {
                Log.Warning("Firmware update task is already running.");
            }
        }

        /// <summary>
        /// Blocks the caller until any unfinished task ends. A task that has already completed is
        /// left in the field.
        /// </summary>
        private void Reset()
        {
            if (_dfuTask != null && !_dfuTask.IsCompleted)
            {
                Log.Information("Waiting for firmware update task to complete.");
                try
                {
                    _dfuTask.Wait();
                }
                catch (AggregateException ex)
                {
                    Log.Error(ex, "Error while waiting for firmware update task to complete.");
                }
                _dfuTask = null;
            }
        }

        private void RunFirmwareUpdateTask(IDisplayControls displayControls)
        {
            // The serial is copied so that the logs and the final callback still have it after the
            // field is cleared.
            var serial = _activeDfuSerial;
            if (string.IsNullOrEmpty(serial))
            {
                Log.Error("No serial number provided for firmware update operation.");
                return;
            }

            // Starting at WriteFail means that a missing update or an exception is reported as
            // failure. Only None counts as success.
            var flashStatus = FirmwareFlashStatus.WriteFail; // Not Flash
            try
            {
                Log.Information($"Starting firmware update for display serial: {serial}");
                displayControls.InitializeFWUpdateService(serial);
                if (displayControls.CheckFirmwareUpdateAvailable())
                {
                    UpdateCallback?.Invoke(serial, true, true);
                    // This call needs the concrete DisplayControls type. Any other implementation
                    // gives null here, and the resulting exception is logged and reported as
                    // failure.
                    flashStatus = (displayControls as DisplayControls).DownloadAndSilentFlash();
                    if (flashStatus != FirmwareFlashStatus.None) // Silent flash failed
                    {
                        Log.Error($"Failed to update firmware for display '{serial}'. Reason: {flashStatus}");
                    }
                    else
                    {
                        Log.Information($"Firmware update successful for display '{serial}'.");
                    }
                }
                else
                {
                    Log.Error($"No firmware update available for display '{serial}'.");
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, $"Error during firmware update for display serial: {serial}");
            }
            finally
            {
                lock (_dfuSerialLock)
                {
                    // The slot is released before the callback, so IsFirmwareUpdateInProgress
                    // already returns false when handlers run.
                    _activeDfuSerial = string.Empty;
                }
                UpdateCallback?.Invoke(serial, false, flashStatus == FirmwareFlashStatus.None);
                Log.Information($"Firmware update process has completed for display serial: {serial}");
            }
        }

        /// <summary>
        /// Reads the field without taking the lock. ExecuteFirmwareUpdate calls this while holding
        /// _dfuSerialLock.
        /// </summary>
        public bool IsFirmwareUpdateInProgress()
        {
            // Check if there is an active firmware update operation
            return !string.IsNullOrEmpty(_activeDfuSerial);
        }
    }
}
