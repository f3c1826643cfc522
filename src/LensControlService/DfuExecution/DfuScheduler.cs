/*
 * Tracks known devices, pending firmware-update (DFU) requests and per-device firmware targets,
 * and decides when each request runs. ScheduleDfu rejects, merges, defers or starts a request. A
 * deferred request starts from AddDevice once the device reports a move into DFU mode. ExecuteDfu
 * runs the request on a background task through DfuRequestHandler, using a token linked to both
 * the per-request and the global cancellation source, and removes the request when the task ends.
 * Event handlers registered in the constructor keep firmware targets, postpone policies and
 * stepped-upgrade state current; stepped state is recorded when execution starts, updated with the
 * final status, and used to publish DfuStepSucceeded when the product catalog confirms the new
 * firmware.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using LensControlService.Events;
using LensControlService.Interfaces;
using LensControlService.Interfaces.Configuration;
using LensControlService.LensServiceApi.Messages;
using LensControlService.Utilities;

namespace LensControlService.DfuExecution;

internal class DfuScheduler : IDisposable, IDfuDeviceProvider
{
    private readonly IServiceProvider serviceProvider;
    private readonly Events.ISubscription subscription;
    private readonly ILogger logger;
    /// <summary>
    /// Linked into every running DFU's token, so cancelling it stops all of them; it is cancelled
    /// by CancelAll and Dispose.
    /// </summary>
    private readonly CancellationTokenSource cancelAllDfus = new();
    /// <summary>
    /// Collects the background tasks started by ExecuteDfu.
    /// </summary>
    private readonly TasksTracker tasksTracker = new();
    /// <summary>
    /// Keyed by request id, but lookups by device scan the values, and ScheduleDfu admits only one
    /// entry per device. An entry leaves when its execution task finishes or when
    /// PreparingForDfuFailedStatusUpdate runs.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, DfuData> dfuRequestIdToDfuData = new();
    /// <summary>
    /// Device ids compare case-insensitively here, unlike the other device-keyed dictionaries,
    /// which use the default ordinal comparer.
    /// </summary>
    private readonly ConcurrentDictionary<string, DeviceData> deviceIdToDeviceData = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConstantsOptions constantsOptions;
    private bool disposed;

    /// <summary>
    /// Latest firmware target per device from FirmwareUpdateRequestChanged. Entries are mutated in
    /// place, never replaced.
    /// </summary>
    public ConcurrentDictionary<string, FirmwareUpdateRequestedData> DeviceIdToFirmwareUpdateDataPairs { get; private set; } = new();
    /// <summary>
    /// Stepped-upgrade progress. It is written when a DFU starts, gets its final status in
    /// HandleDfuTerminated, and is removed on SteppedUpgradesTerminated.
    /// </summary>
    public ConcurrentDictionary<string, SteppedDfuExecutionState> DeviceIdToDfuExecuting { get; private set; } = new();
    /// <summary>
    /// The comparer is case-sensitive, so every reader and writer upper-cases the device id before
    /// using it as a key.
    /// </summary>
    private ConcurrentDictionary<string, bool> DeviceIdIgnorePolicyDfuAndUseReleaseChannel { get; set; } = new();

    public DfuScheduler(
        IServiceProvider serviceProvider, 
        Events.ISubscription subscription,
        ConstantsOptions constantsOptions)
    {
        this.serviceProvider = serviceProvider;
        this.subscription = subscription;
        this.constantsOptions = constantsOptions;
        // All four handlers are registered on the injected subscription, which Dispose also
        // disposes.
        logger = serviceProvider.GetRequiredService<ILoggerFactory>().CreateLogger<DfuScheduler>();
        subscription.RegisterBlocking<FirmwareUpdateRequestChanged>(HandleFirmwareUpdateRequestChanged);
        subscription.RegisterBlocking<DeviceUpdatedFromProductCatalog>(CheckForSteppedUpgrades);
        subscription.RegisterBlocking<SteppedUpgradesTerminated>(HandleSteppedUpgradesTerminated);
        subscription.RegisterBlocking<PoliciesUpdatePostponeChanged>(HandlePoliciesUpdatePostponeChanged);
    }

    public IReadOnlyList<DeviceData> GetAllDevices()
    {
        // Returns a copied list, so callers can enumerate it while devices are added or removed.
        return deviceIdToDeviceData.Values.ToList();
    }

    private void HandleFirmwareUpdateRequestUpdated(FirmwareUpdateRequestChanged firmwareInfo)
    {
        // The indexer throws if the id is absent; this is only reached after
        // HandleFirmwareUpdateRequestChanged has seen the key. Mutating the stored object means
        // existing references see the new values.
        DeviceIdToFirmwareUpdateDataPairs[firmwareInfo.DeviceId].Version = firmwareInfo.Version;
        DeviceIdToFirmwareUpdateDataPairs[firmwareInfo.DeviceId].ArchiveUrl = firmwareInfo.ArchiveUrl;
        DeviceIdToFirmwareUpdateDataPairs[firmwareInfo.DeviceId].SteppedVersionsList = firmwareInfo.SteppedVersionsList;
        DeviceIdToFirmwareUpdateDataPairs[firmwareInfo.DeviceId].IsExplicitVersion = firmwareInfo.IsExplicitTarget;
    }

    internal void HandlePoliciesUpdatePostponeChanged(PoliciesUpdatePostponeChanged policyUpdate)
    {
        // The last event for a device wins; the update lambda ignores the old value.
        DeviceIdIgnorePolicyDfuAndUseReleaseChannel
            .AddOrUpdate(
                policyUpdate.DeviceId.ToUpperInvariant(),
                policyUpdate.IgnorePolicyDfuAndUseReleaseChannel,
                (key, oldValue) => { return policyUpdate.IgnorePolicyDfuAndUseReleaseChannel; });
    }

    /// <summary>
    /// Creates the device's firmware target on first sight and updates the same object on later
    /// events.
    /// </summary>
    private void HandleFirmwareUpdateRequestChanged(FirmwareUpdateRequestChanged firmwareInfo)
    { 
        if (DeviceIdToFirmwareUpdateDataPairs.ContainsKey(firmwareInfo.DeviceId))
        {
            HandleFirmwareUpdateRequestUpdated(firmwareInfo);
            return;
        }
        
        DeviceIdToFirmwareUpdateDataPairs.TryAdd(
            firmwareInfo.DeviceId,
            new FirmwareUpdateRequestedData
            {
                Version = firmwareInfo.Version,
                ArchiveUrl = firmwareInfo.ArchiveUrl,
                SteppedVersionsList = firmwareInfo.SteppedVersionsList,
                IsExplicitVersion = firmwareInfo.IsExplicitTarget
            });
    }

    /// <summary>
    /// Outcomes in order: unknown device fails; an existing request for the device is merged
    /// (silent) or rejected; postpone policy plus an ignored PID gives NotNeeded; otherwise the
    /// request is stored and either published as Scheduled or executed at once.
    /// </summary>
    public void ScheduleDfu(ScheduleDfuRequested dfuRequest)
    {
        var device = GetDevice(dfuRequest.DeviceId);
        var statusChange = new DfuStatusChanged
        {
            DfuRequestId = dfuRequest.Id,
            DeviceId = dfuRequest.DeviceId,
            SteppedVersionsList = dfuRequest.SteppedVersionsList
        };

        if(device == null)
        {
            // Nothing is stored, so the same request can be retried after the device appears.
            logger.LogWarning("[{DfurequestDeviceid}] Device could not be found.", dfuRequest.DeviceId);
            PublishDfuStatusChanged(
                statusChange with
                {
                    ScheduleStatus = DfuStatus.Failed,
                    FailedToStartStatus = DfuFailedToStartEvents.DfuNoSuchDevice,
                    DfuFileDownloadStatus = DownloadStatus.Failed,
                    SteppedVersionsList = dfuRequest.SteppedVersionsList
                });
            return;
        }
        
        // Linear scan over all pending requests; a device has at most one here.
        var existingDfuData = dfuRequestIdToDfuData.Values.FirstOrDefault(dfu => dfu.Request.DeviceId == dfuRequest.DeviceId);
        if (existingDfuData != null)
        {
            // Silent requests only refresh the firmware version and publish nothing. For example,
            // existing "1.0" and new "1.2" give a copied request with "1.2", while an empty new
            // version leaves the request unchanged.
            if (dfuRequest.SilentUpdate) // Update the existing DFU with the new data
            {
                logger.LogInformation("Update request for device {DeviceId} will use existing scheduled DFU", dfuRequest.DeviceId);
                if (!string.IsNullOrEmpty(dfuRequest.FirmwareVersion))
                {
                    if (string.IsNullOrEmpty(existingDfuData.Request.FirmwareVersion) || dfuRequest.FirmwareVersion != existingDfuData.Request.FirmwareVersion)
                    {
                        logger.LogInformation("Updating scheduled DFU for {DeviceId} with firmware version {FirmwareVersion}",
                            dfuRequest.DeviceId, dfuRequest.FirmwareVersion);
                        existingDfuData.Request = existingDfuData.Request with { FirmwareVersion = dfuRequest.FirmwareVersion };
                    }
                }
                return;
            }
            
            // A non-silent duplicate is answered with DfuInProgress and the existing request is
            // left untouched.
            logger.LogDebug("DFU for Device with id {DeviceId} is already scheduled", dfuRequest.DeviceId);
            PublishDfuStatusChanged(
                statusChange with
                {
                    ScheduleStatus = DfuStatus.Failed,
                    FailedToStartStatus = DfuFailedToStartEvents.DfuInProgress,
                    LensProductId = device.LensProductId,
                    LensDeviceId = device.LensDeviceId,
                    SteppedVersionsList = dfuRequest.SteppedVersionsList
                });
            return;
        }

        var shouldIgnore = false;
        // This reads the static ConstantsOptions member, not the injected constantsOptions
        // instance.
        if (ConstantsOptions.PidsToIgnoreImplicitPolicy.Contains(device.Pid))
        {
            shouldIgnore = true;
            logger.LogInformation("Device {DeviceId} with PID {Pid} should ignore implicit policy.", device.DeviceId, device.Pid);
        }

        // Both conditions are needed: the postpone flag alone with a PID that is not listed still
        // schedules the DFU. The request is not stored, so AddDevice has nothing to run.
        if (DeviceIdIgnorePolicyDfuAndUseReleaseChannel
                .TryGetValue(dfuRequest.DeviceId.ToUpperInvariant(), out var shouldIgnorePolicyDfuAndUseReleaseChannel) 
            && shouldIgnorePolicyDfuAndUseReleaseChannel 
            && shouldIgnore)
        {
            PublishDfuStatusChanged(
                statusChange with
                {
                    ScheduleStatus = DfuStatus.NotNeeded,
                    FailedToStartStatus = DfuFailedToStartEvents.DfuPending,
                    LensProductId = device.LensProductId,
                    LensDeviceId = device.LensDeviceId,
                    SteppedVersionsList = dfuRequest.SteppedVersionsList
                });
            return;
        }
        
        var dfuData = new DfuData
        {
            Request = dfuRequest,
            DeviceData = device,
            StatusChange = statusChange
        };
        // Stored before the state check so a later AddDevice transition can find and start it.
        dfuRequestIdToDfuData[dfuRequest.Id] = dfuData;

        // Only DfuMode or Updating allows immediate execution; any other state leaves the request
        // waiting for AddDevice.
        if(device.State!= DeviceState.DfuMode && device.State!= DeviceState.Updating)
        {
            // Currently the main DFU can not be started. Dfu can be started when the device is in Dfu mode. 
            // The main bootloader establishes DFU mode.
            dfuData.StatusChange = 
                statusChange with
                {
                    ScheduleStatus = DfuStatus.Scheduled,
                    LensProductId = device.LensProductId,
                    LensDeviceId = device.LensDeviceId,
                    SteppedVersionsList = dfuRequest.SteppedVersionsList
                };
            PublishDfuStatusChanged(dfuData.StatusChange);
            return;
        }
        ExecuteDfu(device.DeviceId);
    }

    /// <summary>
    /// Marks the device's pending request as failed to start and drops it, so a new ScheduleDfu for
    /// that device is accepted. Does nothing except log if no request exists.
    /// </summary>
    public void PreparingForDfuFailedStatusUpdate(string deviceId)
    {
        var existingDfuData = dfuRequestIdToDfuData.Values.FirstOrDefault(dfu => dfu.Request.DeviceId == deviceId);

        if (existingDfuData == null)
        {
            if (logger.IsEnabled(LogLevel.Error))
            {
                logger.LogError("[{DeviceId}] Device not found. Can not change state to Failed", deviceId);
            }
            return;
        }
        existingDfuData.StatusChange =
            existingDfuData.StatusChange with
            {
                ScheduleStatus = DfuStatus.Failed,
                FailedToStartStatus = DfuFailedToStartEvents.DfuFailedToStart
            };
        PublishDfuStatusChanged(existingDfuData.StatusChange);

        dfuRequestIdToDfuData.TryRemove(existingDfuData.Request.Id, out _);
    }

    public void AddDevice(DeviceData deviceData)
    {
        DeviceData? existingDevice = null;
        // The previous state must be read before the overwrite below, because the transition check
        // compares old and new.
        deviceIdToDeviceData.TryGetValue(deviceData.DeviceId, out existingDevice);
        var previousState = existingDevice?.State;

        DeviceIdIgnorePolicyDfuAndUseReleaseChannel.TryGetValue(deviceData.DeviceId.ToUpperInvariant(), out var ignorePolicyDfuAndUseReleaseChannel);
        
        var shouldIgnore = false;
        if (ConstantsOptions.PidsToIgnoreImplicitPolicy.Contains(deviceData.Pid))
        {
            shouldIgnore = true;
            logger.LogInformation("Device {DeviceId} with PID {Pid} should ignore implicit policy.", deviceData.DeviceId, deviceData.Pid);
        }
        
        deviceIdToDeviceData[deviceData.DeviceId] = deviceData;

        // Starts a waiting request only on a transition into DfuMode that the postpone/PID rule
        // does not block. A repeated DfuMode report has DfuMode as its previous state and does not
        // start it again.
        if (DeviceEnteredDfuMode(previousState, deviceData.State) && !(ignorePolicyDfuAndUseReleaseChannel && shouldIgnore) &&
            dfuRequestIdToDfuData.Values.Any(dfu => dfu.Request.DeviceId == deviceData.DeviceId))
        {
            ExecuteDfu(deviceData.DeviceId);
        }

        // An A39Bootloader device in DFU mode with no pending request is reported as stuck. A
        // request started just above is still in the dictionary at this point, so this does not
        // fire for it.
        if (deviceData.State == DeviceState.DfuMode && deviceData.DfuProtocol == DeviceDfuProtocol.A39Bootloader &&
            !dfuRequestIdToDfuData.Values.Any(dfu => dfu.Request.DeviceId == deviceData.DeviceId))
        {
            subscription?.Publish(new DeviceStuckInDfu { DeviceId = deviceData.DeviceId });
        }
    }

    public void RemoveDevice(string deviceId)
    {
        // The device's pending request, if any, is neither cancelled nor removed.
        deviceIdToDeviceData.Remove(deviceId, out _);        
    }

    public DeviceData? GetDevice(string deviceId)
    {
        if (deviceIdToDeviceData.TryGetValue(deviceId, out var device))
        {
            return device;
        }
        return null;
    }

    public void CancelAll()
    {
        // The source is never replaced, so any DFU started afterwards receives an
        // already-cancelled linked token.
        cancelAllDfus.Cancel();
    }
    
    /// <summary>
    /// An unknown or finished request id is ignored. Cancelling a request that is still waiting
    /// leaves it stored with a cancelled token, which its later execution inherits.
    /// </summary>
    public void Cancel(Guid dfuRequestId)
    {
        if (dfuRequestIdToDfuData.TryGetValue(dfuRequestId, out var scheduledDfu))
        {
            scheduledDfu.Cancellation.Cancel();
        }
    }

    private void ExecuteDfu(string deviceId)
    {
        var skipStep = false;
        // First throws if the device has no pending request; both callers check for one
        // beforehand.
        var dfuData = dfuRequestIdToDfuData.Values.First(dfu => dfu.Request.DeviceId == deviceId);
        var device = dfuData.DeviceData;
        
        var dfuType = dfuData.Request.DfuType;
        // A language change sets skipStep. That suppresses filling in the catalog firmware URL and
        // marks the stepped state as a language update.
        if (!string.IsNullOrWhiteSpace(dfuData.Request.LanguageId))
        {
            logger.LogInformation("Changing language {DeviceId} - version is {FirmwareVersion}, language ID is {LanguageId}, skipping stepped upgrades", 
                device.DeviceId, dfuData.Request.FirmwareVersion, dfuData.LanguageId);
            skipStep = true;
        }

        dfuData.StatusChange =
            dfuData.StatusChange with
            {
                ScheduleStatus = DfuStatus.Executing,
                LensProductId = device.LensProductId,
                LensDeviceId = device.LensDeviceId
            };
        // The catalog target replaces URL and version only when the request has no URL, is not a
        // language change, has firmware data and is not a custom file.
        if (string.IsNullOrEmpty(dfuData.Request.FirmwareUrl) && !skipStep && DeviceIdToFirmwareUpdateDataPairs.TryGetValue(device.DeviceId, out var data) && dfuType != DfuExecutionType.CustomFirmwareFile)
        {
            dfuData.Request = dfuData.Request with { FirmwareUrl = data.ArchiveUrl, FirmwareVersion = data.Version };
        }

        // Executing is published before the background task starts, so it always comes before any
        // status from the handler.
        PublishDfuStatusChanged(dfuData.StatusChange);
        tasksTracker.Add(Task.Run(async () =>
        {
            // Either Cancel for this request or CancelAll stops the run. The linked source is
            // disposed when the task ends.
            using var dfuCancellation = CancellationTokenSource.CreateLinkedTokenSource(dfuData.Cancellation.Token,
                cancelAllDfus.Token);
            try
            {
                logger.LogTrace("DFU Data: {@Request}" + Environment.NewLine + "DeviceData={@DeviceData}" + Environment.NewLine + "StatusChange={@StatusChange}" + Environment.NewLine + "LanguageId={LanguageId}",
                    dfuData.Request, dfuData.DeviceData, dfuData.StatusChange, dfuData.LanguageId
                    );

                var dfuExecutor = new DfuRequestHandler(serviceProvider, subscription, dfuData, dfuCancellation, constantsOptions);
                
                // Stepped state is recorded before execution so HandleDfuTerminated can stamp the
                // final status on it.
                UpdateSteppedUpgradeObjects(deviceId, dfuData.StatusChange, dfuType, skipStep);
                var finalStatus = await dfuExecutor.ExecuteDfuRequest();
                HandleDfuTerminated(finalStatus, deviceId);
                
            }
            catch (OperationCanceledException)
            {
                logger.LogDebug("[{DeviceId}] DFU execution was cancelled", deviceId);
            }
            catch (Exception exception)
            {
                logger.LogError(exception, "[{DeviceId}] Unhandled exception during DFU execution", deviceId);
            }
            finally
            {
                // Runs whatever the outcome, including cancellation, so the device can be
                // scheduled again.
                dfuRequestIdToDfuData.TryRemove(dfuData.Request.Id, out _);
            }
        }));
    }
    
    /// <summary>
    /// Online→DfuMode and PreparingForDFU→DfuMode give true. A first report (previous state null)
    /// or DfuMode→DfuMode gives false.
    /// </summary>
    private bool DeviceEnteredDfuMode(DeviceState? previousState, DeviceState currentState)
    {
        return previousState is DeviceState.Online or DeviceState.PreparingForDFU
               && currentState == DeviceState.DfuMode;
    }
    
    private void PublishDfuStatusChanged(DfuStatusChanged currentStatus)
    {
        subscription?.Publish(currentStatus);
    }

    private void CheckForSteppedUpgrades(DeviceUpdatedFromProductCatalog deviceUpdated)
    {
        // Acts only when the catalog matched a non-empty firmware version to the cloud.
        if (string.IsNullOrEmpty(deviceUpdated.FirmwareVersion) || !deviceUpdated.DidMatchFirmwareVersionToCloud)
        {
            return;
        }

        var deviceId = deviceUpdated.DeviceId;
        var key = DeviceIdToDfuExecuting.TryGetValue(deviceId, out var targetInfo);
        DeviceIdToFirmwareUpdateDataPairs.TryGetValue(deviceId, out var firmwareUpdateData);
        if (!key || targetInfo == null || firmwareUpdateData == null)
        {
            return;
        }

        // A step counts as done only for a succeeded, non-language, non-custom-file DFU. The
        // target is the last stepped version, or "" if the list is empty.
        if (!targetInfo.IsLanguageUpdate && targetInfo.DFUStatus.ScheduleStatus == DfuStatus.Succeeded && targetInfo.DfuType != DfuExecutionType.CustomFirmwareFile)
        {
            subscription.Publish(new DfuStepSucceeded
            {
                DeviceId = deviceId,
                Pid = deviceUpdated.Pid,
                CurrentVersion = deviceUpdated.FirmwareVersion,
                TargetVersion = targetInfo.SteppedVersionsList.LastOrDefault(""),
                IsExplicitVersion = firmwareUpdateData.IsExplicitVersion == "true",
                DeviceData = deviceUpdated.DeviceData
            });
        }
    }
    /// <summary>
    /// Stores the final status on a copied state record. It is a no-op when no stepped state
    /// exists, for example for custom firmware files or devices without firmware data.
    /// </summary>
    public void HandleDfuTerminated(
        DfuStatus terminationStatus,
        string deviceId)
    {
        if (DeviceIdToDfuExecuting.TryGetValue(deviceId, out var currentState) && currentState != null)
        {
            currentState = currentState with { DFUStatus = currentState.DFUStatus with {ScheduleStatus =  terminationStatus} };
            DeviceIdToDfuExecuting[deviceId] = currentState;
        }
    }

    public void HandleSteppedUpgradesTerminated(SteppedUpgradesTerminated device)
    {
        DeviceIdToDfuExecuting.TryRemove(device.DeviceId, out _);
    }

    /// <summary>
    /// Replaces any earlier state for the device. Without an entry in
    /// DeviceIdToFirmwareUpdateDataPairs, no state is recorded.
    /// </summary>
    public void UpdateSteppedUpgradeObjects(string deviceId, DfuStatusChanged dfuStatus, DfuExecutionType dfuType, bool isLanguageUpdate)
    {
        if (dfuType == DfuExecutionType.CustomFirmwareFile)
        {
            // Silent license does not do stepped upgrades
            return;
        }
        if (DeviceIdToFirmwareUpdateDataPairs.TryGetValue(deviceId, out var firmwareData))
        {
            DeviceIdToDfuExecuting[deviceId] = new SteppedDfuExecutionState
            {
                DeviceId = deviceId,
                DfuType = dfuType,
                DFUStatus = dfuStatus,
                IsLanguageUpdate = isLanguageUpdate,
                SteppedVersionsList = firmwareData.SteppedVersionsList
            };
          
        }
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }
    
    /// <summary>
    /// The disposed flag makes repeated calls harmless. Cancelling before disposing the source
    /// stops running DFUs through their linked tokens.
    /// </summary>
    private void Dispose(bool disposing)
    {
        if (disposed)
        {
            return;
        }

        if (disposing)
        {
            cancelAllDfus?.Cancel();
            cancelAllDfus?.Dispose();
            subscription?.Dispose();
        }

        disposed = true;
    }
}
