/*
 * Coordinates device firmware updates from bus events. Attach, update, enumerate and detach events
 * keep the DfuScheduler's device list current, and that list is the lookup every other handler
 * uses. A schedule request passes several checks before it reaches the scheduler, the display
 * manager, or the AutomaticFirmwareUpdater's maintenance window: the device must be known, have
 * enough battery, not be marked to ignore policy, and not already run the target version, and the
 * system must not be blocked. Policies with zero allowed postponements go to the silent update
 * manager, while other policies are scheduled on Room systems and announced. Battery, cloud,
 * resume and unblock signals start a background check for pending silent updates, and every DFU
 * status is routed through one publisher that also informs the silent update manager.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using LensControlService.DfuExecution.ServiceUpdate;
using LensControlService.Events;
using LensControlService.Interfaces;
using LensControlService.Interfaces.ClientContext;
using LensControlService.Interfaces.Configuration;
using LensControlService.Interfaces.Database;
using LensControlService.LensServiceApi.Messages;
using LensControlService.Utilities;
using LensControlService.Utilities.ConfigurationOptions;
using LensControlService.Utilities.Device;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using DeviceAttached = LensControlService.Events.DeviceAttached;
using DeviceDetached = LensControlService.Events.DeviceDetached;
using DeviceUpdated = LensControlService.Events.DeviceUpdated;

namespace LensControlService.DfuExecution;

/// <summary>
/// Owns the automatic updater, the scheduler and the silent update manager, and releases all three
/// in Dispose.
/// </summary>
public sealed class DfuExecutionBackgroundService : EventHandlingBackgroundService
{
    /// <summary>
    /// Guards Dispose so the owned components are released at most once.
    /// </summary>
    private bool isDisposed;
    /// <summary>
    /// Name under which the automatic update settings are read and saved, always together with
    /// ConstantsOptions.DfuProgramDataPath as the folder.
    /// </summary>
    private const string DfuAutomaticUpdateSettingsFileName = "dfuAutomaticUpdateSettings";

    private const string CallConnectedStatus = "connected";
    private readonly IFileSystem fileSystem;
    private readonly ConstantsOptions constantsOptions = new();
    private readonly IObjectDatabase database;
    private readonly IFirmwareVersionGetter firmwareVersionGetter;
    private readonly IClientContextProvider clientContextProvider;
    private readonly IDeviceBlockingState deviceBlockingState;

    /// <summary>
    /// Cancellation sources keyed by DFU request id. HandleCancelDfu looks a request up here so it
    /// can also stop that request's firmware download.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, CancellationTokenSource> requestIdFirmwareDownloadCancellationTokenPairs = new();

    /// <summary>
    /// Per device flag from the latest policy event. Keys are upper-cased on write and on read, so
    /// "abc" and "ABC" share one entry.
    /// </summary>
    private ConcurrentDictionary<string, bool> DeviceIdIgnorePolicyDfuAndUseReleaseChannel { get; set; } = new();

    private readonly DfuOptions dfuOptions;

    /// <summary>
    /// Captured once at construction. InitializeAsync, Shutdown and
    /// HandlePostponablePolicyUpdateAsync read clientContextProvider.IsRoom directly instead.
    /// </summary>
    private readonly bool isRoom;
    private readonly AutomaticFirmwareUpdater automaticFirmwareUpdater;
    private readonly DfuScheduler dfuScheduler;
    private readonly ISilentUpdateManager silentUpdateManager;

    /// <summary>
    /// Forwards to the silent update manager's dictionary on every read. This class holds no
    /// battery state of its own.
    /// </summary>
    public ConcurrentDictionary<string, bool> DeviceIdDfuBatterySufficiencyPairs => silentUpdateManager.DeviceIdDfuBatterySufficiencyPairs;

    public DfuExecutionBackgroundService(
        ILogger<DfuExecutionBackgroundService> logger,
        ILoggerFactory loggerFactory,
        IOptions<ConstantsOptions> constantsOptions,
        IOptions<DfuOptions> dfuOptions,
        IConfiguration configuration,
        IBus eventBus,
        IServiceProvider serviceProvider,
        IObjectDatabase database,
        IFirmwareVersionGetter firmwareVersionGetter,
        ISoftwareComponentUpdater softwareComponentUpdater,
        ILensControlServiceUpdater lensControlServiceUpdater,
        IKeyValueDatabase kvDatabase,
        IClientContextProvider clientContextProvider,
        IFileSystem fileSystem,
        IDeviceBlockingState deviceBlockingState,
        ISilentUpdateManagerFactory silentUpdateManagerFactory)
        : base(logger, nameof(DfuExecutionBackgroundService), eventBus)
    {
        this.logger = logger;
        this.constantsOptions = constantsOptions.Value;
        this.dfuOptions = dfuOptions.Value;
        this.fileSystem = fileSystem;
        this.database = database;
        this.firmwareVersionGetter = firmwareVersionGetter;
        this.clientContextProvider = clientContextProvider;
        this.deviceBlockingState = deviceBlockingState;

        // Sixteen handlers are registered. Schedule requests, policy changes and system battery
        // changes use RegisterNonBlocking and take async handlers; the other thirteen use
        // RegisterBlocking.
        subscription
            .RegisterBlocking<DeviceAttached>(HandleDeviceAttachedEvent)
            .RegisterBlocking<DeviceDetached>(HandleDeviceDetached)
            .RegisterBlocking<DeviceUpdated>(HandleDeviceUpdatedEvent)
            .RegisterBlocking<DisplayManagerFirmwareUpdateStatus>(HandleDisplayFirmwareUpdateStatusChanged)
            .RegisterNonBlocking<ScheduleDfuRequested>(HandleDfuRequestEventAsync)
            .RegisterBlocking<PreparingForDfuFailed>(HandlePreparingForDfuFailedEvent)
            .RegisterBlocking<GetAvailableDeviceFirmwareRequested>(HandleGetAvailableDeviceFirmwareRequest)
            .RegisterBlocking<DfuCancellationRequested>(HandleCancelDfu)
            .RegisterBlocking<DevicesEnumerated>(HandleDevicesEnumerated)
            .RegisterBlocking<DfuAutomaticUpdateSettingsChangeRequested>(HandleDfuAutomaticUpdateSettingsChangeRequested)
            .RegisterBlocking<RemoveAllDfuScheduleRequested>(HandleRemoveAllDfuSchedule)
            .RegisterNonBlocking<PoliciesUpdatePostponeChanged>(HandlePoliciesUpdatePostponeChangedAsync)
            .RegisterBlocking<DfuBatterySufficiencyChanged>(HandleDfuBatterySufficiencyChanged)
            .RegisterBlocking<CloudAvailable>(HandleCloudAvailable)
            .RegisterBlocking<MachineHasResumedFromSleep>(HandleMachineResumedFromSleep)
            .RegisterNonBlocking<SystemBatteryStateChanged>(HandleSystemBatteryStateChanged);

        logger.LogDebug("Initial delay: {DelayInSeconds} seconds (event-driven mode, no polling)",
            this.dfuOptions.SilentUpdateInitialDelayInSeconds);

        // Decides whether SetAutomaticUpdateSettings also publishes ApplicationSettingsUpdated.
        this.isRoom = clientContextProvider.IsRoom;

        // The updater gets the same subscription, so it shares this service's event bus.
        this.automaticFirmwareUpdater = new AutomaticFirmwareUpdater(
            loggerFactory.CreateLogger<AutomaticFirmwareUpdater>(),
            subscription,
            firmwareVersionGetter,
            softwareComponentUpdater,
            lensControlServiceUpdater,
            kvDatabase,
            database,
            configuration,
            deviceBlockingState,
            this.constantsOptions,
            deviceId => this.dfuScheduler.GetDevice(deviceId) != null,
            null);
        // When the updater decides that a stored request is due, it raises this event and the
        // request reaches dfuScheduler.ScheduleDfu through OnExecuteScheduledDfuRequest.
        this.automaticFirmwareUpdater.ExecuteDfuRequestedNow += OnExecuteScheduledDfuRequest;

        this.dfuScheduler = new DfuScheduler(serviceProvider, subscription, this.constantsOptions);

        // The silent update manager is built on the same scheduler and subscription, so it sees
        // the same device set and the same bus.
        this.silentUpdateManager = silentUpdateManagerFactory.Create(dfuScheduler, subscription);
    }

    /// <summary>
    /// The owned components are disposed only on an explicit dispose and only on the first call.
    /// base.Dispose still runs on every call.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (!isDisposed)
        {
            isDisposed = true;

            if (disposing)
            {
                this.automaticFirmwareUpdater?.Dispose();
                this.dfuScheduler?.Dispose();
                this.silentUpdateManager?.Dispose();
            }
        }
        base.Dispose(disposing);
    }

    protected override Task InitializeAsync(CancellationToken gracefulShutdownToken)
    {
        // Subscribed first, so an unblock that happens during the rest of initialization still
        // starts a pending update check. Shutdown removes this handler.
        this.deviceBlockingState.OnBlockingStateUnblocked += OnBlockingStateUnblocked;

        // Loading the settings also applies them, saves them back and publishes them, so startup
        // announces the effective window even when nothing changed.
        ReadAutomaticUpdateSettingsFromDatabase();
        this.CleanMSIFiles();

        if (this.clientContextProvider.IsRoom)
        {
            // The automatic maintenance window updater runs only on Room clients, and Shutdown
            // stops it under the same condition.
            this.automaticFirmwareUpdater.Start(gracefulShutdownToken);
        }

        // The initial silent update check runs as a tracked background task, so InitializeAsync
        // returns at once without waiting for it.
        this.tasksTracker.Run(async () =>
        {
            await this.silentUpdateManager.PerformInitialCheckAsync(gracefulShutdownToken);
        });

        return Task.CompletedTask;
    }

    /// <summary>
    /// Reverses InitializeAsync. The updater's StopAsync is handed to the tasks tracker instead of
    /// being awaited, because Shutdown is synchronous.
    /// </summary>
    protected override void Shutdown(CancellationToken ungracefulShutdownToken)
    {
        this.deviceBlockingState.OnBlockingStateUnblocked -= OnBlockingStateUnblocked;

        if (this.clientContextProvider.IsRoom)
        {
            this.tasksTracker.Run(() => this.automaticFirmwareUpdater.StopAsync());
        }
    }


    private async Task HandleSystemBatteryStateChanged(SystemBatteryStateChanged batteryState)
    {
        this.automaticFirmwareUpdater.HandleBatteryStateChanged(batteryState);
    }

    /// <summary>
    /// Turns display manager progress into DfuStatusChanged events. Started maps to Executing and
    /// Completed maps to Succeeded or Failed according to dfuStatus.Success. Each event goes
    /// through PublishDfuStatusChanged, so the silent update manager sees the outcome too.
    /// </summary>
    private void HandleDisplayFirmwareUpdateStatusChanged(DisplayManagerFirmwareUpdateStatus dfuStatus)
    {
        this.logger.LogInformation("[Device Update] [{DfustatusDeviceid}] Display firmware update status changed received. State: {DfustatusState}", dfuStatus.DeviceId, dfuStatus.State);
        try
        {
            var device = this.dfuScheduler.GetDevice(dfuStatus.DeviceId);
            // Status for a device the scheduler does not know is dropped without logging.
            if (device == null)
            {
                return;
            }

            // Only devices of type DisplayManagerDtc are updated through the display manager, so
            // status for any other device type is ignored.
            if (!IsDeviceMonitor(device))
            {
                this.logger.LogWarning("[Device Update] Device {DeviceId} is not monitor", dfuStatus.DeviceId);
                return;
            }

            switch (dfuStatus.State)
            {
                case DeviceDFUState.Started:
                    this.logger.LogInformation(
                        "[Device Update] Display manager firmware update started for device {DeviceId} - version {FirmwareVersion}",
                        dfuStatus.DeviceId, dfuStatus.FirmwareVersion);

                    this.PublishDfuStatusChanged(
                        new DfuStatusChanged
                        {
                            DfuRequestId = dfuStatus.Id,
                            DeviceId = dfuStatus.DeviceId,
                            ScheduleStatus = DfuStatus.Executing,
                            DfuFileDownloadStatus = DownloadStatus.Pending,
                        });
                    break;

                case DeviceDFUState.Completed:
                    this.logger.LogInformation(
                        "[Device Update] Display manager firmware update completed for device {DeviceId} - version {FirmwareVersion}, success: {Success}",
                        dfuStatus.DeviceId, dfuStatus.FirmwareVersion, dfuStatus.Success);

                    this.PublishDfuStatusChanged(
                        new DfuStatusChanged
                        {
                            DfuRequestId = dfuStatus.Id,
                            DeviceId = dfuStatus.DeviceId,
                            ScheduleStatus = dfuStatus.Success ? DfuStatus.Succeeded : DfuStatus.Failed,
                            DfuFileDownloadStatus = DownloadStatus.Pending,
                            FirmwareVersion = dfuStatus.FirmwareVersion,
                        });
                    break;

                default:
                    this.logger.LogWarning("[Device Update] Unknown display manager firmware update type: {Type}", dfuStatus.State);
                    break;
            }
        }
        catch (Exception ex)
        {
            // Exceptions are logged and not rethrown, so one bad status message does not fault the
            // handler.
            this.logger.LogError(ex, "[Device Update] Error handling display firmware update status for device {DeviceId}", dfuStatus.DeviceId);
        }
    }

    /// <summary>
    /// Records the new battery state for the device first, so that the check started below already
    /// sees it.
    /// </summary>
    private void HandleDfuBatterySufficiencyChanged(DfuBatterySufficiencyChanged changed)
    {
        this.silentUpdateManager.UpdateBatterySufficiency(changed.DeviceId, changed.Sufficient);
        if (changed.Sufficient)
        {
            // Looks at every policy, not only this device's. Any pending silent update is enough
            // to start a full check after a device's battery becomes sufficient.
            if (this.silentUpdateManager.GetPolicies().Any(p => p.Value.SilentUpdatePending))
            {
                this.logger.LogInformation("Battery now sufficient for device {DeviceId} - checking for pending silent updates", changed.DeviceId);
                CheckForPendingSilentUpdates();
            }
        }
    }

    /// <summary>
    /// Hands the check to the tasks tracker without awaiting it, so the calling handler returns
    /// immediately. Four triggers share this method: battery sufficiency, unblocking, cloud
    /// availability and resume from sleep.
    /// </summary>
    private void CheckForPendingSilentUpdates()
    {
        this.tasksTracker.Run(silentUpdateManager.CheckForPendingUpdatesAsync);
    }

    private void OnBlockingStateUnblocked()
    {
        this.logger.LogDebug("Device blocking state cleared - check for pending silent updates");
        CheckForPendingSilentUpdates();
    }

    private void HandleCloudAvailable(CloudAvailable _)
    {
        this.logger.LogDebug("Cloud became available - checking for pending silent updates");
        CheckForPendingSilentUpdates();
    }

    private void HandleMachineResumedFromSleep(MachineHasResumedFromSleep _)
    {
        this.logger.LogDebug("Machine resumed from sleep - checking for pending silent updates");
        CheckForPendingSilentUpdates();
    }

    /// <summary>
    /// The file name and folder are the same ones that SetAutomaticUpdateSettings saves to.
    /// </summary>
    private void ReadAutomaticUpdateSettingsFromDatabase()
    {
        var dfuAutomaticUpdateSettings = this.database.Read<DfuAutomaticUpdateSettingsChangeRequested>(DfuAutomaticUpdateSettingsFileName, this.constantsOptions.DfuProgramDataPath);
        SetAutomaticUpdateSettings(dfuAutomaticUpdateSettings);
    }

    /// <summary>
    /// Installer files for the currently installed application version may be left behind
    /// in the dfu program data folder. Therefore, delete the files whose name contains the
    /// current version and skip all others, so that we don't interfere with another installation.
    /// </summary>
    private void CleanMSIFiles()
    {
        // Only files matching *.msi directly under the DFU program data folder are considered.
        var cleanUpFiles = this.fileSystem.GetFiles(this.constantsOptions.DfuProgramDataPath, "*.msi");

        foreach (var file in cleanUpFiles)
        {
            // Each file has its own try block, so a failure on one file is logged and the loop
            // goes on with the next.
            try
            {
                string clientVersion = this.clientContextProvider.ProductVersion;
                // A plain substring test on the full path. For example, with ProductVersion
                // "2.5.1", "...\App-2.5.1.msi" is deleted and "...\App-2.4.0.msi" is skipped.
                if (file.Contains(clientVersion))
                {
                    this.logger.LogInformation("File: {FilePath}, version matches current version ({FileVersion}). Deleting.", file, clientVersion);
                    this.fileSystem.DeleteFile(file);
                    this.logger.LogInformation("Deleted file: {FilePath}", file);
                }
                else
                {
                    this.logger.LogInformation("File: {FilePath}, version does not match current version ({FileVersion}). Skipping.", file, clientVersion);
                }
            }
            catch (Exception ex)
            {
                this.logger.LogError(ex, "Failed to process file: {FilePath}", file);
            }
        }
    }

    /// <summary>
    /// Cancels the request in the scheduler, then signals the download cancellation source if one
    /// is registered under the same request id.
    /// </summary>
    private void HandleCancelDfu(DfuCancellationRequested obj)
    {
        this.dfuScheduler.Cancel(obj.DfuRequestId);
        if (requestIdFirmwareDownloadCancellationTokenPairs.TryGetValue(obj.DfuRequestId, out var cancellationTokenSource))
        {
            cancellationTokenSource.Cancel();
        }
    }

    /// <summary>
    /// Each enumerated device goes through the same path as a single attach, including the
    /// third-party filter and the interrupted update check.
    /// </summary>
    public void HandleDevicesEnumerated(DevicesEnumerated devicesEnumerated)
    {
        foreach (var deviceData in devicesEnumerated.DevicesProperties)
        {
            AttachOrUpdateDevice(deviceData);
        }
    }

    private void HandleDeviceDetached(DeviceDetached deviceDetached)
    {
        var deviceId = deviceDetached.Properties.DeviceId;

        // Removed first, so later lookups such as CheckDeviceExists fail for this device until it
        // is attached again.
        this.dfuScheduler.RemoveDevice(deviceId);

        // Only a policy stored under the plain DeviceId is checked here. An AttemptCount below 3
        // leaves room for a retry, while 3 is the value that HandleDfuRequestEventAsync sets once
        // the target version is installed.
        if (silentUpdateManager.GetPolicies().TryGetValue(deviceId, out var policy) &&
            policy.AttemptCount < 3)
        {
            this.logger.LogInformation(
                "Device {DeviceId} with pending update disconnected - will retry on reconnect",
                deviceId);

            // The policy object is changed in place, so this relies on GetPolicies returning the
            // manager's own policy instances.
            policy.SilentUpdatePending = true;
        }
    }

    public void HandleDeviceAttachedEvent(DeviceAttached deviceAttached)
    {
        AttachOrUpdateDevice(deviceAttached.Properties);
    }

    public void HandleDeviceUpdatedEvent(DeviceUpdated deviceUpdated)
    {
        AttachOrUpdateDevice(deviceUpdated.Properties);
    }

    /// <summary>
    /// Shared by attach, update and enumeration. Devices flagged as third party never enter the
    /// scheduler, so later requests for them fail in CheckDeviceExists.
    /// </summary>
    private void AttachOrUpdateDevice(DeviceData deviceData)
    {
        if (deviceData.IsThirdPartyDevice)
        {
            if (this.logger.IsEnabled(LogLevel.Debug))
            {
                this.logger.LogInformation("[Device Update] {DeviceId}/{ProductName} is incapable of dfu, skipping scheduling of DFU.", deviceData.DeviceId, deviceData.ProductName);
            }
            return;
        }

        // The scheduler's device list is the lookup that every request handler in this class uses,
        // so it is filled before the firmware version and interrupted update bookkeeping.
        this.dfuScheduler.AddDevice(deviceData);
        this.automaticFirmwareUpdater.AddOrUpdateDeviceFirmwareVersion(deviceData.DeviceId, deviceData);

        CheckForInterruptedSilentUpdates(deviceData);
    }

    /// <summary>
    /// Detects devices that disconnected mid-update and reconnected.
    /// Marks policies with partial attempts as pending for retry.
    /// </summary>
    private void CheckForInterruptedSilentUpdates(DeviceData deviceData)
    {
        // Both ids are tried in order. DeviceId wins, and LensDeviceId is used only when there is
        // no policy under DeviceId. idType and idValue record which one matched, for the log
        // message.
        SilentUpdatePolicyInfo? policy = null;
        string idType = string.Empty;
        string idValue = string.Empty;

        var policies = this.silentUpdateManager.GetPolicies();

        if (!string.IsNullOrEmpty(deviceData.DeviceId) &&
            policies.TryGetValue(deviceData.DeviceId, out policy))
        {
            idType = "DeviceId";
            idValue = deviceData.DeviceId;
        }
        else if (!string.IsNullOrEmpty(deviceData.LensDeviceId) &&
                 policies.TryGetValue(deviceData.LensDeviceId, out policy))
        {
            idType = "LensDeviceId";
            idValue = deviceData.LensDeviceId;
        }

        // Only partly tried policies are re-armed. With AttemptCount 0 the update never started,
        // and at 3 it is finished or has used up its attempts; for example, a policy with
        // AttemptCount 2 becomes pending again and is logged as 2/3.
        if (policy != null && !string.IsNullOrEmpty(idValue) &&
            policy.AttemptCount > 0 && policy.AttemptCount < 3)
        {
            policy.SilentUpdatePending = true;

            this.logger.LogInformation(
                "Detected reconnected device {DeviceIdTypeUsedInPolicySilentUpdate}: {DeviceIdUsedInPolicySilentUpdate} with previous update attempts ({AttemptCount}/{MaxAttempts}) - marking for retry",
                idType, idValue, policy.AttemptCount,
                3);
        }
    }

    /// <summary>
    /// Whether or not applying the request succeeds, the updater's current values are saved and
    /// published. A request with an unparsable time therefore saves and announces the previous
    /// window again.
    /// </summary>
    private void SetAutomaticUpdateSettings(DfuAutomaticUpdateSettingsChangeRequested settings)
    {
        try
        {
            TryUpdateAutomaticUpdateSettingsAndUpdateNow(settings);
        }
        catch (Exception ex)
        {
            this.logger.LogError(ex, "Automatic update settings failed");
        }
        // TimeSpan.ToString gives the constant "c" format, for example "22:00:00", which
        // TimeSpan.TryParse reads back when the file is loaded at the next start.
        this.database.Save(new DfuAutomaticUpdateSettingsChangeRequested
        {
            StartTime = this.automaticFirmwareUpdater.StartTime.ToString(),
            EndTime = this.automaticFirmwareUpdater.EndTime.ToString(),
            CheckInterval = this.automaticFirmwareUpdater.CheckInterval.ToString(),
            DisableMTRUpdate = this.automaticFirmwareUpdater.DisableUpdate
        }, DfuAutomaticUpdateSettingsFileName, this.constantsOptions.DfuProgramDataPath);

        this.subscription.Publish(new DfuAutomaticUpdateSettingsChanged
        {
            StartTime = this.automaticFirmwareUpdater.StartTime.ToString(),
            EndTime = this.automaticFirmwareUpdater.EndTime.ToString(),
            CheckInterval = this.automaticFirmwareUpdater.CheckInterval.ToString(),
            DisableMTRUpdate = this.automaticFirmwareUpdater.DisableUpdate
        });

        // Room systems also receive the same window as general application settings, where
        // DisableUpdate is published as DisableSoftwareUpdate.
        if (this.isRoom)
        {
            this.subscription.Publish(
                new ApplicationSettingsUpdated
                {
                    StartTime = this.automaticFirmwareUpdater.StartTime.ToString(),
                    EndTime = this.automaticFirmwareUpdater.EndTime.ToString(),
                    CheckInterval = this.automaticFirmwareUpdater.CheckInterval.ToString(),
                    DisableSoftwareUpdate = this.automaticFirmwareUpdater.DisableUpdate,
                });
        }
    }

    /// <summary>
    /// Both times are parsed before anything is assigned, so a bad StartTime or EndTime returns
    /// early and leaves the updater fully unchanged. For example, "22:00" parses as 22 hours and
    /// "abc" ends the method.
    /// </summary>
    private void TryUpdateAutomaticUpdateSettingsAndUpdateNow(DfuAutomaticUpdateSettingsChangeRequested settings)
    {
        var startTimeParseResult = TimeSpan.TryParse(settings.StartTime, out var startTime);
        if (!startTimeParseResult)
        {
            this.logger.LogError("Error parsing StartTime, value: {StartTime}", settings.StartTime);
            return;
        }

        var endTimeParseResult = TimeSpan.TryParse(settings.EndTime, out var endTime);
        if (!endTimeParseResult)
        {
            this.logger.LogError("Error parsing EndTime, value: {EndTime}", settings.EndTime);
            return;
        }

        var checkInterval = DfuExecutionHelperMethods.ConvertSecondsToTime(settings.CheckInterval);

        var disableUpdate = settings.DisableMTRUpdate;

        this.automaticFirmwareUpdater.StartTime = startTime;
        this.automaticFirmwareUpdater.EndTime = endTime;
        this.automaticFirmwareUpdater.DisableUpdate = disableUpdate;
        this.automaticFirmwareUpdater.CheckInterval = checkInterval;

        // Runs only after all four values are set, so the immediate update attempt uses the new
        // window.
        this.automaticFirmwareUpdater.TryFirmwareUpdateNow();
    }

    private void HandleDfuAutomaticUpdateSettingsChangeRequested(DfuAutomaticUpdateSettingsChangeRequested changeRequest)
    {
        SetAutomaticUpdateSettings(changeRequest);
    }

    public void HandlePreparingForDfuFailedEvent(PreparingForDfuFailed dfuRequest)
    {
        this.dfuScheduler.PreparingForDfuFailedStatusUpdate(dfuRequest.DeviceId);
    }

    /// <summary>
    /// Filters a schedule request in a fixed order: software component, known device, battery,
    /// ignore-policy flag and already-installed version, then policy consistency and system
    /// blocking. Only after that does it route the request to the display manager, the scheduler or
    /// the maintenance window. Failures on the device and battery checks publish a Failed status,
    /// while the later skips return quietly.
    /// </summary>
    public async Task HandleDfuRequestEventAsync(ScheduleDfuRequested dfuRequest)
    {
        // Skip software components, they are handled by another service.
        var isSoftwareComponent = ApplicationInfoProvider.IsSoftwareComponent(dfuRequest.DeviceId);
        if (isSoftwareComponent)
        {
            this.logger.LogDebug("Skipping DFU request for software component {DeviceId} - handled by LensDesktopSoftwareUpdateBackgroundService",
                dfuRequest.DeviceId);
            return;
        }

        var deviceData = this.dfuScheduler.GetDevice(dfuRequest.DeviceId);

        // CheckDeviceExists runs before the battery check, so a missing device is reported as
        // DfuNoSuchDevice and not as low battery.
        if (!CheckDeviceExists(dfuRequest, deviceData))
        {
            return;
        }
        if (!await this.CheckHasEnoughBatteryAsync(dfuRequest, deviceData))
        {
            return;
        }

        bool ignoreImplicitPolicyPid = false; // Certain PIDs should ignore implicit policy and always use release channel
        if (ConstantsOptions.PidsToIgnoreImplicitPolicy.Contains(deviceData?.Pid))
        {
            ignoreImplicitPolicyPid = true;
            if (logger.IsEnabled(LogLevel.Information))
            {
                logger.LogInformation(
                    "[Device Update] Device {DeviceId} with PID {Pid} should ignore implicit policy.",
                    deviceData?.DeviceId, deviceData?.Pid);
            }
        }
        // The request is dropped only when both conditions hold: the PID is in
        // PidsToIgnoreImplicitPolicy, and the latest policy for this device set
        // IgnorePolicyDfuAndUseReleaseChannel. Either one on its own lets the request go on.
        if (DeviceIdIgnorePolicyDfuAndUseReleaseChannel.TryGetValue(dfuRequest.DeviceId.ToUpperInvariant(),
                out var shouldIgnorePolicyAndUsRelease) && shouldIgnorePolicyAndUsRelease && ignoreImplicitPolicyPid)
        {
            return;
        }

        // Don't skip language dfu but skip firmware 
        if (!string.IsNullOrWhiteSpace(dfuRequest.LanguageId))
        {
            this.logger.LogInformation("[Device Update] Changing language {DeviceId} - version is {FirmwareVersion}, language ID is {LanguageId}",
                deviceData?.DeviceId, dfuRequest.FirmwareVersion, dfuRequest.LanguageId);
        }
        else if (!string.IsNullOrEmpty(dfuRequest.FirmwareVersion))
        {
            if (!string.IsNullOrEmpty(deviceData?.FirmwareVersion) &&
                this.silentUpdateManager.IsTargetVersionAlreadyInstalled(
                    deviceData.FirmwareVersion,
                    dfuRequest.FirmwareVersion))
            {
                this.logger.LogInformation(
                    "[Device Update] Skipping DFU for device {DeviceId} - already on version {CurrentVersion} (target: {TargetVersion})",
                    deviceData?.DeviceId,
                    deviceData?.FirmwareVersion,
                    dfuRequest.FirmwareVersion
                );

                // A silent request whose target is already installed closes its policy. Setting
                // AttemptCount to 3 makes the detach and reconnect checks, which need fewer than 3
                // attempts, stop re-arming it.
                if (dfuRequest.SilentUpdate &&
                    this.silentUpdateManager.TryGetPolicy(dfuRequest.DeviceId, out var policyToSkip) &&
                    policyToSkip != null)
                {
                    policyToSkip.SilentUpdatePending = false;
                    policyToSkip.AttemptCount = 3;
                }

                return;
            }
        }

        if (dfuRequest.PolicyRequested)
        {
            bool isSilentUpdate = false;
            int allowUpdatePostponeTimes = -1;

            SilentUpdatePolicyInfo? policy = null;
            // The policy is looked up by DeviceId first and then by the device's LensDeviceId, the
            // same order that CheckForInterruptedSilentUpdates uses.
            if (this.silentUpdateManager.TryGetPolicy(dfuRequest.DeviceId, out policy) ||
                (!string.IsNullOrEmpty(deviceData?.LensDeviceId) &&
                 this.silentUpdateManager.TryGetPolicy(deviceData.LensDeviceId, out policy)))
            {
                allowUpdatePostponeTimes = policy.AllowUpdatePostponeTimes;
                // The stored policy decides, not the request. Zero allowed postponements means
                // silent; for example, a policy with 2 postponements turns a request marked silent
                // into a normal one.
                isSilentUpdate = (allowUpdatePostponeTimes == 0);

                if (dfuRequest.SilentUpdate != isSilentUpdate)
                {
                    this.logger.LogWarning(
                        "[Device Update] Policy consistency issue detected for device {DeviceId}: " +
                        "Request SilentUpdate={RequestSilent} but policy has AllowPostponeTimes={AllowUpdatePostponeTimes} (SilentUpdate should be {PolicySilent})",
                        dfuRequest.DeviceId, dfuRequest.SilentUpdate, allowUpdatePostponeTimes, isSilentUpdate);

                    // The with expression makes a modified copy of the record. Every later step in
                    // this method uses the corrected SilentUpdate value.
                    dfuRequest = dfuRequest with { SilentUpdate = isSilentUpdate };
                }
            }
            else if (dfuRequest.SilentUpdate)
            {
                this.logger.LogWarning("Request marked as policy-requested silent update for device {DeviceId}, but no matching policy found", dfuRequest.DeviceId);
            }
        }

        var isSilentRequest = dfuRequest.SilentUpdate;
        SilentUpdatePolicyInfo? silentPolicyInfo = null;
        if (isSilentRequest)
        {
            // This lookup uses DeviceId only. A policy stored only under LensDeviceId still counts
            // toward the silent flag above, but gets no LastAttempt stamp or blocked marking here.
            this.silentUpdateManager.TryGetPolicy(dfuRequest.DeviceId, out silentPolicyInfo);
        }

        if (dfuRequest.IsTimeToExecuteDfu)
        {
            // Battery is included in the blocking reasons here, unlike a call with excludeBattery
            // set to true.
            var blockReason = await this.deviceBlockingState.GetBlockingReasonAsync(excludeBattery: false);
            if (blockReason != null)
            {
                this.logger.LogInformation(
                    "System is blocked ({BlockingReason}). Postponing DFU for device {DeviceId}",
                    blockReason, dfuRequest.DeviceId);

                // A blocked silent request is not queued here. Marking the policy lets the manager
                // report it, and the later unblock event starts CheckForPendingSilentUpdates.
                if (isSilentRequest)
                {
                    this.silentUpdateManager.MarkPolicyAsBlocked(dfuRequest.DeviceId, blockReason);
                }

                return;
            }

            if (silentPolicyInfo != null)
            {
                // Stamped only once execution is actually going ahead, after the block check has
                // passed.
                silentPolicyInfo.LastAttempt = DateTime.UtcNow;
            }

            // Monitors are not passed to the scheduler. Their progress comes back through
            // DisplayManagerFirmwareUpdateStatus, which HandleDisplayFirmwareUpdateStatusChanged
            // turns into DfuStatusChanged.
            if (IsDeviceMonitor(deviceData))
            {
                this.logger.LogWarning("[Device Update] Device {DeviceId} is a monitor and support DFU through display manager.", dfuRequest.DeviceId);
                this.subscription.Publish(new DisplayFirmwareUpdateExecutionRequested
                {
                    DeviceId = deviceData?.DeviceId ?? string.Empty
                });
                return;
            }
            this.dfuScheduler.ScheduleDfu(dfuRequest);
        }
        else if (deviceData != null)
        {
            // Requests that are not due yet go to the automatic updater. It later raises
            // ExecuteDfuRequestedNow, which feeds the stored request back to
            // dfuScheduler.ScheduleDfu.
            this.automaticFirmwareUpdater.TryScheduleDeviceForFirmwareUpdate(dfuRequest, deviceData);
        }
    }

    private async Task<bool> CheckHasEnoughBatteryAsync(ScheduleDfuRequested dfuRequest, DeviceData? deviceData)
    {
        // A null device counts as insufficient battery, and the && short-circuit means the manager
        // is not called for it.
        bool hasEnoughBattery = deviceData != null && await this.silentUpdateManager.HasEnoughBatteryAsync(deviceData.DeviceId);
        if (hasEnoughBattery == false)
        {
            this.logger.LogWarning("[Device Update] [{DeviceId}] Device don't have enough battery", dfuRequest.DeviceId);
            // The failure is reported with the request's own id and DeviceId, so the requester can
            // match it to its request.
            this.PublishDfuStatusChanged(
                new DfuStatusChanged
                {
                    DfuRequestId = dfuRequest.Id,
                    DeviceId = dfuRequest.DeviceId,
                    ScheduleStatus = DfuStatus.Failed,
                    FailedToStartStatus = DfuFailedToStartEvents.DfuHslowBattery,
                    DfuFileDownloadStatus = DownloadStatus.NotAvailable,
                });
            return false;
        }
        return true;
    }

    /// <summary>
    /// Returns false after publishing a Failed status with DfuNoSuchDevice, so the caller only has
    /// to return.
    /// </summary>
    private bool CheckDeviceExists(ScheduleDfuRequested dfuRequest, DeviceData? deviceData)
    {
        if (deviceData == null)
        {
            this.logger.LogWarning("[Device Update] [{DeviceId}] Device could not be found", dfuRequest.DeviceId);
            this.PublishDfuStatusChanged(
                new DfuStatusChanged
                {
                    DfuRequestId = dfuRequest.Id,
                    DeviceId = dfuRequest.DeviceId,
                    ScheduleStatus = DfuStatus.Failed,
                    FailedToStartStatus = DfuFailedToStartEvents.DfuNoSuchDevice,
                    DfuFileDownloadStatus = DownloadStatus.NotAvailable,
                });
            return false;
        }
        return true;
    }

    /// <summary>
    /// A null device is treated as not a monitor, and a warning is logged.
    /// </summary>
    private bool IsDeviceMonitor(DeviceData? deviceData)
    {
        if (deviceData != null)
        {
            return deviceData.DeviceType == DeviceType.DisplayManagerDtc;
        }
        this.logger.LogWarning("[Device Update] Device data is null, cannot determine if it is a monitor");
        return false;
    }

    /// <summary>
    /// A device the scheduler does not know gets a warning and no response at all. Otherwise the
    /// lookup is run as a tracked task, so the handler returns before the firmware list arrives.
    /// </summary>
    private void HandleGetAvailableDeviceFirmwareRequest(GetAvailableDeviceFirmwareRequested requestEvent)
    {
        var device = this.dfuScheduler.GetDevice(requestEvent.Request.DeviceId);

        if (device == null)
        {
            this.logger.LogWarning("[Device Update] Ignoring request to list all firmware for device. Device {DeviceId} not found!", requestEvent.Request.DeviceId);
            return;
        }

        tasksTracker.Add(HandleGetAvailableDeviceFirmwareRequestAsync(device.LensProductId, device.DeviceId));
    }

    private async Task HandleGetAvailableDeviceFirmwareRequestAsync(string lensProductId, string deviceId)
    {
        // The response carries the DeviceId, because GetAvailableFirmwareVersions is queried by
        // LensProductId and the caller needs to match the answer to its device.
        var (firmwareList, newestFirmwareVersion) = await this.firmwareVersionGetter.GetAvailableFirmwareVersions(lensProductId);
        this.subscription.Publish(new GetAvailableDeviceFirmwareResponse
        {
            Response = new AvailableDeviceFirmware
            {
                DeviceId = deviceId,
                FirmwareList = firmwareList.Select(v => new Firmware(v)).ToList(),
                NewestFirmwareVersion = newestFirmwareVersion
            }
        });
    }
    /// <summary>
    /// Every DfuStatusChanged sent from this class goes through here. The silent update manager
    /// records the outcome before the status is published on the bus.
    /// </summary>
    private void PublishDfuStatusChanged(DfuStatusChanged currentStatus)
    {
        this.silentUpdateManager.HandleDfuCompletion(
            currentStatus.DeviceId, currentStatus.ScheduleStatus, currentStatus.FirmwareVersion, currentStatus.FailedToStartStatus);
        this.subscription?.Publish(currentStatus);
    }

    private void OnExecuteScheduledDfuRequest(object? sender, ScheduleDfuEventArgs e)
    {
        // Upon this event being fired, the AutomaticFirmwareUpdater has deemed it our time to execute a scheduled dfu gathered by this same service.
        // The stored ScheduledDfuData is taken from the event argument and handed directly to the scheduler.

        if (this.dfuScheduler != null && e.ScheduledDfuData != null)
        {
            this.logger.LogDebug("[Device Update] Executing scheduled dfu for device {DeviceId} now", e.ScheduledDfuData.DeviceId);
            this.dfuScheduler.ScheduleDfu(e.ScheduledDfuData);
        }
    }

    private void HandleRemoveAllDfuSchedule(RemoveAllDfuScheduleRequested removeDfuSchedule)
    {
        try
        {
            // The device may be null here and is passed on as is. Any exception from the updater
            // is logged and not rethrown.
            var device = this.dfuScheduler.GetDevice(removeDfuSchedule.DeviceId);

            this.automaticFirmwareUpdater.AddOrUpdateDfuDisabledStatusForDevice(removeDfuSchedule, device);
        }
        catch (Exception ex)
        {
            this.logger.LogError(ex, "[Device Update] Exception while processing disable dfu request for devices");
        }
    }

    /// <summary>
    /// Handles firmware update policy events.
    /// Silent policies go to the silent update manager, postponable ones are scheduled and announced.
    /// </summary>
    internal async Task HandlePoliciesUpdatePostponeChangedAsync(PoliciesUpdatePostponeChanged policyUpdate)
    {
        // Skip software components - these use existing software component handling
        var deviceId = policyUpdate.DeviceId;
        var isSoftwareComponent = ApplicationInfoProvider.IsSoftwareComponent(deviceId);
        if (isSoftwareComponent)
        {
            this.logger.LogDebug(
                "Skipping firmware policy for software component {DeviceId} - handled by LensDesktopSoftwareUpdateBackgroundService",
                deviceId);
            return;
        }

        this.logger.LogDebug(
            "Received firmware update policy for device {LensDeviceId}: AllowPostponeTimes={AllowUpdatePostponeTimes}, Version={Version}",
            policyUpdate.LensDeviceId, policyUpdate.AllowUpdatePostponeTimes, policyUpdate.Version);

        // For example, AllowUpdatePostponeTimes 0 sends the policy to the silent update manager,
        // while 2 sends it through HandlePostponablePolicyUpdateAsync.
        var isSilentUpdate = (policyUpdate.AllowUpdatePostponeTimes == 0);

        // Remember per device whether the policy should be ignored in favour of the release channel
        DeviceIdIgnorePolicyDfuAndUseReleaseChannel.AddOrUpdate(deviceId.ToUpperInvariant(),
            policyUpdate.IgnorePolicyDfuAndUseReleaseChannel,
            (key, oldValue) => policyUpdate.IgnorePolicyDfuAndUseReleaseChannel);

        // Check if this is a silent update (AllowUpdatePostponeTimes = 0)
        if (isSilentUpdate)
        {
            await this.silentUpdateManager.HandlePolicyUpdateAsync(policyUpdate);
        }
        else
        {
            await this.HandlePostponablePolicyUpdateAsync(policyUpdate);
        }
    }

    /// <summary>
    /// Handles postponable updates by scheduling them on Room systems and notifying the UI
    /// </summary>
    private async Task HandlePostponablePolicyUpdateAsync(PoliciesUpdatePostponeChanged policyUpdate)
    {
        // For Room systems, schedule the device when available
        if (this.clientContextProvider.IsRoom)
        {
            // Only a device the scheduler already knows gets a maintenance window request. For an
            // unknown device the policy is still announced below.
            var device = this.dfuScheduler.GetDevice(policyUpdate.DeviceId);
            if (device != null)
            {
                var dfuRequest = new ScheduleDfuRequested
                {
                    Id = Guid.NewGuid(),
                    DeviceId = device.DeviceId,
                    FirmwareVersion = policyUpdate.Version,
                    IsTimeToExecuteDfu = false, // Not urgent - schedule for maintenance window
                    PolicyRequested = true,
                    SilentUpdate = false, // These are postponable
                };

                // Because IsTimeToExecuteDfu is false, this takes the same maintenance window path
                // as a request in HandleDfuRequestEventAsync that is not due yet.
                this.automaticFirmwareUpdater.TryScheduleDeviceForFirmwareUpdate(dfuRequest, device);
                this.logger.LogDebug("Scheduled firmware update for device {DeviceId} to be executed during maintenance window for Room system", device.DeviceId);
            }
        }

        this.logger.LogInformation(
            "Received postponable update policy for device {DeviceId}/{LensDeviceId}: Version={Version}, AllowUpdatePostponeTimes={AllowUpdatePostponeTimes}",
            policyUpdate.DeviceId, policyUpdate.LensDeviceId, policyUpdate.Version, policyUpdate.AllowUpdatePostponeTimes);

        // Clear any existing background policies since this is a postponable update (i.e allowUpdatePostponeTimes is not zero)
        // Postponable updates are handled by scheduling, not background execution
        this.silentUpdateManager.RemovePoliciesForDevice(policyUpdate.DeviceId, policyUpdate.LensDeviceId);
        // Policies are removed a second time using the scheduler's own ids, because the device's
        // LensDeviceId can differ from the one carried by the policy.
        var scheduledDevice = this.dfuScheduler.GetDevice(policyUpdate.DeviceId);
        if (scheduledDevice != null)
        {
            this.silentUpdateManager.RemovePoliciesForDevice(scheduledDevice.DeviceId, scheduledDevice.LensDeviceId);
        }

        // Inform the UI about this change for postponable updates only
        this.subscription.Publish(new PostponableFirmwareUpdateAvailable
        {
            DeviceId = policyUpdate.DeviceId,
            LensDeviceId = policyUpdate.LensDeviceId,
            Version = policyUpdate.Version,
            AllowUpdatePostponeTimes = policyUpdate.AllowUpdatePostponeTimes
        });

        this.logger.LogDebug("Published postponable firmware update notification for device {DeviceId}/{LensDeviceId}", policyUpdate.DeviceId, policyUpdate.LensDeviceId);
        // Keeps the async signature required by the caller; this method does no asynchronous work
        // itself.
        await Task.CompletedTask;
    }
    /// <summary>
    /// Returns whatever the scheduler holds, which is only the devices that passed the third-party
    /// filter in AttachOrUpdateDevice and have not been detached since.
    /// </summary>
    public IReadOnlyList<DeviceData> GetAllDevices()
    {
        return dfuScheduler.GetAllDevices();
    }
}
