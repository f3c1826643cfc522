using CallControl.Plugins;
using global::CallControlProvider;
using Microsoft.Extensions.Logging;
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;

namespace CallControl.CallControlApp
{
    /// <summary>
    /// Wraps the Core Audio endpoint enumerator and registers itself for its notifications, so the
    /// IMMNotificationClient callbacks below can run on threads other than the one that built the
    /// object.
    /// </summary>
    public class SystemAudioDeviceEnumerator : ISystemAudioDeviceEnumerator, IMMNotificationClient
    {
        /// <summary>
        /// Need to contain all system call listener list, such as lensing service, etc.
        /// </summary>
        private readonly ICollection<IAudioDeviceWatcherListener> callListenerList = [];

        private readonly ILogger<SystemAudioDeviceEnumerator> logger;
        private readonly ILoggerFactory loggerFactory;
        private readonly MMDeviceEnumerator devEnumerator = new();
        /// <summary>
        /// Guards the listener collection, the pending capture IDs and the stabilization timer;
        /// every access to those takes this lock.
        /// </summary>
        private readonly object watcherLock = new();

        /// <summary>
        /// Duration to wait for additional device events before publishing
        /// the capture devices that arrived.
        /// </summary>
        /// <remarks>
        /// Multi-endpoint devices (e.g., USB speakerphones) expose separate render
        /// and capture endpoints. These arrive sequentially with ~500–700 ms between
        /// them. The quorum stabilization window must exceed this gap so that all
        /// expected endpoints are collected into a single batch.
        /// </remarks>
        private static readonly TimeSpan StabilizationPeriod = TimeSpan.FromSeconds(1);

        /// <summary>
        /// Device IDs that have arrived since the last stabilization completed.
        /// Protected by <see cref="watcherLock"/>.
        /// </summary>
        private readonly HashSet<string> pendingCaptureDeviceIds = [];

        /// <summary>
        /// Timer that fires when no new capture device events have arrived
        /// for <see cref="StabilizationPeriod"/>.
        /// </summary>
        private System.Threading.Timer? captureDeviceStabilizationTimer;

        /// <inheritdoc />
        /// <remarks>
        /// Raised once per stabilization window with all device IDs that arrived
        /// during that window.
        /// </remarks>

        public event Action<IReadOnlyList<string>>? CaptureDeviceArrived;

        public SystemAudioDeviceEnumerator(ILoggerFactory loggerFactory)
        {
            this.loggerFactory = loggerFactory;
            this.logger = loggerFactory.CreateLogger<SystemAudioDeviceEnumerator>();
            // Registration comes last because callbacks may fire at once and use the logger, which
            // must already be set.
            this.devEnumerator.RegisterEndpointNotificationCallback(this);

            if (logger.IsEnabled(LogLevel.Information))
            {
                logger.LogInformation("SystemAudioDeviceEnumerator created successfully.");
            }
        }

        public void RegisterListener(IAudioDeviceWatcherListener listener)
        {
            try
            {
                lock (watcherLock)
                {
                    // The collection is a list, so registering the same listener twice notifies it
                    // twice, and each Remove drops only one entry.
                    callListenerList.Add(listener);
                }
            }
            catch (Exception ex)
            {
                if (logger.IsEnabled(LogLevel.Error))
                {
                    logger.LogError("RegisterListener() exception: {@ex}", ex);
                }
            }
        }

        public void UnregisterListener(IAudioDeviceWatcherListener listener)
        {
            try
            {
                lock (watcherLock)
                {
                    callListenerList.Remove(listener);
                }
            }
            catch (Exception ex)
            {
                if (logger.IsEnabled(LogLevel.Error))
                {
                    logger.LogError("UnregisterListener() exception: {@ex}", ex);
                }
            }
        }

        public ICollection<IDevice> GetCaptureDeviceList()
        {
            List<IDevice> devices = [];

            try
            {
                // Only endpoints active at call time are listed. If enumeration throws, the
                // devices gathered before the failure are still returned, possibly none.
                foreach (MMDevice dev in devEnumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active))
                {
                    devices.Add(new WinSystemAudioDevice(dev, loggerFactory.CreateLogger<WinSystemAudioDevice>()));
                }
            }
            catch (Exception ex)
            {
                if (logger.IsEnabled(LogLevel.Error))
                {
                    logger.LogError("GetCaptureDeviceList() exception: {@ex}", ex);
                }
            }

            return devices;
        }

        public void OnDeviceStateChanged([MarshalAs(UnmanagedType.LPWStr)] string deviceId, [MarshalAs(UnmanagedType.I4)] DeviceState newState)
        {
            if (logger.IsEnabled(LogLevel.Information))
            {
                logger.LogInformation("OnDeviceStateChanged(): deviceId: {@deviceId}, DeviceState: {@newState}", deviceId, newState);
            }

            // Only transitions into Active are acted on; other states are just logged.
            if (newState == DeviceState.Active)
            {
                try
                {
                    using MMDevice device = devEnumerator.GetDevice(deviceId);
                    // Render endpoints are ignored here, even when they belong to the same
                    // physical device as a capture endpoint.
                    if (device.DataFlow == DataFlow.Capture)
                    {
                        ScheduleCaptureDeviceNotification(deviceId);
                    }
                }
                catch (Exception ex)
                {
                    // The lookup can throw for an ID that no longer resolves; the event is dropped
                    // with a Debug log, so nothing is thrown back into the native callback.
                    if (logger.IsEnabled(LogLevel.Debug))
                    {
                        logger.LogDebug(ex,
                            "OnDeviceStateChanged(): Could not query DataFlow for device {DeviceId}", deviceId);
                    }
                }
            }
        }

        // Listening to device added event
        public void OnDeviceAdded([MarshalAs(UnmanagedType.LPWStr)] string pwstrDeviceId)
        {
            if (logger.IsEnabled(LogLevel.Information))
            {
                logger.LogInformation("OnDeviceAdded(): deviceId: {@pwstrDeviceId}", pwstrDeviceId);
            }
        }

        // Listening to device removal event
        public void OnDeviceRemoved([MarshalAs(UnmanagedType.LPWStr)] string deviceId)
        {
            if (logger.IsEnabled(LogLevel.Information))
            {
                logger.LogInformation("OnDeviceRemoved(): deviceId: {@deviceId}", deviceId);
            }
        }

        // Listening to device default device change event
        public void OnDefaultDeviceChanged(DataFlow flow, Role role, [MarshalAs(UnmanagedType.LPWStr)] string defaultDeviceId)
        {
            if (logger.IsEnabled(LogLevel.Information))
            {
                logger.LogInformation("OnDefaultDeviceChanged(): deviceId: {@defaultDeviceId}", defaultDeviceId);
            }

            // Role is not filtered, so one change reported for several roles reaches listeners
            // once per role. Other flow values are ignored.
            if (flow == DataFlow.Render)
            {
                OnDefaultRenderChanged(defaultDeviceId);
            }
            else if (flow == DataFlow.Capture)
            {
                OnDefaultCaptureChanged(defaultDeviceId);
            }
        }

        public void OnPropertyValueChanged([MarshalAs(UnmanagedType.LPWStr)] string pwstrDeviceId, PropertyKey key)
        {
        }

        private void OnDefaultRenderChanged([MarshalAs(UnmanagedType.LPWStr)] string defaultDeviceId)
        {
            // Listeners run under the lock. A listener that registers or unregisters from inside
            // this callback re-enters the lock on the same thread and changes the collection
            // mid-enumeration, which throws.
            lock (watcherLock)
            {
                foreach (var item in callListenerList)
                {
                    item.OnDefaultAudioRenderChanged();
                }
            }
        }

        private void OnDefaultCaptureChanged([MarshalAs(UnmanagedType.LPWStr)] string defaultDeviceId)
        {
            lock (watcherLock)
            {
                foreach (IAudioDeviceWatcherListener item in callListenerList)
                {
                    item.OnDefaultAudioCaptureChanged();
                }
            }
        }

        /// <summary>
        /// Records a newly active capture device and (re)starts the stabilization
        /// timer. When the timer expires the accumulated batch is published via
        /// <see cref="CaptureDeviceArrived"/>.
        /// </summary>
        private void ScheduleCaptureDeviceNotification(string deviceId)
        {
            lock (watcherLock)
            {
                pendingCaptureDeviceIds.Add(deviceId);
                // Replacing the timer restarts the window on every arrival. For example, arrivals
                // at 0 ms and 600 ms give one batch at about 1600 ms. The set drops repeated IDs.
                captureDeviceStabilizationTimer?.Dispose();
                captureDeviceStabilizationTimer = new System.Threading.Timer(
                    OnCaptureDeviceStabilizationComplete, null,
                    StabilizationPeriod, Timeout.InfiniteTimeSpan);
            }
        }

        /// <summary>
        /// Timer callback — runs on a thread-pool thread. Snapshots and clears
        /// the pending device list, then publishes the batch.
        /// </summary>
        private void OnCaptureDeviceStabilizationComplete(object? state)
        {
            List<string> batch;
            lock (watcherLock)
            {
                // A callback from a replaced timer may already be running and take the batch,
                // leaving the next callback an empty set; nothing is published then.
                if (pendingCaptureDeviceIds.Count == 0)
                {
                    return;
                }

                // Copy and clear under the lock, then raise the event outside it so slow handlers
                // don't block device callbacks.
                batch = [.. pendingCaptureDeviceIds];
                pendingCaptureDeviceIds.Clear();
            }

            logger.LogInformation(
                "Capture device stabilization complete. {Count} device(s) arrived: [{DeviceIds}]",
                batch.Count, string.Join(", ", batch));

            try
            {
                // Caught because an exception escaping a thread-pool timer callback would end the
                // process.
                CaptureDeviceArrived?.Invoke(batch);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Error in CaptureDeviceArrived event handler");
            }
        }
    }
}
