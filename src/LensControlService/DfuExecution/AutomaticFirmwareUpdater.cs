/*
 * Runs scheduled device firmware updates, software component updates and the service's own update
 * inside a daily time window. Start launches a loop that tries every CheckInterval. Mains power
 * returning or a scheduled device being reported trigger the same attempt early, and a non-waiting
 * lock keeps attempts from overlapping. Scheduled DFUs are kept in a dictionary that is saved to
 * the object database after each change and reloaded at construction. They are handed out through
 * ExecuteDfuRequestedNow once their device is listed. Devices with DFU disabled are held in memory
 * only.
 */
using System.Collections.Concurrent;
using LensControlService.DfuExecution.ServiceUpdate;
using LensControlService.Events;
using LensControlService.Interfaces;
using LensControlService.Interfaces.Configuration;
using LensControlService.Interfaces.Database;
using LensControlService.Utilities;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace LensControlService.DfuExecution;

/// <summary>
/// The maintenance window of a Room system: device DFUs scheduled for later (each once its device is listed), the
/// software components and the service itself are updated once per check interval while the window is open, updates
/// are enabled, nothing blocks them and the system is not on battery.
/// </summary>
internal sealed class AutomaticFirmwareUpdater : IDisposable
{
    /// <summary>
    /// The key under which the schedule is persisted; schedules saved under a different key are not
    /// read back.
    /// </summary>
    private const string ScheduledDfusKey = "automaticFirmwareUpdates";

    private readonly ILogger<AutomaticFirmwareUpdater> logger;
    private readonly ISoftwareComponentUpdater softwareComponentUpdater;
    private readonly ILensControlServiceUpdater lensControlServiceUpdater;
    private readonly IObjectDatabase database;
    private readonly IDeviceBlockingState deviceBlockingState;
    private readonly TimeProvider timeProvider;
    private readonly string databasePath;
    private readonly Func<string, bool> isDeviceListed;
    /// <summary>
    /// Keyed by device ID, with one request per device; a new schedule for a device replaces the
    /// old one.
    /// </summary>
    private readonly ConcurrentDictionary<string, ScheduleDfuRequested> scheduledDfus;
    /// <summary>
    /// Only membership matters here. It is not persisted, so it starts empty with every new
    /// instance.
    /// </summary>
    private readonly ConcurrentDictionary<string, bool> dfuDisabledDevices = new();
    private readonly SemaphoreSlim updateLock = new(1, 1);
    private CancellationTokenSource? running;
    /// <summary>
    /// Starts as a completed task so that StopAsync also returns when Start was never called.
    /// </summary>
    private Task loop = Task.CompletedTask;
    /// <summary>
    /// Set only by HandleBatteryStateChanged; it starts false, so the system counts as on mains
    /// power until a change is reported.
    /// </summary>
    private bool onBattery;

    public AutomaticFirmwareUpdater(
        ILogger<AutomaticFirmwareUpdater> logger,
        ISubscription subscription,
        IFirmwareVersionGetter firmwareVersionGetter,
        ISoftwareComponentUpdater softwareComponentUpdater,
        ILensControlServiceUpdater lensControlServiceUpdater,
        IKeyValueDatabase keyValueDatabase,
        IObjectDatabase database,
        IConfiguration configuration,
        IDeviceBlockingState deviceBlockingState,
        ConstantsOptions constantsOptions,
        Func<string, bool> isDeviceListed,
        TimeProvider? timeProvider)
    {
        this.logger = logger;
        this.softwareComponentUpdater = softwareComponentUpdater;
        this.lensControlServiceUpdater = lensControlServiceUpdater;
        this.database = database;
        this.deviceBlockingState = deviceBlockingState;
        this.timeProvider = timeProvider ?? TimeProvider.System;
        databasePath = constantsOptions.DfuProgramDataPath;
        this.isDeviceListed = isDeviceListed;
        // Restores schedules saved by an earlier run; when nothing is stored, the schedule starts
        // empty.
        scheduledDfus = database.Read<ConcurrentDictionary<string, ScheduleDfuRequested>>(ScheduledDfusKey, databasePath) ?? new();
    }

    public event EventHandler<ScheduleDfuEventArgs>? ExecuteDfuRequestedNow;

    /// <summary>
    /// The window defaults to 02:00–04:00 local time, with the start inclusive and the end
    /// exclusive.
    /// </summary>
    public TimeSpan StartTime { get; set; } = TimeSpan.FromHours(2);

    public TimeSpan EndTime { get; set; } = TimeSpan.FromHours(4);

    public TimeSpan CheckInterval { get; set; } = TimeSpan.FromHours(1);

    public bool DisableUpdate { get; set; }

    public void Start(CancellationToken cancellationToken)
    {
        // The token is linked so that either the caller's token or StopAsync and Dispose stop the
        // loop.
        running = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        loop = RunAsync(running.Token);
    }

    public async Task StopAsync()
    {
        running?.Cancel();
        // Waits for the loop to end; RunAsync catches its own cancellation, so this await doesn't
        // rethrow it.
        await loop;
    }

    /// <summary>Runs the updates now if the window is open; the check interval loop does the same.</summary>
    public void TryFirmwareUpdateNow()
    {
        // Tries only between Start and a stop. The attempt runs in the background with its task
        // discarded; errors are logged inside TryUpdateNowAsync.
        if (running is { IsCancellationRequested: false } started)
        {
            _ = TryUpdateNowAsync(started.Token);
        }
    }

    public void TryScheduleDeviceForFirmwareUpdate(ScheduleDfuRequested request, DeviceData deviceData)
    {
        if (dfuDisabledDevices.ContainsKey(deviceData.DeviceId))
        {
            logger.LogInformation("[{DeviceId}] DFU is disabled for the device, not scheduling it for the update window", deviceData.DeviceId);
            return;
        }

        // The stored copy has IsTimeToExecuteDfu set to true, and that copy is what
        // ExecuteDfuRequestedNow later carries. Saving at once keeps the schedule across restarts.
        scheduledDfus[deviceData.DeviceId] = request with { IsTimeToExecuteDfu = true };
        Save();
        logger.LogInformation("[{DeviceId}] DFU scheduled for the update window {StartTime}-{EndTime}", deviceData.DeviceId, StartTime, EndTime);
    }

    public void AddOrUpdateDeviceFirmwareVersion(string deviceId, DeviceData deviceData)
    {
        // Drops the schedule when the device already reports the target version, e.g. target 1.2.0
        // and device 1.2.0, where Compare returns 0. An empty target version never matches, so
        // that schedule stays.
        if (scheduledDfus.TryGetValue(deviceId, out var request)
            && !string.IsNullOrEmpty(request.FirmwareVersion)
            && VersionsHelper.Compare(deviceData.FirmwareVersion, request.FirmwareVersion) == 0
            && scheduledDfus.TryRemove(deviceId, out _))
        {
            logger.LogInformation("[{DeviceId}] Device already has firmware {FirmwareVersion}, scheduled DFU removed", deviceId, request.FirmwareVersion);
            Save();
        }
        else if (scheduledDfus.ContainsKey(deviceId))
        {
            // a scheduled DFU waits for its device to be listed
            TryFirmwareUpdateNow();
        }
    }

    public void AddOrUpdateDfuDisabledStatusForDevice(RemoveAllDfuScheduleRequested request, DeviceData? deviceData)
    {
        if (request.DfuDisabledForDevice)
        {
            dfuDisabledDevices[request.DeviceId] = true;
        }
        else
        {
            dfuDisabledDevices.TryRemove(request.DeviceId, out _);
        }

        // Whichever way the flag goes, any pending schedule for the device is removed, so enabling
        // DFU again doesn't restore an earlier schedule.
        if (scheduledDfus.TryRemove(request.DeviceId, out _))
        {
            Save();
        }
    }

    public void HandleBatteryStateChanged(SystemBatteryStateChanged batteryState)
    {
        // Returning to mains power triggers an immediate attempt; going onto battery only stops
        // later attempts.
        onBattery = batteryState.OnBattery;
        if (!onBattery)
        {
            TryFirmwareUpdateNow();
        }
    }

    internal bool IsInUpdateWindow(TimeSpan timeOfDay)
    {
        // When the start is later than the end, the window crosses midnight. With 22:00–03:00,
        // 23:30 and 01:00 fall inside, while 03:00 and 12:00 fall outside. Equal start and end
        // times give an empty window.
        return StartTime <= EndTime
            ? timeOfDay >= StartTime && timeOfDay < EndTime
            : timeOfDay >= StartTime || timeOfDay < EndTime;
    }

    private async Task RunAsync(CancellationToken cancellationToken)
    {
        try
        {
            while (true)
            {
                await TryUpdateNowAsync(cancellationToken);
                // A zero or negative interval falls back to one hour so the loop can't spin. The
                // delay runs on timeProvider, the same clock the window check uses.
                await Task.Delay(CheckInterval > TimeSpan.Zero ? CheckInterval : TimeSpan.FromHours(1), timeProvider, cancellationToken);
            }
        }
        catch (OperationCanceledException)
        {
            logger.LogDebug("Automatic updates stopped");
        }
    }

    private async Task TryUpdateNowAsync(CancellationToken cancellationToken)
    {
        // With a zero timeout, an attempt that finds another one running returns at once instead
        // of queuing.
        if (!await updateLock.WaitAsync(0, cancellationToken))
        {
            return;
        }

        try
        {
            // Being disabled, on battery or outside the window each end the attempt without
            // logging.
            if (DisableUpdate || onBattery || !IsInUpdateWindow(timeProvider.GetLocalNow().TimeOfDay))
            {
                return;
            }

            // Any blocking reason, such as a call or a device DFU in progress, skips the whole
            // attempt, including the software and service updates.
            var blockingReason = await deviceBlockingState.GetBlockingReasonAsync();
            if (blockingReason != null)
            {
                logger.LogInformation("Automatic updates blocked ({BlockingReason})", blockingReason);
                return;
            }

            // Removing entries from a ConcurrentDictionary while enumerating it is allowed.
            // Devices not yet listed stay scheduled for a later attempt.
            foreach (var deviceId in scheduledDfus.Keys)
            {
                // The event is raised only when this TryRemove succeeds, so each removed request
                // is handed out exactly once.
                if (isDeviceListed(deviceId) && scheduledDfus.TryRemove(deviceId, out var request))
                {
                    // Saved before the event is raised, so the persisted schedule no longer holds
                    // a request once it has been handed out.
                    Save();
                    logger.LogInformation("[{DeviceId}] Update window open, executing scheduled DFU", deviceId);
                    ExecuteDfuRequestedNow?.Invoke(this, new ScheduleDfuEventArgs(request));
                }
            }

            // Software components are updated after the DFU requests are raised, and the service
            // update runs last. An exception from the component update skips the service update
            // for this attempt.
            await softwareComponentUpdater.TryUpdateAllSoftwareComponentsAsync(cancellationToken);
            await lensControlServiceUpdater.TryUpdateServiceAsync(cancellationToken);
        }
        catch (OperationCanceledException)
        {
            logger.LogDebug("Automatic update check cancelled");
        }
        catch (Exception e)
        {
            // Any other error is logged and swallowed so the loop keeps running.
            logger.LogError(e, "Automatic update check failed");
        }
        finally
        {
            // Released on every path, including the early returns.
            updateLock.Release();
        }
    }

    private void Save()
    {
        // Writes the whole dictionary on every change.
        database.Save(scheduledDfus, ScheduledDfusKey, databasePath);
    }

    public void Dispose()
    {
        // Cancels the loop without waiting for it; StopAsync is the call that waits.
        running?.Cancel();
        running?.Dispose();
        updateLock.Dispose();
    }
}
