using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LensControlService.Events;
using LensControlService.Interfaces;
using LensControlService.LensServiceApi.Messages;
using LensControlService.Utilities;
using LensControlService.Utilities.ConfigurationOptions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace LensControlService.DfuExecution
{
    /// <summary>
    /// Manages silent firmware updates without user interaction
    /// </summary>
    public sealed class SilentUpdateManager : ISilentUpdateManager, IDisposable
    {
        /// <summary>
        /// Budget per target version. A count of 3 also marks a policy as finished after success or
        /// when the version is already installed.
        /// </summary>
        private const int SilentUpdateMaxAttempts = 3;

        private readonly ILogger<SilentUpdateManager> logger;
        private readonly DfuOptions dfuOptions;
        private readonly IFirmwareVersionGetter firmwareVersionGetter;
        private readonly IDfuDeviceProvider dfuDeviceProvider;
        private readonly ISubscription subscription;
        private readonly IDeviceBlockingState blockingState;
        private bool isDisposed;

        // Tracking for silent updates
        private readonly ConcurrentDictionary<string, SilentUpdatePolicyInfo> deviceSilentUpdatePolicies = new(StringComparer.OrdinalIgnoreCase);

        // Status tracking for device battery
        public ConcurrentDictionary<string, bool> DeviceIdDfuBatterySufficiencyPairs { get; } = new();

        // Status tracking
        private readonly SemaphoreSlim statusLock = new(1, 1);

        /// <summary>
        /// Initializes a new instance of the SilentUpdateManager class
        /// </summary>
        /// <param name="logger">Logger instance</param>
        /// <param name="dfuOptions">DFU configuration options</param>
        /// <param name="firmwareVersionGetter">Firmware version provider</param>
        /// <param name="dfuDeviceProvider">Device DFU operations provider</param>
        /// <param name="subscription">Event subscription system</param>
        /// <param name="blockingState">Device blocking state provider</param>
        public SilentUpdateManager(
            ILogger<SilentUpdateManager> logger,
            IOptions<DfuOptions> dfuOptions,
            IFirmwareVersionGetter firmwareVersionGetter,
            IDfuDeviceProvider dfuDeviceProvider,
            ISubscription subscription,
            IDeviceBlockingState blockingState)
        {
            this.logger                = logger ?? throw new ArgumentNullException(nameof(logger));
            this.dfuOptions            = dfuOptions?.Value ?? throw new ArgumentNullException(nameof(dfuOptions));
            this.firmwareVersionGetter = firmwareVersionGetter ?? throw new ArgumentNullException(nameof(firmwareVersionGetter));
            this.dfuDeviceProvider     = dfuDeviceProvider ?? throw new ArgumentNullException(nameof(dfuDeviceProvider));
            this.subscription          = subscription ?? throw new ArgumentNullException(nameof(subscription));
            this.blockingState         = blockingState ?? throw new ArgumentNullException(nameof(blockingState));

            logger.LogDebug("Initialized with initial delay: {DelayInSeconds} seconds (event-driven mode, no polling)", this.dfuOptions.SilentUpdateInitialDelayInSeconds);
        }

        /// <inheritdoc />
        public void Dispose()
        {
            if (isDisposed)
            {
                return;
            }

            // The flag is set first so a second call returns early and does not dispose the
            // semaphore twice.
            isDisposed = true;
            deviceSilentUpdatePolicies.Clear();
            DeviceIdDfuBatterySufficiencyPairs.Clear();
            statusLock.Dispose();
        }

        /// <inheritdoc />
        public IReadOnlyDictionary<string, SilentUpdatePolicyInfo> GetPolicies()
        {
            // Return a copy of the policies to avoid exposing the internal collection
            return new Dictionary<string, SilentUpdatePolicyInfo>(deviceSilentUpdatePolicies);
        }

        /// <inheritdoc />
        public async Task PerformInitialCheckAsync(CancellationToken cancellationToken)
        {
            // Wait for initial delay to allow system to stabilize
            logger.LogInformation("Starting initial check, waiting {DelayInSeconds} seconds before first check", dfuOptions.SilentUpdateInitialDelayInSeconds);
            // This await is outside the try, so cancellation during the delay reaches the caller
            // rather than being logged. A negative configured delay makes Task.Delay throw.
            await Task.Delay(TimeSpan.FromSeconds(dfuOptions.SilentUpdateInitialDelayInSeconds), cancellationToken);

            // CheckForPendingUpdatesAsync takes no token, so cancellation cannot stop the check
            // itself once the delay is over.
            try
            {
                logger.LogDebug("Initial delay completed, performing one-time startup check for all registered devices");
                await CheckForPendingUpdatesAsync();
                logger.LogInformation("Initial check completed. Subsequent checks will be triggered by events (call ended, DFU completed, policy changes)");
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                logger.LogInformation("Initial check cancelled");
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Error during initial check");
            }
        }

        /// <inheritdoc />
        public async Task CheckForPendingUpdatesAsync()
        {
            // Count counts keys, so one policy registered under several IDs is counted more than
            // once.
            logger.LogDebug("Checking for pending updates, policy count: {PolicyCount}", deviceSilentUpdatePolicies.Count);

            // Check if system is blocked
            if (await IsBlockedWithLogging("pending updates check"))
            {
                return;
            }

            int updatesAttempted = 0;
            int updatesSkipped = 0;
            int devicesUpToDate = 0;
            int devicesMissing = 0;

            // Get all DFU devices once at the beginning
            var dfuDevices = dfuDeviceProvider.GetAllDevices();
            // The map is case-insensitive and indexes each device under both of its IDs. If one
            // device's LensDeviceId equals another device's DeviceId, the device added later wins
            // that key.
            var deviceLookupMap = new Dictionary<string, DeviceData>(StringComparer.OrdinalIgnoreCase);

            // Pre-populate device lookup for efficiency
            foreach (var device in dfuDevices)
            {
                // Empty IDs are not indexed, so a policy stored under an empty key never finds a
                // device.
                if (!string.IsNullOrEmpty(device.DeviceId))
                {
                    deviceLookupMap[device.DeviceId] = device;
                }

                if (!string.IsNullOrEmpty(device.LensDeviceId))
                {
                    deviceLookupMap[device.LensDeviceId] = device;
                }
            }

            // A policy stored under several keys can be visited several times in one pass. After
            // one visit schedules it, pending is false, so later visits count it as skipped.
            foreach (var entry in deviceSilentUpdatePolicies)
            {
                var (deviceId, policy) = entry;
                logger.LogDebug("Checking policy for device {DeviceId}: TargetVersion={TargetVersion}, AttemptCount={AttemptCount}, LastAttempt={LastAttempt}, Pending={Pending}",
                                deviceId, policy.TargetVersion, policy.AttemptCount, policy.LastAttempt, policy.SilentUpdatePending);

                // Skip if max attempts reached
                if (policy.AttemptCount >= SilentUpdateMaxAttempts)
                {
                    // Exhausted policies stay in the map, so the same version is not tried again
                    // until a new policy replaces them.
                    logger.LogInformation("Update for device {DeviceId} to version {Version} has reached max attempts {MaxAttempts} - skipping",
                                        deviceId, policy.TargetVersion, SilentUpdateMaxAttempts);

                    // Clear pending flag for exhausted attempts
                    policy.SilentUpdatePending = false;
                    updatesSkipped++;
                    continue;
                }

                // Look up device first to check current firmware version
                DeviceData? deviceData = null;

                if (deviceLookupMap.TryGetValue(deviceId, out var device))
                {
                    deviceData = device;
                }

                // A policy for a device the provider no longer lists is kept unchanged for a later
                // check.
                if (deviceData == null)
                {
                    logger.LogDebug("Skipping check for device {DeviceId} - device not found", deviceId);
                    devicesMissing++;
                    continue;
                }

                // Check if device already has the target version installed (even if update wasn't marked as pending)
                if (!string.IsNullOrEmpty(deviceData.FirmwareVersion) &&
                    !string.IsNullOrEmpty(policy.TargetVersion) &&
                    IsTargetVersionAlreadyInstalled(deviceData.FirmwareVersion, policy.TargetVersion))
                {
                    logger.LogInformation("Device {DeviceId} already has the requested firmware version {CurrentVersion} (target: {TargetVersion}) - marking update as completed",
                                        deviceId, deviceData.FirmwareVersion, policy.TargetVersion);

                    // Mark as completed even if it was never marked as pending
                    policy.SilentUpdatePending = false;
                    // AttemptCount equal to the maximum is the "done" marker. Every path that
                    // schedules an update refuses once the count reaches SilentUpdateMaxAttempts.
                    policy.AttemptCount = SilentUpdateMaxAttempts; // Ensure no retries

                    devicesUpToDate++;
                    continue;
                }

                // Skip if not pending or if last attempt was recent (unless it's been a while)
                if (!policy.SilentUpdatePending || DateTime.UtcNow - policy.LastAttempt < TimeSpan.FromMinutes(10))
                {
                    // This branch is reached when the policy is not pending or when LastAttempt is
                    // less than 10 minutes old. For example, an attempt at 12:00 is not retried by
                    // a check at 12:09, but it can be by one at 12:10 or later.
                    if (logger.IsEnabled(LogLevel.Debug))
                    {
                        if (!policy.SilentUpdatePending)
                        {
                            logger.LogDebug("Skipping update for device {DeviceId} - update not pending", deviceId);
                        }
                        else
                        {
                            logger.LogDebug("Skipping update for device {DeviceId} - attempted too recently (last attempt: {LastAttempt})",
                                            deviceId, policy.LastAttempt);
                        }
                    }

                    updatesSkipped++;
                    continue;
                }

                // We don't need to check blocking conditions again since we already did that at the start
                // Device exists and we're not blocked, attempt update
                logger.LogInformation("Attempting update for device {DeviceId} - conditions met", deviceId);
                // Each call checks the blocking state again and may wait up to about 10 seconds
                // for battery status. Devices are processed one after another.
                await TryExecuteUpdateAsync(deviceData);
                updatesAttempted++;
            }

            logger.LogInformation("Check completed: {UpdatesAttempted} updates attempted, {UpdatesSkipped} skipped, {DevicesUpToDate} up-to-date, {DevicesMissing} devices not found",
                                updatesAttempted, updatesSkipped, devicesUpToDate, devicesMissing);
        }

        /// <inheritdoc />
        public async Task HandlePolicyUpdateAsync(PoliciesUpdatePostponeChanged policyUpdate)
        {
            logger.LogDebug("Received firmware update policy for device {LensDeviceId}: AllowPostponeTimes={AllowUpdatePostponeTimes}, Version={Version}",
                            policyUpdate.LensDeviceId, policyUpdate.AllowUpdatePostponeTimes, policyUpdate.Version);

            // Check if this is a silent (unlimited postponements allowed) policy
            // AllowUpdatePostponeTimes == 0 means infinite postponements = silent update
            bool isSilentPolicy = policyUpdate.AllowUpdatePostponeTimes == 0;

            // Check for use_latest field specifically (not just empty version)
            // Empty version without use_latest means downgrade protection, not use_latest
            bool isUseLatestPolicy = policyUpdate.UseLatest == true && string.IsNullOrEmpty(policyUpdate.Version);

            // Zero postponements allowed selects the silent path; any other value is postponable.
            // UseLatest only applies when Version is empty, so a policy with UseLatest and a
            // version uses that version.
            logger.LogDebug("Policy for device {LensDeviceId} will be treated as {UpdateType} update (AllowPostponeTimes={AllowPostponeTimes}, UseLatest={UseLatest})",
                            policyUpdate.LensDeviceId, isSilentPolicy ? "silent" : "postponable", policyUpdate.AllowUpdatePostponeTimes, policyUpdate.UseLatest);

            // Handle non-silent (postponable) updates by publishing an event for the UI
            if (!isSilentPolicy)
            {
                HandleNonSilentPolicy(policyUpdate);
                return;
            }

            // Handle silent (non-postponable) updates
            await HandleSilentPolicyAsync(policyUpdate, isUseLatestPolicy);
        }

        /// <inheritdoc />
        public void UpdateBatterySufficiency(string deviceId, bool hasSufficientBattery)
        {
            if (string.IsNullOrEmpty(deviceId))
            {
                return;
            }

            // The latest report replaces the old one. HasEnoughBatteryAsync waits for an entry to
            // exist.
            DeviceIdDfuBatterySufficiencyPairs.AddOrUpdate(deviceId, hasSufficientBattery, (_, _) => hasSufficientBattery);
        }

        /// <inheritdoc />
        public void RemovePoliciesForDevice(string deviceId, string? lensDeviceId)
        {
            if (!string.IsNullOrEmpty(deviceId))
            {
                deviceSilentUpdatePolicies.TryRemove(deviceId, out _);
            }

            if (!string.IsNullOrEmpty(lensDeviceId))
            {
                deviceSilentUpdatePolicies.TryRemove(lensDeviceId, out _);
            }
        }

        /// <inheritdoc />
        public bool GetLensDesktopUpdateStatus()
        {
            return blockingState.IsLensDesktopUpdateInProgress;
        }

        /// <inheritdoc />
        public bool TryGetPolicy(string deviceId, out SilentUpdatePolicyInfo policyInfo)
        {
            // A null deviceId throws ArgumentNullException from the dictionary rather than
            // returning false.
            if (deviceSilentUpdatePolicies.TryGetValue(deviceId, out var policy))
            {
                policyInfo = policy;
                return true;
            }

            policyInfo = null!;
            return false;
        }

        /// <inheritdoc />
        public void MarkPolicyAsBlocked(string deviceId, string reason)
        {
            if (deviceSilentUpdatePolicies.TryGetValue(deviceId, out var policy))
            {
                // The attempt count is left alone, so a blocked retry still obeys the attempt cap
                // and the 10-minute cooldown.
                policy.SilentUpdatePending = true;
                logger.LogInformation("Silent update for device {DeviceId} blocked: {Reason}. Will retry when conditions allow.", deviceId, reason);
            }
        }

        /// <inheritdoc />
        public void HandleDfuCompletion(string deviceId, DfuStatus status, string firmwareVersion, DfuFailedToStartEvents? failedStatus)
        {
            // If DFU completed successfully, update our tracking
            if (status == DfuStatus.Succeeded)
            {
                foreach (var (key, info) in deviceSilentUpdatePolicies)
                {
                    // Use DfuDeviceProvider to correctly map between device ID and lens device ID
                    var mappedDevice = dfuDeviceProvider.GetDevice(key);
                    
                    // Matching needs an exact, case-sensitive string equality on the version, with
                    // no 'v' trimming. A success reported for any other version leaves the policy
                    // as it is. Since one policy sits under several keys, the first match is
                    // enough.
                    if (mappedDevice is not null && mappedDevice.DeviceId == deviceId && info.TargetVersion == firmwareVersion)
                    {
                        logger.LogInformation("Silent update for device {DeviceId} to version {Version} completed successfully",
                                            key, info.TargetVersion);
                        info.SilentUpdatePending = false;
                        info.AttemptCount = SilentUpdateMaxAttempts; // Ensure no more attempts
                        break;
                    }
                }
            }
            else if (status == DfuStatus.Failed && failedStatus == DfuFailedToStartEvents.DfuUptoDate)
            {
                // Device is already up to date - no need to retry, this is not really a failure
                foreach (var (key, info) in deviceSilentUpdatePolicies.ToList())
                {
                    var mappedDevice = dfuDeviceProvider.GetDevice(key);
                    
                    if (mappedDevice is not null && mappedDevice.DeviceId == deviceId)
                    {
                        logger.LogInformation("Silent update for device {DeviceId} not needed - device already has target version {Version}",
                                            key, info.TargetVersion);
                        info.SilentUpdatePending = false;
                        info.AttemptCount = SilentUpdateMaxAttempts; // Ensure no more attempts
                        break;
                    }
                }
            }
            else if (status == DfuStatus.Failed || status == DfuStatus.Canceled)
            {
                // If a DFU failed, mark as needing retry if under max attempts
                foreach (var (key, info) in deviceSilentUpdatePolicies)
                {
                    var mappedDevice = dfuDeviceProvider.GetDevice(key);
                    
                    if (mappedDevice is not null && mappedDevice.DeviceId == deviceId)
                    {
                        // AttemptCount was already raised when the DFU was scheduled, so this
                        // compares the attempts spent. Setting pending lets the next check retry
                        // once 10 minutes have passed since LastAttempt.
                        if (info.AttemptCount < SilentUpdateMaxAttempts)
                        {
                            info.SilentUpdatePending = true;
                            logger.LogInformation("Silent update for device {DeviceId} failed/canceled (attempt {AttemptCount}/{MaxAttempts}) - will retry when conditions allow",
                                                 key, info.AttemptCount, SilentUpdateMaxAttempts);
                        }
                        else
                        {
                            info.SilentUpdatePending = false; // Stop trying
                            logger.LogInformation("Silent update for device {DeviceId} failed and max attempts ({MaxAttempts}) reached - giving up",
                                                 key, SilentUpdateMaxAttempts);
                        }

                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Synchronous flags are checked before the async calls, and the first blocking reason
        /// wins. Only that reason is logged.
        /// </summary>
        private async Task<bool> IsBlockedWithLogging(string operationContext)
        {
            // Check if on battery
            if (blockingState.OnBattery)
            {
                logger.LogInformation("System is running on battery power. Postponing {Operation}", operationContext);
                return true;
            }

            // Check if Lens Desktop update is in progress
            if (blockingState.IsLensDesktopUpdateInProgress)
            {
                logger.LogInformation("Lens Desktop update is in progress. Postponing {Operation}", operationContext);
                return true;
            }

            // Check if device DFU is in progress
            if (blockingState.IsDeviceDfuInProgress)
            {
                logger.LogInformation("Device DFU is in progress. Postponing {Operation}", operationContext);
                return true;
            }

            // Check if device is in a call
            if (await blockingState.IsInCallAsync())
            {
                logger.LogInformation("System is in an active call. Postponing {Operation}", operationContext);
                return true;
            }

            // Check comprehensive DFU blocking state
            if (await blockingState.IsBlockedAsync())
            {
                logger.LogInformation("System is in a DFU blocking state. Postponing {Operation}", operationContext);
                return true;
            }

            return false;
        }

        private async Task TryExecuteUpdateAsync(DeviceData? deviceUpdateInfo, bool forceImmediate = false)
        {
            if (deviceUpdateInfo == null)
            {
                logger.LogWarning("Cannot perform update - device data is null");
                return;
            }

            logger.LogDebug("Attempting to execute update for device {DeviceId}, ForceImmediate: {ForceImmediate}", deviceUpdateInfo.DeviceId, forceImmediate);

            try
            {
                // Check if system is blocked
                if (await IsBlockedWithLogging($"update for device {deviceUpdateInfo.DeviceId}"))
                {
                    return;
                }

                // Check if device has sufficient battery
                if (!await HasEnoughBatteryAsync(deviceUpdateInfo.DeviceId))
                {
                    logger.LogDebug("[{DeviceId}] Don't have enough battery to execute DFU", deviceUpdateInfo.DeviceId);
                    return;
                }

                SilentUpdatePolicyInfo? policy = null;

                // Try to find the policy using the proper device ID/Lens ID mapping
                if (!deviceSilentUpdatePolicies.TryGetValue(deviceUpdateInfo.DeviceId, out policy))
                {
                    // If not found by DeviceId, try LensDeviceId
                    if (!string.IsNullOrEmpty(deviceUpdateInfo.LensDeviceId))
                    {
                        deviceSilentUpdatePolicies.TryGetValue(deviceUpdateInfo.LensDeviceId, out policy);
                    }

                    // If still not found, try fuzzy match as a last resort
                    if (policy == null)
                    {
                        // Last resort - look for partial matches
                        var matchingPolicy = deviceSilentUpdatePolicies.Keys
                            .FirstOrDefault(k => string.Equals(k, deviceUpdateInfo.DeviceId, StringComparison.OrdinalIgnoreCase) ||
                                                 (!string.IsNullOrEmpty(deviceUpdateInfo.LensDeviceId) &&
                                                  string.Equals(k, deviceUpdateInfo.LensDeviceId, StringComparison.OrdinalIgnoreCase)));

                        if (matchingPolicy != null)
                        {
                            // This scan uses the same case-insensitive comparison as the
                            // dictionary keys.
                            policy = deviceSilentUpdatePolicies[matchingPolicy];
                        }
                    }
                }

                // Handle policy not found
                if (policy == null)
                {
                    logger.LogWarning("Update failed - no policy found for device {DeviceId} (LensDeviceId: {LensDeviceId})",
                                    deviceUpdateInfo.DeviceId, deviceUpdateInfo.LensDeviceId);
                    return;
                }

                // Check if max attempts reached
                if (policy.AttemptCount >= SilentUpdateMaxAttempts)
                {
                    // The same cap applies when this is reached directly rather than through
                    // CheckForPendingUpdatesAsync.
                    logger.LogInformation("Update for device {DeviceId} has already been attempted {AttemptCount} times and won't be tried again", deviceUpdateInfo.DeviceId, policy.AttemptCount);
                    policy.SilentUpdatePending = false; // Make sure it won't be retried
                    return;
                }

                // Re-verify device exists and is still in scheduler
                var currentDevice = dfuDeviceProvider.GetDevice(deviceUpdateInfo.DeviceId);
                if (currentDevice == null)
                {
                    logger.LogWarning("Cannot perform update - device {DeviceId} no longer found", deviceUpdateInfo.DeviceId);
                    return;
                }

                // Check if device already has the target version installed
                if (!string.IsNullOrEmpty(currentDevice.FirmwareVersion) &&
                    !string.IsNullOrEmpty(policy.TargetVersion) &&
                    IsTargetVersionAlreadyInstalled(currentDevice.FirmwareVersion, policy.TargetVersion))
                {
                    logger.LogInformation("Device {DeviceId} already has the requested firmware version {CurrentVersion} (target: {TargetVersion}) - marking update as completed",
                                        deviceUpdateInfo.DeviceId, currentDevice.FirmwareVersion, policy.TargetVersion);

                    policy.SilentUpdatePending = false;
                    policy.AttemptCount = SilentUpdateMaxAttempts; // Ensure no retries
                    return;
                }

                // Update attempt count and last attempt time before execution
                policy.LastAttempt = DateTime.UtcNow;

                // Only increment attempt count for non-immediate attempts
                // Immediate attempts when call ends don't count against the max attempts
                if (!forceImmediate)
                {
                    // If ScheduleDfu throws below, this increment still counts against the budget,
                    // and pending stays set.
                    policy.AttemptCount++;
                }

                if (logger.IsEnabled(LogLevel.Information))
                {
                    if (forceImmediate)
                    {
                        logger.LogInformation("Immediate update for device {DeviceId} to version {Version}, attempt {AttemptCount} of {MaxAttempts}",
                                            deviceUpdateInfo.DeviceId, policy.TargetVersion, policy.AttemptCount, SilentUpdateMaxAttempts);
                    }
                    else
                    {
                        logger.LogInformation("Update attempt {AttemptCount} of {MaxAttempts} for device {DeviceId} to version {Version}",
                                            policy.AttemptCount, SilentUpdateMaxAttempts, deviceUpdateInfo.DeviceId, policy.TargetVersion);
                    }
                }

                // Schedule the update via the scheduler using policy target version
                var scheduleRequest = new ScheduleDfuRequested
                {
                    Id                 = Guid.NewGuid(),
                    DeviceId           = deviceUpdateInfo.DeviceId,
                    FirmwareVersion    = policy.TargetVersion,
                    IsTimeToExecuteDfu = true,
                    PolicyRequested    = true,
                    SilentUpdate       = true
                };

                logger.LogDebug("Scheduling DFU execution for device {DeviceId}, RequestId={RequestId}, version={TargetVersion}",
                                deviceUpdateInfo.DeviceId, scheduleRequest.Id, policy.TargetVersion);

                // Schedule the actual update
                dfuDeviceProvider.ScheduleDfu(scheduleRequest);

                // Clear the pending flag so we don't keep trying while the update is in progress
                policy.SilentUpdatePending = false;

                logger.LogInformation("Update scheduled for device {DeviceId}, policy marked as not pending", deviceUpdateInfo.DeviceId);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Error trying to execute update for device {DeviceId} (LensDeviceId: {LensDeviceId})",
                               deviceUpdateInfo.DeviceId, deviceUpdateInfo.LensDeviceId);
            }
        }

        /// <inheritdoc />
        public async Task<bool> HasEnoughBatteryAsync(string deviceId)
        {
            const double awaitBatteryUpdateRetryInSeconds = 0.5;
            var          maxWaitTime                         = TimeSpan.FromSeconds(10); // Don't wait more than 10 seconds
            var          startTime                           = DateTime.UtcNow;
            
            // This polls every 0.5 seconds for up to 10 seconds, about 20 polls, and cannot be
            // cancelled. A device whose status never arrives is treated as having enough battery.
            while (!DeviceIdDfuBatterySufficiencyPairs.ContainsKey(deviceId))
            {
                // Add timeout to prevent indefinite blocking
                if (DateTime.UtcNow - startTime > maxWaitTime)
                {
                    logger.LogWarning("Timeout waiting for battery status for device {DeviceId}, assuming sufficient", deviceId);
                    return true; // Assume sufficient to prevent blocking indefinitely
                }
                
                await Task.Delay(TimeSpan.FromSeconds(awaitBatteryUpdateRetryInSeconds));
            }

            return DeviceIdDfuBatterySufficiencyPairs[deviceId];
        }

        /// <inheritdoc />
        public bool IsTargetVersionAlreadyInstalled(string currentVersion, string targetVersion)
        {
            try
            {
                // Normalize both versions by trimming leading 'v' before comparison
                var normalizedCurrent = VersionsHelper.TrimPrecedingLetterVFromVersionString(currentVersion);
                var normalizedTarget = VersionsHelper.TrimPrecedingLetterVFromVersionString(targetVersion);
                
                // A positive result is treated as current newer than target (a downgrade) and a
                // negative one as an upgrade. Only equality blocks the update.
                var comparison = VersionsHelper.Compare(normalizedCurrent, normalizedTarget);

                // Only prevent update if the versions are exactly equal
                if (comparison == 0)
                {
                    logger.LogDebug("Device has exactly the requested firmware version: {CurrentVersion} matches {TargetVersion}",
                                    currentVersion, targetVersion);
                    return true;
                }

                // For any other case (upgrades or downgrades), allow the update
                if (logger.IsEnabled(LogLevel.Debug))
                {
                    var updateDirection = comparison > 0 ? "downgrade" : "upgrade";
                    logger.LogDebug("Device firmware {Direction} will be allowed: current {CurrentVersion} to target {TargetVersion}",
                                    updateDirection, currentVersion, targetVersion);
                }

                return false;
            }
            catch (ArgumentException ex)
            {
                // If we can't normalize one of the versions, log and proceed with the update
                // Better to update than to risk leaving device on old firmware
                logger.LogWarning(ex, "Failed to compare versions ({CurrentVersion} vs {TargetVersion}) - assuming different versions",
                                currentVersion, targetVersion);
                return false; // Allow the update if we can't determine
            }
        }

        /// <summary>
        /// Handles non-silent (postponable) update policies by publishing an event for the UI layer.
        /// </summary>
        private void HandleNonSilentPolicy(PoliciesUpdatePostponeChanged policyUpdate)
        {
            logger.LogInformation("Received postponable update policy for device {DeviceId}/{LensDeviceId}: Version={Version}, AllowUpdatePostponeTimes={AllowUpdatePostponeTimes}",
                policyUpdate.DeviceId, policyUpdate.LensDeviceId, policyUpdate.Version, policyUpdate.AllowUpdatePostponeTimes);

            // Remove any existing silent update policies for this device since it's now postponable
            deviceSilentUpdatePolicies.TryRemove(policyUpdate.LensDeviceId, out _);

            // Also try to remove by various device ID mappings
            var mappedDevice = dfuDeviceProvider.GetDevice(policyUpdate.DeviceId);
            if (mappedDevice != null)
            {
                // The mapped IDs can differ from the IDs in the message, so they are removed as
                // well.
                deviceSilentUpdatePolicies.TryRemove(mappedDevice.DeviceId, out _);

                if (mappedDevice.LensDeviceId != null)
                {
                    deviceSilentUpdatePolicies.TryRemove(mappedDevice.LensDeviceId, out _);
                }
            }

            // Publish an event for the UI layer to handle the postponable update
            subscription.Publish(new PostponableFirmwareUpdateAvailable
            {
                DeviceId                 = policyUpdate.DeviceId,
                LensDeviceId             = policyUpdate.LensDeviceId,
                Version                  = policyUpdate.Version,
                AllowUpdatePostponeTimes = policyUpdate.AllowUpdatePostponeTimes
            });

            logger.LogDebug("Published postponable firmware update notification for device {DeviceId}/{LensDeviceId}",
                policyUpdate.DeviceId, policyUpdate.LensDeviceId);
        }

        /// <summary>
        /// Handles silent (non-postponable) update policies.
        /// </summary>
        private async Task HandleSilentPolicyAsync(PoliciesUpdatePostponeChanged policyUpdate, bool isUseLatestPolicy)
        {
            // Find the device data for this policy using any available device ID
            var deviceData = FindDeviceData(policyUpdate);
            if (deviceData == null)
            {
                logger.LogWarning("Cannot apply update policy - device not found using any matching: DeviceId={DeviceId}, LensDeviceId={LensDeviceId}",
                    policyUpdate.DeviceId, policyUpdate.LensDeviceId);
                return;
            }

            // Determine the target version (null for latest)
            string? targetVersion = policyUpdate.Version;
            if (isUseLatestPolicy)
            {
                // A null result keeps any policy already registered for the device, unlike the
                // empty-version case below, which removes it.
                targetVersion = await ResolveLatestVersionAsync(deviceData);
                if (string.IsNullOrEmpty(targetVersion))
                {
                    return; // Error already logged in ResolveLatestVersionAsync
                }
            }

            // For specific version policies, ensure we have a valid target version
            if (string.IsNullOrEmpty(targetVersion))
            {
                logger.LogWarning("Cannot apply update policy with empty version for device {DeviceId}", deviceData.DeviceId);
                // A specific-version policy with no version leaves nothing to install. Any
                // policies held under either device ID are dropped.
                RemovePoliciesForDevice(deviceData.DeviceId, deviceData.LensDeviceId);
                return;
            }

            // Check if device already has the target version installed
            if (!string.IsNullOrEmpty(deviceData.FirmwareVersion) &&
                IsTargetVersionAlreadyInstalled(deviceData.FirmwareVersion, targetVersion))
            {
                logger.LogInformation("Device {DeviceId} already has the {PolicyType} firmware version {CurrentVersion} (target: {TargetVersion}) - ignoring update policy",
                    deviceData.DeviceId, isUseLatestPolicy ? "latest available" : "requested", deviceData.FirmwareVersion, targetVersion);

                // The device already runs the target, so the policy is dropped instead of being
                // stored as complete.
                RemovePoliciesForDevice(deviceData.DeviceId, deviceData.LensDeviceId);
                return;
            }

            // Create and register the silent update policy
            var policyKey = policyUpdate.LensDeviceId;
            var previousPolicy = deviceSilentUpdatePolicies.GetValueOrDefault(policyKey);

            // Only reset attempt count if the target version changed, otherwise preserve it
            var shouldResetAttempts = previousPolicy == null ||
                                      !string.Equals(previousPolicy.TargetVersion, targetVersion, StringComparison.OrdinalIgnoreCase);

            // A new object replaces any previous one. RegisterPolicy then points every ID key at
            // it, so no key keeps the old instance.
            var policyInfo = new SilentUpdatePolicyInfo
            {
                TargetVersion = targetVersion,
                SilentUpdatePending = true,
                LastAttempt = DateTime.MinValue,
                AttemptCount = shouldResetAttempts ? 0 : previousPolicy?.AttemptCount ?? 0,
                DeviceId = deviceData.DeviceId,
                LensDeviceId = deviceData.LensDeviceId,
                AllowUpdatePostponeTimes = policyUpdate.AllowUpdatePostponeTimes
            };

            // The policy is registered before the immediate attempt. A blocked or low-battery
            // device keeps a pending policy for the event-driven checks.
            RegisterPolicy(policyKey, deviceData, policyInfo);

            logger.LogInformation("Registered device {LensDeviceId} for update to {PolicyType} version {Version} (Attempt count: {AttemptCount})",
                policyKey, isUseLatestPolicy ? "latest" : "specific", targetVersion, policyInfo.AttemptCount);

            // Try immediate update if conditions are met
            await TryExecuteImmediateUpdateAsync(deviceData, policyInfo);
        }

        /// <summary>
        /// Finds device data using any available ID mapping.
        /// </summary>
        private DeviceData? FindDeviceData(PoliciesUpdatePostponeChanged policyUpdate)
        {
            // Start with the provided DeviceId
            var deviceData = dfuDeviceProvider.GetDevice(policyUpdate.DeviceId);

            // Try LensDeviceId if different
            if (deviceData == null && !string.Equals(policyUpdate.DeviceId, policyUpdate.LensDeviceId, StringComparison.OrdinalIgnoreCase))
            {
                // This second lookup runs only when the two IDs differ, ignoring case.
                deviceData = dfuDeviceProvider.GetDevice(policyUpdate.LensDeviceId);

                if (deviceData != null && logger.IsEnabled(LogLevel.Information))
                {
                    logger.LogInformation("Found device using LensDeviceId instead of DeviceId: {LensDeviceId}", policyUpdate.LensDeviceId);
                }
            }

            // Log detailed error if device still not found
            if (deviceData == null)
            {
                // The full device list is fetched only after both direct lookups fail.
                var allDevices = dfuDeviceProvider.GetAllDevices();
                logger.LogWarning("Received update policy for device that couldn't be found directly: DeviceId={DeviceId}, LensDeviceId={LensDeviceId}",
                    policyUpdate.DeviceId, policyUpdate.LensDeviceId);

                if (allDevices.Any())
                {
                    logger.LogDebug("Available devices: {DeviceList}",
                        string.Join(", ", allDevices.Select(d => $"{d.DeviceId}/{d.LensDeviceId}")));

                    // Last-resort fuzzy matching
                    var matchingDevice = allDevices.FirstOrDefault(d =>
                        string.Equals(d.LensDeviceId, policyUpdate.LensDeviceId, StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(d.LensDeviceId, policyUpdate.DeviceId, StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(d.DeviceId, policyUpdate.LensDeviceId, StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(d.DeviceId, policyUpdate.DeviceId, StringComparison.OrdinalIgnoreCase));

                    if (matchingDevice != null)
                    {
                        deviceData = matchingDevice;
                        logger.LogInformation("Found device with fuzzy matching: DeviceId={DeviceId}, LensDeviceId={LensDeviceId}",
                            matchingDevice.DeviceId, matchingDevice.LensDeviceId);
                    }
                }
                else
                {
                    logger.LogWarning("No devices are currently tracked by the DFU scheduler");
                }
            }

            return deviceData;
        }

        /// <summary>
        /// Resolves the latest available firmware version for a device.
        /// </summary>
        private async Task<string?> ResolveLatestVersionAsync(DeviceData deviceData)
        {
            logger.LogInformation("Processing 'use_latest=true' policy for device {DeviceId} (LensProductId: {LensProductId})",
                deviceData.DeviceId, deviceData.LensProductId);

            try
            {
                // Only the second tuple element is used. Any exception, like an empty result, is
                // reported as null.
                var (_, latestVersion) = await firmwareVersionGetter.GetAvailableFirmwareVersions(deviceData.LensProductId);
                if (string.IsNullOrEmpty(latestVersion))
                {
                    logger.LogWarning("No firmware versions available for device {DeviceId} with product ID {LensProductId}",
                        deviceData.DeviceId, deviceData.LensProductId);
                    return null;
                }

                logger.LogInformation("Latest available firmware for device {DeviceId} is version {LatestVersion}",
                    deviceData.DeviceId, latestVersion);

                return latestVersion;
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Failed to get latest available firmware version for device {DeviceId} with product ID {LensProductId}",
                    deviceData.DeviceId, deviceData.LensProductId);
                return null;
            }
        }

        /// <summary>
        /// Registers policy across all device ID mappings for consistent lookup.
        /// </summary>
        private void RegisterPolicy(string policyKey, DeviceData deviceData, SilentUpdatePolicyInfo policy)
        {
            deviceSilentUpdatePolicies[policyKey] = policy;

            // Also register under device ID if different
            if (!string.Equals(deviceData.DeviceId, policyKey, StringComparison.OrdinalIgnoreCase))
            {
                deviceSilentUpdatePolicies[deviceData.DeviceId] = policy;
            }

            // And under LensDeviceId if available and different
            if (deviceData.LensDeviceId != null && !string.Equals(deviceData.LensDeviceId, policyKey, StringComparison.OrdinalIgnoreCase))
            {
                deviceSilentUpdatePolicies[deviceData.LensDeviceId] = policy;
            }
        }

        /// <summary>
        /// Attempts immediate update execution if all conditions are met.
        /// </summary>
        private async Task TryExecuteImmediateUpdateAsync(DeviceData deviceData, SilentUpdatePolicyInfo policy)
        {
            // The installed version was checked by the caller, so it is not checked again here.
            var canUpdateImmediately = await CanExecuteImmediately(deviceData.DeviceId, policy);
            if (canUpdateImmediately)
            {
                logger.LogInformation("Immediately executing update for device {DeviceId} as all conditions are met", deviceData.DeviceId);

                // Create and schedule the update
                var scheduleRequest = new ScheduleDfuRequested
                {
                    Id = Guid.NewGuid(),
                    DeviceId = deviceData.DeviceId,
                    FirmwareVersion = policy.TargetVersion,
                    IsTimeToExecuteDfu = true,
                    PolicyRequested = true,
                    SilentUpdate = true
                };

                // Update attempt tracking
                policy.LastAttempt = DateTime.UtcNow;
                // Immediate attempts always count against the budget, unlike forceImmediate
                // attempts in TryExecuteUpdateAsync.
                policy.AttemptCount++;

                logger.LogInformation("Scheduling immediate update attempt {AttemptCount} of {MaxAttempts} for device {DeviceId} to version {Version}",
                    policy.AttemptCount, SilentUpdateMaxAttempts, deviceData.DeviceId, policy.TargetVersion);

                dfuDeviceProvider.ScheduleDfu(scheduleRequest);
                policy.SilentUpdatePending = false;
            }
            else if (policy.AttemptCount >= SilentUpdateMaxAttempts)
            {
                policy.SilentUpdatePending = false;
            }
        }

        /// <summary>
        /// Checks if update can be executed immediately based on system state.
        /// </summary>
        private async Task<bool> CanExecuteImmediately(string deviceId, SilentUpdatePolicyInfo policy)
        {
            // Check if system is blocked
            if (await IsBlockedWithLogging($"update for device {deviceId}"))
            {
                return false;
            }

            // Check battery status
            var hasBattery = await HasEnoughBatteryAsync(deviceId);
            // The battery wait of up to 10 seconds runs only when the system is not blocked.
            if (hasBattery && policy.AttemptCount < SilentUpdateMaxAttempts)
            {
                return true;
            }

            var reason = !hasBattery ? "insufficient device battery" :
                        policy.AttemptCount >= SilentUpdateMaxAttempts ? "maximum attempts reached" :
                        "unknown reason";

            logger.LogInformation("Update for device {DeviceId} postponed due to {reason}", deviceId, reason);
            return false;
        }
    }
}
