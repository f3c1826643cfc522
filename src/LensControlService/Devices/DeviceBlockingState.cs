/*
 * Decides whether device and software updates must wait, and tells listeners when a call starts or
 * ends and when blocking lifts. The call state combines softphone reports, kept per source, with
 * device call states pulled through the GetDeviceCallStatesAsync event; RefreshCallState
 * recomputes it under a lock. Each setter samples the blocked state before changing its flag, and
 * OnBlockingStateUnblocked is raised only on a change from blocked to unblocked.
 */
using LensControlService.Interfaces;
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;

namespace LensControlService.Devices
{
    /// <summary>
    /// Whether device and software updates are blocked now: a call (reported by softphones or read from the devices),
    /// a device DFU, a Lens Desktop update or battery power. Raises the in-call and unblocked transitions.
    /// </summary>
    public sealed class DeviceBlockingState : IDeviceBlockingState
    {
        private readonly ILogger<DeviceBlockingState> logger;
        /// <summary>
        /// Holds one entry per softphone source, and a new report replaces that source's previous
        /// one; a single true entry means in call.
        /// </summary>
        private readonly ConcurrentDictionary<string, bool> softphoneInCallStates = new();
        private readonly SemaphoreSlim refreshLock = new(1, 1);
        /// <summary>
        /// Replaced as a whole on each refresh with whatever the device getter returns.
        /// </summary>
        private ConcurrentDictionary<string, bool> devicesInCall = new();
        /// <summary>
        /// Holds the result of the last refresh; IsInCallAsync returns it without querying the
        /// devices.
        /// </summary>
        private bool inCall;

        public DeviceBlockingState(ILogger<DeviceBlockingState> logger)
        {
            this.logger = logger;
        }

        public bool IsDeviceDfuInProgress { get; private set; }

        public bool IsLensDesktopUpdateInProgress { get; private set; }

        public bool OnBattery { get; private set; }

        public event Action? OnBlockingStateUnblocked;

        public event Action<bool>? OnInCallStateChanged;

        public event DeviceCallStateGetter? GetDeviceCallStatesAsync;

        public async Task<bool> IsBlockedAsync() => await GetBlockingReasonAsync() != null;

        /// <summary>
        /// Reasons are checked in a fixed order (call, device DFU, Lens Desktop update, battery)
        /// and the first match is returned; null means nothing blocks. With excludeBattery set,
        /// battery power alone doesn't count.
        /// </summary>
        public async Task<string> GetBlockingReasonAsync(bool excludeBattery = false)
        {
            if (await IsInCallAsync())
            {
                return BlockingReasons.InCall;
            }

            if (IsDeviceDfuInProgress)
            {
                return BlockingReasons.DeviceDfuInProgress;
            }

            if (IsLensDesktopUpdateInProgress)
            {
                return BlockingReasons.LensDesktopUpdateInProgress;
            }

            return !excludeBattery && OnBattery ? BlockingReasons.OnBatteryPower : null;
        }

        public Task<bool> IsInCallAsync() => Task.FromResult(inCall);

        public async Task<ConcurrentDictionary<string, bool>> GetDevicesInCallAsync()
        {
            // The event is copied into a local before the null check so the check and the call see
            // the same delegate. With no subscriber, no device counts as in call; with several
            // subscribers, only the last one's result is returned.
            var getter = GetDeviceCallStatesAsync;
            return getter == null ? new ConcurrentDictionary<string, bool>() : await getter();
        }

        public async Task RefreshCallState(bool force = false)
        {
            // Serializes refreshes so two concurrent calls can't interleave their reads of inCall
            // and their updates to it.
            await refreshLock.WaitAsync();
            try
            {
                devicesInCall = await GetDevicesInCallAsync();
                bool nowInCall = softphoneInCallStates.Values.Any(value => value) || devicesInCall.Values.Any(value => value);
                // force makes the events fire even when the call state is unchanged.
                if (nowInCall == inCall && !force)
                {
                    return;
                }

                // Sampled before inCall changes, so the unblocked check can compare the two
                // states. Example: with a call as the only reason, wasBlocked is true; once the
                // call ends nothing blocks, so OnBlockingStateUnblocked fires.
                bool wasBlocked = await IsBlockedAsync();
                inCall = nowInCall;
                logger.LogInformation("Call state: {InCall}", inCall ? "in call" : "not in call");
                OnInCallStateChanged?.Invoke(inCall);
                await RaiseIfUnblockedAsync(wasBlocked);
            }
            finally
            {
                refreshLock.Release();
            }
        }

        public async Task SetSoftphoneInCallStatus(string source, bool inCall)
        {
            // Stored before the refresh so that the refresh counts this report.
            softphoneInCallStates[source] = inCall;
            await RefreshCallState();
        }

        public async Task SetDeviceDfuInProgress(bool inProgress)
        {
            // Every setter follows the same pattern: sample, change, compare. Setting a flag to
            // its current value raises nothing, because the blocked state doesn't change.
            bool wasBlocked = await IsBlockedAsync();
            IsDeviceDfuInProgress = inProgress;
            await RaiseIfUnblockedAsync(wasBlocked);
        }

        public async Task SetLensDesktopUpdateInProgress(bool inProgress)
        {
            bool wasBlocked = await IsBlockedAsync();
            IsLensDesktopUpdateInProgress = inProgress;
            await RaiseIfUnblockedAsync(wasBlocked);
        }

        public async Task SetSystemBatteryState(bool onBattery)
        {
            bool wasBlocked = await IsBlockedAsync();
            OnBattery = onBattery;
            await RaiseIfUnblockedAsync(wasBlocked);
        }

        private async Task RaiseIfUnblockedAsync(bool wasBlocked)
        {
            // Only the change from blocked to unblocked raises the event; becoming blocked raises
            // nothing.
            if (wasBlocked && !await IsBlockedAsync())
            {
                logger.LogInformation("Device operations are no longer blocked");
                OnBlockingStateUnblocked?.Invoke();
            }
        }
    }
}
