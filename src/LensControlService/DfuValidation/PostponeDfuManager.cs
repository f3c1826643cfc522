/*
 * Tracks per-device postponements of a firmware update (DFU) and persists the per-device records
 * in an object database under a fixed key, reloading them when constructed. Policy changes replace
 * a device's record and reset its counter only when the compared policy fields differ. Each
 * postpone request increments the counter, moves the deadline forward by a configured number of
 * hours and arms a recheck, or schedules the update once the allowed count is exceeded. Overdue
 * processing selects devices whose allowed count is reached and whose deadline has passed, marks
 * them active, stores a snapshot and calls the supplied scheduler. HandleDfuSucceeded and
 * HandleDfuFailed later discard or restore that snapshot.
 */
using System.Collections.Concurrent;
using LensControlService.Events;
using LensControlService.Interfaces;
using LensControlService.Interfaces.Configuration;
using LensControlService.Interfaces.Database;
using LensControlService.Utilities;
using LensControlService.Utilities.ConfigurationOptions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace LensControlService.DfuValidation;

// Encapsulates all state and logic for postponed DFU handling.
internal sealed class PostponeDfuManager : IPostponeDfuManager
{
    /// <summary>
    /// Means no limit. Both limit checks also skip an allowed count of 0, so neither -1 nor 0 ever
    /// forces an update.
    /// </summary>
    private const int UnlimitedPostpones = -1;
    private const string PostponeDfuKeyName = "PostponeDFUData";

    private readonly ILogger logger;
    private readonly IObjectDatabase database;
    private readonly ITaskHelper taskHelper;
    /// <summary>
    /// Each postpone moves the deadline forward by this many hours, and the follow-up recheck waits
    /// this long.
    /// </summary>
    private readonly double postponeDfuInHours;
    private readonly string databaseKeyDirectory;

    public PostponeDfuManager(
        ILogger<PostponeDfuManager> logger,
        IObjectDatabase database,
        ITaskHelper taskHelper,
        IOptions<DfuOptions> dfuOptions,
        IOptions<ConstantsOptions> constantsOptions)
    {
        this.logger = logger;
        this.database = database;
        this.taskHelper = taskHelper;
        postponeDfuInHours = dfuOptions.Value.PostponeDfuInHours;
        databaseKeyDirectory = constantsOptions.Value.ServiceProgramDataPath;

        // load existing persisted state
        PostponeDataPairs = database.Read<ConcurrentDictionary<string, PostponeUpdateData>>(
            PostponeDfuKeyName,
            constantsOptions.Value.ServiceProgramDataPath) ?? [];

        // Only PostponeDataPairs is loaded from storage, so snapshots and active-DFU markers start
        // empty on every construction and do not survive a restart.
        PendingDfuPostponeData = [];
        DevicesWithActiveDfu = [];
    }

    /// <summary>
    /// Keyed by device id. This is the only persisted state: postpone count, deadline and target
    /// firmware for each device.
    /// </summary>
    public ConcurrentDictionary<string, PostponeUpdateData> PostponeDataPairs { get; }

    /// <summary>
    /// Holds a copy of a device's record taken just before an overdue DFU is scheduled, so
    /// HandleDfuFailed can put it back.
    /// </summary>
    public ConcurrentDictionary<string, PostponeUpdateData> PendingDfuPostponeData { get; }

    /// <summary>
    /// Only the presence of a key is checked. Entries are added by ExecuteOverduePostponesAsync and
    /// removed on success, on failure or when scheduling fails.
    /// </summary>
    public ConcurrentDictionary<string, bool> DevicesWithActiveDfu { get; }

    // Persist the PostponeDataPairs container to disk.
    public void Save()
    {
        // The whole dictionary is written on each call, not just the entry that changed.
        database.Save(PostponeDataPairs, PostponeDfuKeyName, databaseKeyDirectory);
    }

    /// <summary>
    /// Re-arms the wait for devices whose persisted deadline is still in the future. The returned
    /// task completes only after every wait has elapsed or been cancelled.
    /// </summary>
    public async Task RestartWaitingForUnfinishedPostponesAsync(Action<string> startDfuCheckNow, CancellationToken cancellationToken)
    {
        List<Task>? restartingTasks = [];
        foreach (var (deviceId, postponeData) in PostponeDataPairs)
        {
            // A null or already passed deadline arms no timer and is only logged.
            if (postponeData.DateWhenPostponeFinishes is not null && postponeData.DateWhenPostponeFinishes >= DateTime.UtcNow)
            {
                // One second is added so the check fires just after the deadline. For example,
                // with the deadline at 10:00:00 and the time now 09:30:00, the wait is 30 min 1 s.
                TimeSpan recheckAfter = postponeData.DateWhenPostponeFinishes.Value - DateTime.UtcNow + TimeSpan.FromSeconds(1);

                restartingTasks.Add(Task.Run(async () =>
                {
                    try
                    {
                        await taskHelper.Delay(recheckAfter, cancellationToken);
                        startDfuCheckNow(deviceId);
                    }
                    catch (OperationCanceledException)
                    {
                        // On cancellation the delay ends quietly and startDfuCheckNow is not
                        // called for that device.
                        logger.LogTrace("Canceling restarting unfinished postpones, shuting down");
                    }
                }, cancellationToken));
            }
            else
            {
                logger.LogTrace("[{DeviceId:l}] has no ongoing postpones", deviceId);
            }
        }

        await Task.WhenAll(restartingTasks);
    }

    /// <summary>
    /// Only the snapshot and the active marker are dropped. The stored record in PostponeDataPairs
    /// is left as it is.
    /// </summary>
    public void HandleDfuSucceeded(string deviceId)
    {
        // DFU succeeded - remove pending state cache
        PendingDfuPostponeData.TryRemove(deviceId, out _);
        DevicesWithActiveDfu.TryRemove(deviceId, out _);
        logger.LogDebug("[{DeviceId}] DFU succeeded - cleared pending postpone state and active DFU flag", deviceId);
    }

    public void HandleDfuFailed(string deviceId)
    {
        // DFU failed - restore original counter from pending state
        DevicesWithActiveDfu.TryRemove(deviceId, out _);
        // The active marker is removed whether or not a snapshot exists. When one does, it
        // overwrites or re-adds the stored record, which brings back the counter and deadline from
        // before scheduling, and it is then persisted.
        if (PendingDfuPostponeData.TryRemove(deviceId, out var savedState))
        {
            PostponeDataPairs.AddOrUpdate(
                deviceId,
                _ => savedState,
                (_, _) => savedState);
            Save();
            logger.LogInformation(
                "[{DeviceId}] DFU failed - restored postpone state (NumberOfPostpones={NumberOfPostpones}, DateWhenPostponeFinishes={DateWhenPostponeFinishes})",
                deviceId, savedState.NumberOfPostpones, savedState.DateWhenPostponeFinishes);
        }
        else
        {
            logger.LogDebug("[{DeviceId}] DFU failed but no pending postpone state to restore", deviceId);
        }
    }

    public bool IsDfuActiveForDevice(string deviceId)
    {
        return DevicesWithActiveDfu.ContainsKey(deviceId);
    }

    public void ClearPostponeStatusForDevice(string deviceId)
    {
        // Does nothing when the device has no record.
        if (!PostponeDataPairs.TryGetValue(deviceId, out var existing))
        {
            logger.LogDebug("[{DeviceId}] ClearPostponeStatusForDevice called but no existing postpone data found", deviceId);
            return;
        }

        logger.LogInformation(
            "[{DeviceId}] Clearing postpone status (was: NumberOfPostpones={NumberOfPostpones}, AllowedPostpones={AllowedNumberOfPostpones}, DateWhenPostponeFinishes={DateWhenPostponeFinishes})",
            deviceId, existing.NumberOfPostpones, existing.AllowedNumberOfPostpones, existing.DateWhenPostponeFinishes);

        // Resets only the counter and the deadline and keeps every policy field. A new instance
        // replaces the old one, and the stepped list is copied so the two records do not share a
        // list.
        var cleared = new PostponeUpdateData
        {
            NumberOfPostpones = 0,
            DateWhenPostponeFinishes = null,
            AllowedNumberOfPostpones = existing.AllowedNumberOfPostpones,
            UseLatest = existing.UseLatest,
            Version = existing.Version,
            ArchiveUrl = existing.ArchiveUrl,
            SilentUpdateProcessed = existing.SilentUpdateProcessed,
            ReleaseNotesUrl = existing.ReleaseNotesUrl,
            IsExplicitTarget = existing.IsExplicitTarget,
            SteppedVersionsList = existing.SteppedVersionsList.ToList(),
            IgnorePolicyDfuAndUseReleaseChannel = existing.IgnorePolicyDfuAndUseReleaseChannel,
        };

        PostponeDataPairs[deviceId] = cleared;
        Save();
    }

    // Whether incoming policy is same as existing policy
    public static bool IsSamePolicy(PoliciesUpdatePostponeChanged incomingPolicy, PostponeUpdateData currentPolicy)
    {
        // Compares only these five fields. A change in fields such as
        // IgnorePolicyDfuAndUseReleaseChannel alone counts as the same policy and is not stored.
        return currentPolicy.ReleaseNotesUrl == incomingPolicy.ReleaseNotesUrl
            && currentPolicy.UseLatest == incomingPolicy.UseLatest
            && currentPolicy.AllowedNumberOfPostpones == incomingPolicy.AllowUpdatePostponeTimes
            && currentPolicy.ArchiveUrl == incomingPolicy.ArchiveUrl
            && currentPolicy.Version == incomingPolicy.Version;
    }

    public void UpdatePostponeData(PoliciesUpdatePostponeChanged policyChanged)
    {
        // Rejected only when UseLatest is explicitly false and no version is given.
        if (policyChanged.UseLatest == false && string.IsNullOrWhiteSpace(policyChanged.Version))
        {
            logger.LogWarning("[{DeviceId}] Ignoring policy update: explicit version required when UseLatest == false", policyChanged.DeviceId);
            return;
        }

        // Set inside the AddOrUpdate delegates and used only to decide whether to persist. It
        // stays false when an identical policy leaves the record untouched.
        var updated = false;
        PostponeDataPairs.AddOrUpdate(
            policyChanged.DeviceId,
            _ =>
            {
                updated = true;
                // A device seen for the first time starts with zero postpones and no deadline, and
                // null strings are stored as empty.
                return new PostponeUpdateData
                {
                    NumberOfPostpones = 0,
                    DateWhenPostponeFinishes = null,
                    AllowedNumberOfPostpones = policyChanged.AllowUpdatePostponeTimes,
                    UseLatest = policyChanged.UseLatest,
                    Version = policyChanged.Version ?? string.Empty,
                    ArchiveUrl = policyChanged.ArchiveUrl ?? string.Empty,
                    ReleaseNotesUrl = policyChanged.ReleaseNotesUrl ?? string.Empty,
                    IgnorePolicyDfuAndUseReleaseChannel = policyChanged.IgnorePolicyDfuAndUseReleaseChannel,
                };
            },
            (_, existing) =>
            {
                if (IsSamePolicy(policyChanged, existing))
                {
                    // Returning the same instance keeps the current count and deadline for an
                    // unchanged policy.
                    return existing;
                }

                updated = true;
                // A differing policy discards the count and deadline. SilentUpdateProcessed,
                // IsExplicitTarget and the stepped list are not copied from the old record.
                return new PostponeUpdateData
                {
                    NumberOfPostpones = 0,
                    DateWhenPostponeFinishes = null,
                    AllowedNumberOfPostpones = policyChanged.AllowUpdatePostponeTimes,
                    UseLatest = policyChanged.UseLatest,
                    Version = policyChanged.Version ?? string.Empty,
                    ArchiveUrl = policyChanged.ArchiveUrl ?? string.Empty,
                    ReleaseNotesUrl = policyChanged.ReleaseNotesUrl ?? string.Empty,
                    IgnorePolicyDfuAndUseReleaseChannel = policyChanged.IgnorePolicyDfuAndUseReleaseChannel,
                };
            });

        if (updated)
        {
            Save();
        }
    }

    /// <summary>
    /// Returns true when the device already runs the target version according to
    /// VersionsHelper.Compare. In that case it also resets the postpone counter, so the caller
    /// skips scheduling.
    /// </summary>
    private bool HasDeviceAlreadyRequestedFirmwareAndLog(DeviceData currentDeviceData, PostponeUpdateData postponeDataForCurrentDevice)
    {
        // Compare versions normalized (trim leading 'v')
        var currentDeviceVersionNormalized = VersionsHelper.TrimPrecedingLetterVFromVersionString(currentDeviceData.FirmwareVersion);
        var postponeVersionNormalized = VersionsHelper.TrimPrecedingLetterVFromVersionString(postponeDataForCurrentDevice.Version);
        if (VersionsHelper.Compare(currentDeviceVersionNormalized, postponeVersionNormalized) == 0)
        {
            logger.LogInformation("[{DeviceId}] Device already has the firmware version {CurrentVersion} requested for update - skipping DFU scheduling",
                currentDeviceData.DeviceId, currentDeviceData.FirmwareVersion);
            ClearMadePostpones(currentDeviceData);
            return true;
        }
        return false;
    }

    private void ClearMadePostpones(DeviceData currentDeviceData)
    {
        // Changes the stored record in place and resets only the counter. The deadline and policy
        // fields stay as they are.
        PostponeDataPairs[currentDeviceData.DeviceId].NumberOfPostpones = 0;
        Save();
    }

    /// <inheritdoc/>
    public async Task HandlePostponedDfuRequestedAsync(
        PostponeDFURequested requested,
        Func<string, Task> startDfuCheckNow,
        Func<bool, string, string, string, bool, bool, bool, Task<bool>> tryScheduleDfuAsync,
        CancellationToken gracefulShutdownToken)
    {
        // Used only for the debug log below.
        var currentState = PostponeDataPairs.TryGetValue(requested.DeviceId, out var existingData)
            ? $"NumberOfPostpones={existingData.NumberOfPostpones}, AllowedPostpones={existingData.AllowedNumberOfPostpones}, DateWhenPostponeFinishes={existingData.DateWhenPostponeFinishes}"
            : "no existing postpone data";

        logger.LogDebug("[{DeviceId}] HandlePostponedDfuRequested called (current state: {CurrentState}, ActiveDfu={IsActiveDfu})",
            requested.DeviceId,
            currentState,
            IsDfuActiveForDevice(requested.DeviceId));

        // Postpone requests are not counted while an overdue DFU is in flight for the device.
        if (IsDfuActiveForDevice(requested.DeviceId))
        {
            logger.LogInformation("[{DeviceId}] Ignoring postpone request - DFU is currently in progress for this device", requested.DeviceId);
            return;
        }

        // Computed once, so a new record and an updated record get the same deadline.
        var nowPlus = DateTime.UtcNow.AddHours(postponeDfuInHours);

        // A device without a record gets a count of 1 and no policy fields. An existing record is
        // copied with its count incremented, for example from 3 to 4.
        var updatedPair = PostponeDataPairs.AddOrUpdate(
            requested.DeviceId,
            _ => new PostponeUpdateData
            {
                NumberOfPostpones = 1,
                DateWhenPostponeFinishes = nowPlus,
                UseLatest = default,
            },
            (_, existing) => new PostponeUpdateData
            {
                NumberOfPostpones = existing.NumberOfPostpones + 1,
                DateWhenPostponeFinishes = nowPlus,
                AllowedNumberOfPostpones = existing.AllowedNumberOfPostpones,
                UseLatest = existing.UseLatest,
                Version = existing.Version,
                ArchiveUrl = existing.ArchiveUrl,
                SilentUpdateProcessed = existing.SilentUpdateProcessed,
                ReleaseNotesUrl = existing.ReleaseNotesUrl,
                IsExplicitTarget = existing.IsExplicitTarget,
                SteppedVersionsList = existing.SteppedVersionsList.ToList(),
                IgnorePolicyDfuAndUseReleaseChannel = existing.IgnorePolicyDfuAndUseReleaseChannel,
            });

        logger.LogInformation(
            "[{DeviceId}] Postpone recorded (NumberOfPostpones={NumberOfPostpones}, AllowedPostpones={AllowedPostpones}, DateWhenPostponeFinishes={DateWhenPostponeFinishes})",
            requested.DeviceId,
            updatedPair.NumberOfPostpones,
            updatedPair.AllowedNumberOfPostpones,
            updatedPair.DateWhenPostponeFinishes);

        // With an allowed count of 3, the fourth request (count 4 > 3) schedules the update at
        // once instead of postponing again.
        if (updatedPair.AllowedNumberOfPostpones != UnlimitedPostpones &&
            updatedPair.AllowedNumberOfPostpones != 0 &&
            updatedPair.NumberOfPostpones > updatedPair.AllowedNumberOfPostpones)
        {
            logger.LogInformation("[{DeviceId}] Postpone limit reached ({NumberOfPostpones}/{AllowedPostpones}), scheduling DFU",
                requested.DeviceId, updatedPair.NumberOfPostpones, updatedPair.AllowedNumberOfPostpones);

            // A null UseLatest is treated as true.
            await tryScheduleDfuAsync(updatedPair.UseLatest ?? true, requested.DeviceId, updatedPair.Version!,
                updatedPair.ArchiveUrl!, true, false, true);
            return;
        }

        // Persisted before starting both the immediate check and the delayed recheck.
        Save();

        // Runs the immediate check and the delayed recheck together, so this task does not
        // complete until the postpone interval ends or shutdown cancels it.
        await Task.WhenAll(
            startDfuCheckNow(requested.DeviceId),
            ScheduleRecheckAfterPostponeAsync(requested.DeviceId, startDfuCheckNow, gracefulShutdownToken));
    }

    private async Task ScheduleRecheckAfterPostponeAsync(
        string deviceId,
        Func<string, Task> startDfuCheckNow,
        CancellationToken gracefulShutdownToken)
    {
        try
        {
            // For example, a 24-hour setting gives a wait of 24 h 1 s, so the recheck lands just
            // after the deadline.
            var waitFor = TimeSpan.FromHours(postponeDfuInHours).Add(TimeSpan.FromSeconds(1));
            await taskHelper.Delay(waitFor, gracefulShutdownToken);
            await startDfuCheckNow(deviceId);
        }
        catch (OperationCanceledException)
        {
            // Only cancellation is caught here. Exceptions from startDfuCheckNow propagate to the
            // caller.
            logger.LogTrace("Canceling scheduled recheck after postpone, shutting down");
        }
    }

    public async Task ExecuteOverduePostponesAsync(
        ConcurrentDictionary<string, DeviceData> devicesData,
        Func<DeviceData, List<DFUWarning>, Task> checkRequirementsForOverdueAsync,
        Func<bool, string, string, string, bool, bool, bool, Task<bool>> tryScheduleDfuAsync,
        CancellationToken gracefulShutdownToken)
    {
        var now = DateTime.UtcNow;
        // Selects records whose limit is set (not -1 or 0), whose count has reached it and whose
        // deadline has passed. Here reaching the limit is enough: with an allowed count of 3, a
        // count of 3 qualifies.
        var devicesPostponeDataForDfu = PostponeDataPairs
            .Where(x => x.Value.AllowedNumberOfPostpones != UnlimitedPostpones
                && x.Value.AllowedNumberOfPostpones != 0
                && x.Value.AllowedNumberOfPostpones <= x.Value.NumberOfPostpones
                && x.Value.DateWhenPostponeFinishes.HasValue && x.Value.DateWhenPostponeFinishes.Value <= now)
            .ToList();
        var devicesIdsForDfu = devicesPostponeDataForDfu.Select(x => x.Key).ToList();
        // Records for devices missing from devicesData are skipped.
        var devicesDataOverLimit = devicesData.Where(x => devicesIdsForDfu.Contains(x.Key)).Select(x => x.Value).ToList();
        if (devicesDataOverLimit.Count == 0)
        {
            logger.LogInformation("No device with expired postpone DFU.");
            return;
        }

        foreach (var currentDeviceData in devicesDataOverLimit)
        {
            // Cancellation is checked only between devices, not during a callback.
            if (gracefulShutdownToken.IsCancellationRequested)
            {
                logger.LogInformation("Cancellation requested – aborting overdue DFU processing loop.");
                break;
            }

            var postponeDataForCurrentDevice =
                devicesPostponeDataForDfu.FirstOrDefault(x => x.Key == currentDeviceData.DeviceId).Value;
            // Guards against a device id with no matching entry in the filtered list.
            if (postponeDataForCurrentDevice == null)
            {
                continue;
            }

            // Without a firmware version no comparison is possible. The device is left for a later
            // run.
            if (string.IsNullOrWhiteSpace(currentDeviceData.FirmwareVersion))
            {
                logger.LogDebug("[{DeviceId}] Firmware version is not available at the moment, ignoring overdue postpone DFU", currentDeviceData.DeviceId);
                continue;
            }

            if (HasDeviceAlreadyRequestedFirmwareAndLog(currentDeviceData, postponeDataForCurrentDevice))
            {
                continue;
            }

            // The callback fills the list. Any warning in the blocking set skips the device for
            // this run.
            var listOfStatusesForCurrentDevice = new List<DFUWarning>();
            await checkRequirementsForOverdueAsync(currentDeviceData, listOfStatusesForCurrentDevice);

            if (listOfStatusesForCurrentDevice.Intersect(DFUWarningUtilities.WarningsBlockingDFU).Any())
            {
                logger.LogWarning("[{DeviceId}] Device is not ready for executing overdue postpone DFU, current statuses: {Statuses}",
                    currentDeviceData.DeviceId, string.Join(", ", listOfStatusesForCurrentDevice));
                continue;
            }

            logger.LogInformation("[{DeviceId}] Device reached postpone limit. Scheduling DFU {Version}",
                currentDeviceData.DeviceId, postponeDataForCurrentDevice.Version);

            // Atomically mark DFU as active - if another Execute is also reaching the same conclusion,
            // TryAdd returns false and we skip to avoid double-scheduling
            if (!DevicesWithActiveDfu.TryAdd(currentDeviceData.DeviceId, true))
            {
                logger.LogDebug("[{DeviceId}] Skipping - DFU already being scheduled by another execution", currentDeviceData.DeviceId);
                continue;
            }

            // Save pending state for potential rollback based on actual DFU outcome
            var pendingState = new PostponeUpdateData
            {
                NumberOfPostpones = postponeDataForCurrentDevice.NumberOfPostpones,
                DateWhenPostponeFinishes = postponeDataForCurrentDevice.DateWhenPostponeFinishes,
                AllowedNumberOfPostpones = postponeDataForCurrentDevice.AllowedNumberOfPostpones,
                UseLatest = postponeDataForCurrentDevice.UseLatest,
                Version = postponeDataForCurrentDevice.Version,
                ArchiveUrl = postponeDataForCurrentDevice.ArchiveUrl,
                SilentUpdateProcessed = postponeDataForCurrentDevice.SilentUpdateProcessed,
                ReleaseNotesUrl = postponeDataForCurrentDevice.ReleaseNotesUrl,
                IsExplicitTarget = postponeDataForCurrentDevice.IsExplicitTarget,
                SteppedVersionsList = postponeDataForCurrentDevice.SteppedVersionsList.ToList(),
                IgnorePolicyDfuAndUseReleaseChannel = postponeDataForCurrentDevice.IgnorePolicyDfuAndUseReleaseChannel,
            };
            // The indexer replaces any older snapshot for the device.
            PendingDfuPostponeData[currentDeviceData.DeviceId] = pendingState;

            logger.LogDebug("[{DeviceId}] Saved pending postpone state before DFU scheduling (NumberOfPostpones={NumberOfPostpones}, Version={Version})",
                currentDeviceData.DeviceId, pendingState.NumberOfPostpones, pendingState.Version);

            var wasScheduled = await tryScheduleDfuAsync(postponeDataForCurrentDevice.UseLatest ?? true,
                currentDeviceData.DeviceId, postponeDataForCurrentDevice.Version, postponeDataForCurrentDevice.ArchiveUrl, true, false, false);

            // On success both markers stay until HandleDfuSucceeded or HandleDfuFailed clears
            // them.
            if (wasScheduled)
            {
                logger.LogDebug("[{DeviceId}] DFU scheduled - postpone state will be cleared on DFU success", currentDeviceData.DeviceId);
            }
            else
            {
                // Undoing both markers lets a later run retry. The stored counter and deadline
                // were never changed here.
                PendingDfuPostponeData.TryRemove(currentDeviceData.DeviceId, out _);
                DevicesWithActiveDfu.TryRemove(currentDeviceData.DeviceId, out _);
                logger.LogWarning("[{DeviceId}] Failed to schedule DFU after postpone limit reached (version: {Version})",
                    currentDeviceData.DeviceId, postponeDataForCurrentDevice.Version);
            }
        }
    }
}
