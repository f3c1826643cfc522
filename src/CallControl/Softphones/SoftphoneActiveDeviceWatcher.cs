/*
 * Tracks which audio capture device each known softphone is using and raises
 * activeAudioDeviceChanged when that device changes. A repeating timer and softphone-start events
 * both run a scan. The scan walks the active audio sessions of every capture device and maps each
 * session's process ID to a softphone type by looking up processes under that type's names. It
 * then compares the device with the last one stored for that type. The per-type map is guarded by
 * softphonesLock, and a stop event drops a type's entry so its next active session is reported
 * afresh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CallControl.Plugins;
using CallControl.Utilities;
using Microsoft.Extensions.Logging;

namespace CallControl.Softphones
{
    public class SoftphoneActiveDeviceWatcher : ISoftphoneActiveDeviceWatcher, IDisposable
    {
        /// <summary>
        /// Scan interval in milliseconds, used as the timer period.
        /// </summary>
        private const int softphonesActiveDevicesWatchPeriod = 2000;

        public event Action<ActiveAudioDeviceOnSoftphone> activeAudioDeviceChanged;

        private System.Timers.Timer softphonesActiveDevicesWatchTimer;
        /// <summary>
        /// Last device reported for each softphone type; an entry exists only after a notification
        /// for that type and is removed when its process stops.
        /// </summary>
        private readonly Dictionary<SoftphoneProcessType, IDevice> softphoneType2ActiveAudioDevice = new Dictionary<SoftphoneProcessType, IDevice>();
        /// <summary>
        /// Process names searched for each type; a type matches when any of its names yields a
        /// process whose ID equals the session's. Dictionary enumeration order decides which type
        /// wins if the same process turns up under two types.
        /// </summary>
        private readonly Dictionary<SoftphoneProcessType, IEnumerable<string>> softphoneType2SoftphoneNames = new Dictionary<SoftphoneProcessType, IEnumerable<string>>()
        {
            { SoftphoneProcessType.GaldeviaOneXAgent, new[] { "OneXAgentUI" } },
            { SoftphoneProcessType.Zoom, new[] { "Zoom" } },
            { SoftphoneProcessType.Teams, new[] { "ms-teams", "msteams", "Teams" } },
            { SoftphoneProcessType.Webex, new[] { "Webex", "CiscoCollabHost" } },
            { SoftphoneProcessType.Jabber, new[] { "CiscoJabber" } },
            { SoftphoneProcessType.GaldeviaWorkplace, new[] { "Galdevia IX Workplace" } }
        };
        /// <summary>
        /// Guards the device map during scans and stop handling; Monitor reentrancy lets
        /// OnSoftphoneProcessStarted call the scan while already holding it.
        /// </summary>
        private object softphonesLock = new object();

        private readonly ISystemAudioDeviceEnumerator systemAudioDeviceEnumerator;
        private readonly ILogger<SoftphoneActiveDeviceWatcher> logger;
        private readonly ISoftphoneProcessWatcher softphoneProcessWatcher;
        private readonly IProcessProvider processProvider;

        public SoftphoneActiveDeviceWatcher(ILoggerFactory loggerFactory, ISystemAudioDeviceEnumerator systemAudioDeviceEnumerator, ISoftphoneProcessWatcher softphoneProcessWatcher, IProcessProvider processProvider)
        {
            logger = loggerFactory.CreateLogger<SoftphoneActiveDeviceWatcher>();

            this.systemAudioDeviceEnumerator = systemAudioDeviceEnumerator;
            this.softphoneProcessWatcher = softphoneProcessWatcher;
            this.processProvider = processProvider;

            this.softphoneProcessWatcher.SoftphoneProcessStarted += OnSoftphoneProcessStarted;
            this.softphoneProcessWatcher.SoftphoneProcessStopped += OnSoftphoneProcessStopped;

            this.softphonesActiveDevicesWatchTimer = new System.Timers.Timer();
            this.softphonesActiveDevicesWatchTimer.Interval = softphonesActiveDevicesWatchPeriod;
            this.softphonesActiveDevicesWatchTimer.AutoReset = true;
            // Elapsed runs on thread-pool threads, and with AutoReset a tick can start before the
            // previous scan ends, so the lock inside the scan serializes them.
            this.softphonesActiveDevicesWatchTimer.Elapsed += (s, e) => { DetectSoftphonesActiveDevices(); };
            // Enabled last, after all handlers are wired; the first timed scan runs about 2000 ms
            // after construction unless a start event triggers one sooner.
            this.softphonesActiveDevicesWatchTimer.Enabled = true;
        }

        public void Dispose()
        {
            // The null-conditional operator makes a second Dispose a no-op.
            this.softphonesActiveDevicesWatchTimer?.Dispose();
            this.softphonesActiveDevicesWatchTimer = null;
        }

        internal void DetectSoftphonesActiveDevices()
        {
            try
            {
                // Notifications are collected here and raised only after the lock is released, so
                // subscribers run outside it when the scan comes from the timer.
                var outNotifications = new List<ActiveAudioDeviceOnSoftphone>();

                lock (this.softphonesLock)
                {
                    var captureDeviceList = systemAudioDeviceEnumerator.GetCaptureDeviceList();

                    foreach (var d in captureDeviceList)
                    {
                        foreach (var userSession in d.Sessions)
                        {
                            if (userSession.State == DeviceAudioSessionState.Active)
                            {
                                var owningSoftphone = FindSoftphoneOwnerOfTheAudioSession(userSession);
                                if (owningSoftphone != SoftphoneProcessType.Unknown)
                                {
                                    // Reports only a change: either there is no entry yet or the
                                    // stored device has a different ID. Example: stored device ID
                                    // X and the active session is now on Y, so the entry becomes Y
                                    // and one notification is queued; if the session is still on
                                    // X, nothing happens. If one softphone has active sessions on
                                    // two devices, the device enumerated later is what stays
                                    // stored.
                                    if (!this.softphoneType2ActiveAudioDevice.ContainsKey(owningSoftphone) || this.softphoneType2ActiveAudioDevice[owningSoftphone].GetId() != d.GetId())
                                    {
                                        this.softphoneType2ActiveAudioDevice[owningSoftphone] = d;

                                        outNotifications.Add(new ActiveAudioDeviceOnSoftphone()
                                        {
                                            softphone = owningSoftphone,
                                            deviceId = d.GetId(),
                                            deviceName = d.GetDeviceInterfaceFriendlyName()
                                        });
                                    }
                                }
                            }
                        }
                    }
                }

                foreach (var n in outNotifications)
                {
                    // A subscriber exception lands in the catch below, and the notifications after
                    // it in the list are not raised.
                    activeAudioDeviceChanged?.Invoke(n);
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Failed to detect softphones active devices");
            }
        }

        private void OnSoftphoneProcessStarted(SoftphoneProcessType softphone)
        {
            try
            {
                lock (this.softphonesLock)
                {
                    logger.LogInformation("Softphone {Softphone} process started - start tracking active audio device", softphone);

                    // Runs an immediate scan rather than waiting for the next tick; reentering
                    // softphonesLock works because this thread already holds it.
                    this.DetectSoftphonesActiveDevices();
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Exception thrown");
            }
        }

        private void OnSoftphoneProcessStopped(SoftphoneProcessType softphone)
        {
            try
            {
                lock (this.softphonesLock)
                {
                    logger.LogInformation("Softphone {Softphone} process stopped - stop tracking active audio device", softphone);

                    // Forgetting the device means the next active session for this type counts as
                    // new and is reported, even on the same device.
                    this.softphoneType2ActiveAudioDevice.Remove(softphone);
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Exception thrown");
            }
        }

        /// <summary>
        /// Returns the first type in the name table whose named processes include the session's
        /// process ID, or Unknown. Each call queries processes once per name, so cost grows with
        /// the number of active sessions times the number of names.
        /// </summary>
        private SoftphoneProcessType FindSoftphoneOwnerOfTheAudioSession(IDeviceAudioSession audioSession)
        {
            var sessionProcessPid = (int)audioSession.GetProcessID;
            foreach (var (softphone, softphoneNames) in this.softphoneType2SoftphoneNames)
            {
                foreach (var softphoneName in softphoneNames)
                {
                    var processesList = this.processProvider.GetProcessesByName(softphoneName).ToList();
                    try
                    {
                        if (processesList.Any(p => p.Id == sessionProcessPid))
                            return softphone;
                    }
                    finally
                    {
                        // Runs even on the early return, so every process object fetched for a
                        // name is disposed.
                        foreach (var p in processesList)
                        {
                            p.Dispose();
                        }
                    }
                }
            }
            return SoftphoneProcessType.Unknown;
        }
    }
}
