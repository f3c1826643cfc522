/*
 * Watches the DFU program-data folder for dfuMetadata*.json files. For each accepted file it finds
 * online devices whose hex PID matches the file's Pid and whose firmware version differs, then
 * hands each device to an IWUSDfuHandler. Device data and the latest setting for each device
 * arrive through blocking bus subscriptions that fill two concurrent maps keyed by device id. The
 * DFU path reads only those maps, so a file that arrives before its device is known polls until a
 * configured limit. File events are debounced by last-write time, a file that cannot be read is
 * retried until a limit, and all work runs in tasks added to tasksTracker. On the first start,
 * while the database flag is blank, existing metadata files are scanned once and the newest file
 * for each Pid is processed.
 */
using LensControlService.Events;
using LensControlService.Interfaces;
using LensControlService.Interfaces.Configuration;
using LensControlService.Interfaces.Database;
using LensControlService.BraroRa;
using LensControlService.Utilities;
using LensControlService.Utilities.Impersonation;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Collections.Concurrent;
using System.Globalization;

namespace LensControlService.WUSDfuExecution;

public sealed class DfuMetadataWUSFilesWatcherBackgroundService : EventHandlingBackgroundService
{
    /// <summary>
    /// Used by both the watcher and the startup scan, so only files whose names match this pattern
    /// are ever read.
    /// </summary>
    private const string MetadataFileFilter = "dfuMetadata*.json";
    private readonly IFileSystem fileSystem;
    private readonly IFileSystemWatcher fileSystemWatcher;
    private readonly IConfiguration configuration;
    private readonly IServiceProvider serviceProvider;
    private readonly IKeyValueDatabase database;
    private readonly UiAppStarter notificationAppStarter;
    /// <summary>
    /// Latest DeviceData for each DeviceId wins; entries are added or replaced and never removed in
    /// this class, so the State check in GetDevicesListForWUSDfu is what excludes stale devices.
    /// </summary>
    private readonly ConcurrentDictionary<string, DeviceData> deviceIdToDeviceData = new();
    /// <summary>
    /// Holds only the most recent Setting for each device id and is passed as-is to every handler
    /// call.
    /// </summary>
    private readonly ConcurrentDictionary<string, Setting> deviceSettingData = new();
    /// <summary>
    /// Last write time recorded for each full path by ShouldMetadataFileBeHandled; used to drop
    /// repeat events for the same file.
    /// </summary>
    private readonly Dictionary<string, DateTime> dateTimeDictionary = new();
    private readonly double devicesReadyForWUSDfuRetryInSeconds;
    private readonly string observedPath;
    private const string FirstDfuAfterInstallationDoneKey = "FirstDfuAfterInstallationDone";

    public DfuMetadataWUSFilesWatcherBackgroundService(
        ILogger<DfuMetadataWUSFilesWatcherBackgroundService> logger,
        IConfiguration configuration,
        IOptions<ConstantsOptions> constantsOptions,
        IBus eventBus,
        IFileSystemWatcher fileSystemWatcher,
        IFileSystem fileSystem,
        IServiceProvider serviceProvider,
        IKeyValueDatabase database,
        UiAppStarter notificationAppStarter)
        : base(logger, "DfuMetadataWUSFilesWatcherBackgroundService", eventBus)
    {
        this.fileSystemWatcher = fileSystemWatcher;
        this.fileSystem = fileSystem;
        this.configuration = configuration;
        this.serviceProvider = serviceProvider;
        this.database = database;
        this.notificationAppStarter = notificationAppStarter;
        // Read once here; it is both the poll interval and the divisor for the attempt count in
        // GetListOfDevicesForMetadataAsync.
        devicesReadyForWUSDfuRetryInSeconds = configuration.GetValue<double>("StandaloneDfu:DevicesReadyForWUSDfuRetryInSeconds");
        observedPath = constantsOptions.Value.DfuProgramDataPath;
        // These handlers only update the two maps; no DFU starts from a device event, so a device
        // must be recorded before a file's retry window ends.
        subscription
            .RegisterBlocking<DeviceAttached>(HandleDeviceAttachedEvent)
            .RegisterBlocking<DeviceUpdated>(HandleDeviceUpdatedEvent)
            .RegisterBlocking<DevicesEnumerated>(HandleDevicesEnumerated)
            .RegisterBlocking<DeviceSettingValueRead>(HandleDeviceSettingEvent);
    }

    protected override async Task InitializeAsync(CancellationToken gracefulShutdownToken)
    {
        // Missing configuration reads as false, so the feature stays off unless it is enabled;
        // Stop returns before any watcher setup or scan.
        if (!configuration.GetValue("StandaloneDfu:FireWhenAttached", false))
        {
            logger.LogWarning("WUS dfu (standalone dfu) turned off, stopping {Name}", name);
            Stop();
            return;
        }

        // Both flags let new and rewritten files raise events; EnableRaisingEvents is set last so
        // nothing fires before the handlers, path and filter are in place.
        fileSystemWatcher.NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.CreationTime;
        fileSystemWatcher.Path = observedPath;
        fileSystemWatcher.Created += OnDfuMetadataFileCreated;
        fileSystemWatcher.Changed += OnDfuMetadataFileChanged;
        fileSystemWatcher.Error += OnError;
        fileSystemWatcher.Filter = MetadataFileFilter;
        fileSystemWatcher.EnableRaisingEvents = true;

        // Runs after the watcher is live, so a file written during the scan can arrive through
        // both paths; the shared last-write map then drops the second unless its write time is 5 s
        // or more later.
        HandleWUSDfuMetadataAfterInstallation();

        await Task.CompletedTask;
    }

    protected override void Shutdown(CancellationToken ungracefulShutdownToken)
    {
        fileSystemWatcher.Created -= OnDfuMetadataFileCreated;
        fileSystemWatcher.Changed -= OnDfuMetadataFileChanged;
        fileSystemWatcher.Error -= OnError;
    }

    private void HandleWUSDfuMetadataAfterInstallation()
    {
        // Any non-blank stored value means the one-time scan has already run against this
        // database.
        var firstDfuAfterInstallationDone = database.Read(FirstDfuAfterInstallationDoneKey);
        if (!string.IsNullOrWhiteSpace(firstDfuAfterInstallationDone))
        {
            return;
        }

        // The flag is saved before the scan task is queued, so a failure or shutdown during the
        // scan does not make it run again on the next start.
        database.Save(FirstDfuAfterInstallationDoneKey, "true");
        notificationAppStarter.TryStartNotificationApp();
        // Materialized on the calling thread, so the task works on the list as it was at startup.
        var dfuMetadataFiles = fileSystem.EnumerateFiles(observedPath, MetadataFileFilter).ToList();
        tasksTracker.Add(
            Task.Run(
                async () =>
                {
                    // Keyed by Pid, so at most one file per product is processed. When
                    // Compare(stored, new) returns -1 the new file replaces the stored one; 0 or 1
                    // keeps the file read first.
                    var metadataFilesContent = new Dictionary<int, WUSFirmwareFileMetadata?>();
                    foreach (var dfuMetadataFile in dfuMetadataFiles)
                    {
                        // Also records each file's write time, so watcher events for these files
                        // within 5 s are skipped.
                        if (ShouldMetadataFileBeHandled(dfuMetadataFile))
                        {
                            var metadataFile = await TryReadMetadataFileContentAsync(dfuMetadataFile);
                            if (metadataFile != null)
                            {
                                if (!metadataFilesContent.ContainsKey(metadataFile.Pid))
                                {
                                    metadataFilesContent[metadataFile.Pid] = metadataFile;
                                }
                                else
                                {
                                    var firstVersion = metadataFilesContent[metadataFile.Pid]?.Version ?? string.Empty;
                                    var secondVersion = metadataFile.Version ?? string.Empty;
                                    var compareVersions = VersionsHelper.Compare(firstVersion, secondVersion);
                                    if (compareVersions == -1)
                                    {
                                        metadataFilesContent[metadataFile.Pid] = metadataFile;
                                    }
                                }
                            }
                        }
                    }

                    // Pids are handled one after another; each StartDfuAsync may wait out the
                    // whole device retry window before the next Pid starts.
                    foreach (var (pid, metadataFile) in metadataFilesContent)
                    {
                        if (metadataFile != null)
                        {
                            await StartDfuAsync(metadataFile);
                        }
                    }
                }));
    }

    private void HandleDeviceAttachedEvent(DeviceAttached deviceAttached)
    {
        UpdateDeviceDataDictionary(deviceAttached.Properties);
    }

    private void HandleDeviceUpdatedEvent(DeviceUpdated deviceUpdated)
    {
        UpdateDeviceDataDictionary(deviceUpdated.Properties);
    }

    private void UpdateDeviceDataDictionary(DeviceData deviceData)
    {
        deviceIdToDeviceData[deviceData.DeviceId] = deviceData;
    }

    private void HandleDeviceSettingEvent(DeviceSettingValueRead settingValue)
    {
        // An existing value for the device is overwritten, keeping only the latest reading.
        deviceSettingData.AddOrUpdate(settingValue.DeviceId, settingValue.Setting, (key, oldValue) => settingValue.Setting);
    }

    private void HandleDevicesEnumerated(DevicesEnumerated devicesEnumerated)
    {
        foreach (var deviceData in devicesEnumerated.DevicesProperties)
        {
            // Only attached devices outside DFU mode are recorded; a device that fails this test
            // keeps whatever entry it already had.
            if (deviceData.Attached && !deviceData.DfuMode)
            {
                UpdateDeviceDataDictionary(deviceData);
            }
        }
    }

    private void OnDfuMetadataFileChanged(object sender, FileSystemEventArgs e)
    {
        logger.LogDebug("Dfu metadata file changed, name of the file: {EName}", e.Name);
        HandleWUSDfuMetadataFile(e.FullPath);
    }

    private void OnDfuMetadataFileCreated(object sender, FileSystemEventArgs e)
    {
        logger.LogDebug("Dfu metadata file created, name of the file: {EName}", e.Name);
        HandleWUSDfuMetadataFile(e.FullPath);
    }

    /// <summary>
    /// The debounce runs on the watcher's event thread; the read and the DFU then run on a
    /// thread-pool task tracked by the base class.
    /// </summary>
    private void HandleWUSDfuMetadataFile(string path)
    {
        if (!ShouldMetadataFileBeHandled(path))
        {
            return;
        }

        tasksTracker.Add(
            Task.Run(
                async () =>
                {
                    var metadataFile = await TryReadMetadataFileContentAsync(path);
                    if (metadataFile != null)
                    {
                        await StartDfuAsync(metadataFile);
                    }
                }));
    }

    private void OnError(object sender, ErrorEventArgs e)
    {
        // The error is only logged; the watcher's settings are not touched here.
        logger.LogError(e.GetException(), "Error during watching for dfu file metadata");
    }

    private async Task<WUSFirmwareFileMetadata?> TryReadMetadataFileContentAsync(string fullPath)
    {
        // Read on every call, so configuration changes apply to the next file.
        var dfuMetadataFileInUseRetryInSeconds = configuration.GetValue<double>("StandaloneDfu:DfuMetadataFileInUseRetryInSeconds");
        var dfuMetadataFileInUseMaxRetryInSeconds = configuration.GetValue<double>("StandaloneDfu:DfuMetadataFileInUseMaxRetryInSeconds");

        // Starts at one interval, not zero. With retry 1 and max 5, each failed read waits 1 s and
        // raises this to 2, 3, 4, 5, 6; at 6 the loop stops, giving 5 reads and 5 waits.
        var tmpDfuMetadataRetry = dfuMetadataFileInUseRetryInSeconds;
        WUSFirmwareFileMetadata? metadataContent;
        while (!TryReadDfuMetadata(fullPath, out metadataContent))
        {
            // On shutdown the loop returns null; a cancellation during the Delay instead throws
            // TaskCanceledException out of this method.
            if (gracefulShutdownToken.IsCancellationRequested)
            {
                break;
            }

            await Task.Delay(TimeSpan.FromSeconds(dfuMetadataFileInUseRetryInSeconds), gracefulShutdownToken);
            tmpDfuMetadataRetry += dfuMetadataFileInUseRetryInSeconds;
            if (tmpDfuMetadataRetry > dfuMetadataFileInUseMaxRetryInSeconds)
            {
                logger.LogInformation("Dfu metadata file in use, waiting has timeout, dropping");
                break;
            }
        }

        // Null after a timeout or shutdown; both callers skip DFU in that case.
        return metadataContent;
    }

    private bool TryReadDfuMetadata(string fullPath, out WUSFirmwareFileMetadata? metadataContent)
    {
        // Every exception makes the read fail and be retried the same way: the in-use HResult is
        // logged at information level, and any other error, such as a missing file or bad content,
        // at error level.
        try
        {
            metadataContent = WUSMetadataFileHandler.ReadDfuMetadataFromFile(fileSystem, fullPath);
        }
        catch (IOException ex) when (ex.HResult == unchecked((int)0x80070020))
        {
            logger.LogInformation("File is in use by other process");
            metadataContent = null;
            return false;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error reading dfu metadata");
            metadataContent = null;
            return false;
        }

        return true;
    }

    private async Task StartDfuAsync(WUSFirmwareFileMetadata metadataFile)
    {
        // Cancellation during any delay below ends quietly through the TaskCanceledException
        // catch; other exceptions leave this method.
        try
        {
            var validDevices = await GetListOfDevicesForMetadataAsync(metadataFile);
            if (validDevices.Count == 0)
            {
                logger.LogInformation("Matching devices not found after retrying, ignoring dfu");
                return;
            }

            // Defaults to 0 s when not configured.
            var additionalDelayBeforeDfuTimeSpan = TimeSpan.FromSeconds(configuration.GetValue("StandaloneDfu:AdditionalDelayBeforeDfuInSeconds", 0.0));

            if (gracefulShutdownToken.IsCancellationRequested)
            {
                return;
            }

            foreach (var deviceData in validDevices)
            {
                // The delay comes before every device, including the first, and a new transient
                // handler is resolved for each device.
                await Task.Delay(additionalDelayBeforeDfuTimeSpan, gracefulShutdownToken);
                await serviceProvider
                    .GetRequiredService<IWUSDfuHandler>()
                    .TryScheduleDfuForDeviceAsync(subscription, deviceData, metadataFile, deviceSettingData, gracefulShutdownToken);
            }
        }
        catch (TaskCanceledException)
        {
            // do nothing
        }
    }

    private async Task<List<DeviceAttached>> GetListOfDevicesForMetadataAsync(WUSFirmwareFileMetadata metadataFile)
    {
        var metadataVersion = metadataFile.Version ?? string.Empty;

        var devicesWithMatchingPidForWUSDfu = GetDevicesListForWUSDfu(metadataFile.Pid, metadataVersion);
        logger.LogTrace("For metadata file with pid: {MetadatafilePid} & state Online & firmware version: {MetadatafileVersion} we found {DevicesCount} devices",
            metadataFile.Pid, metadataFile.Version, devicesWithMatchingPidForWUSDfu.Count);
        // Read on each call, so the window can change between files.
        var devicesNotReadyForDfuMaxRetryTimeInSeconds = configuration.GetValue<double>("StandaloneDfu:DevicesNotReadyForWUSDfuMaxRetryTimeInSeconds");

        var counter = 1;
        // With max 60 and interval 5 this gives 12. Counter values 1 to 12 each wait 5 s and
        // re-query, and at 13 the loop stops, so about 60 s of waiting; 62/5 = 12.4 also gives 12
        // waits.
        var maxAttempts = devicesNotReadyForDfuMaxRetryTimeInSeconds / devicesReadyForWUSDfuRetryInSeconds;

        // Shutdown also ends the loop, and the current list, possibly empty, is returned.
        while (!devicesWithMatchingPidForWUSDfu.Any() && !gracefulShutdownToken.IsCancellationRequested)
        {
            logger.LogTrace("Trying to do WUS Dfu, no matching devices currently, waiting for devices");

            if (counter > maxAttempts)
            {
                logger.LogInformation("Can't find any matching devices for dfu metadata, waiting has timeout, dropping");
                break;
            }

            // A cancellation here throws TaskCanceledException, which StartDfuAsync catches.
            await Task.Delay(TimeSpan.FromSeconds(devicesReadyForWUSDfuRetryInSeconds), gracefulShutdownToken);

            devicesWithMatchingPidForWUSDfu = GetDevicesListForWUSDfu(metadataFile.Pid, metadataVersion);
            counter++;
        }

        return devicesWithMatchingPidForWUSDfu;
    }

    private bool ShouldMetadataFileBeHandled(string fullPath)
    {
        // Skips a path already seen when its write time is under 5 s after the stored one, which
        // includes any earlier time. With 10:00:00 stored, a write at 10:00:03 is skipped and one
        // at 10:00:05 is handled.
        var metadataFileLastWriteTimeAdjustedConsideringTimeTravel =
            dateTimeDictionary.TryGetValue(fullPath, out var metadataFileLastWriteTimeFromDictionary) && fileSystem.GetLastWriteTime(fullPath) < metadataFileLastWriteTimeFromDictionary + TimeSpan.FromSeconds(5);

        if (metadataFileLastWriteTimeAdjustedConsideringTimeTravel)
        {
            // Stored even when skipping, so the window slides: writes under 5 s apart are all
            // dropped after the first.
            dateTimeDictionary[fullPath] = fileSystem.GetLastWriteTime(fullPath);
            return false;
        }

        dateTimeDictionary[fullPath] = fileSystem.GetLastWriteTime(fullPath);
        return true;
    }

    private List<DeviceAttached> GetDevicesListForWUSDfu(int metadataFirmwarePid, string metadataFirmwareFileVersion)
    {
        // The device Pid string is parsed as hex, so "0A1B" becomes 2587; an unparsable Pid
        // becomes -1, which matches no file unless the file's Pid is -1.
        var devicesWithMatchingPid =
            deviceIdToDeviceData.Values.Where(x => (int.TryParse(x.Pid, NumberStyles.AllowHexSpecifier, null, out var pid) ? pid : -1) == metadataFirmwarePid);
        logger.LogTrace("For metadata file with pid: {Metadatafirmwarepid} we found {Deviceswithsamepid} devices", metadataFirmwarePid, devicesWithMatchingPid.Count());
        if (!devicesWithMatchingPid.Any())
        {
            return new List<DeviceAttached>();
        }

        // Known devices that are not Online are never chosen, however recently they were recorded.
        var devicesWithMatchingPidAndOnlineState = devicesWithMatchingPid.Where(x => x.State == DeviceState.Online);
        logger.LogTrace("For metadata file with pid: {Metadatafirmwarepid} & state Online we found {Onlinedevices} devices", metadataFirmwarePid, devicesWithMatchingPidAndOnlineState.Count());
        if (!devicesWithMatchingPidAndOnlineState.Any())
        {
            return new List<DeviceAttached>();
        }

        // Exact string inequality: devices already on the file's version are excluded, but any
        // other version, older or newer, is included; each device is wrapped as DeviceAttached for
        // the handler.
        return devicesWithMatchingPidAndOnlineState.Where(x => x.FirmwareVersion != metadataFirmwareFileVersion).Select(
            x => new DeviceAttached
            {
                Properties = x
            }).ToList();
    }
}
