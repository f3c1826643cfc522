/*
 * Works out, for each attached device, whether newer firmware is available and which warnings
 * block an update, then publishes DeviceDFUStatusResponse events and, when a policy demands it,
 * ScheduleDfuRequested events. Device events feed AttachOrUpdateDevice, which stores the latest
 * DeviceData and starts one RunDfuCheckWorkerAsync per device. That worker runs
 * CheckDfuAvailabilityAsync: first the requirement checks (executor support, battery, calls,
 * device state), then a wait for the device's policy, then HandleGetFirmwareVersionAsync. That
 * last step compares versions either against the newest available firmware or against the version
 * the policy names. All shared state is held in concurrent dictionaries keyed by device id, with
 * small locks around check-and-set steps. Postpone bookkeeping lives in postponeManager, which
 * calls back into this class to start checks, verify requirements and schedule DFUs.
 */
using LensControlService.DfuExecution;
using LensControlService.Events;
using LensControlService.Interfaces;
using LensControlService.Interfaces.Configuration;
using LensControlService.LensServiceApi.Messages;
using LensControlService.Utilities;
using LensControlService.Utilities.ConfigurationOptions;
using LensControlService.Utilities.Device;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using ClientRegistered = LensControlService.Events.ClientRegistered;
using DeviceAttached = LensControlService.Events.DeviceAttached;
using DeviceDetached = LensControlService.Events.DeviceDetached;
using DeviceUpdated = LensControlService.Events.DeviceUpdated;

namespace LensControlService.DfuValidation;

/// <summary>
/// All work starts from the bus handlers registered in the constructor or from the unblock callback
/// hooked in InitializeAsync; long-running work is handed to the base class's tasksTracker rather
/// than awaited inside most handlers.
/// </summary>
public sealed class DfuAvailabilityBackgroundService : EventHandlingBackgroundService
{
    private const string ServiceName = nameof(DfuAvailabilityBackgroundService);
    /// <summary>
    /// Combined with the device id to label the per-device policy wait passed to IEventAwaiter in
    /// AwaitForPoliciesAsync.
    /// </summary>
    private const string PolicyReceivedEventName = "Policy received";

    private readonly double postponeDfuInHours;

    private readonly IDfuAvailabilityWarningsProcessor dfuAvailabilityWarningsProcessor;
    private readonly IOptions<DfuOptions> dfuOptions;
    private readonly IOptions<ServiceOptions> serviceOptions;
    private readonly IServiceProvider serviceProvider;
    private readonly IFirmwareVersionGetter firmwareVersionGetter;
    private readonly IDeviceBlockingState deviceBlockingState;
    /// <summary>
    /// True while a desktop UI client is registered; read and written only under the
    /// ldRegistrationActions lock, and when true every device attach re-runs overdue postpone
    /// handling.
    /// </summary>
    private bool ldRunning = false;
    /// <summary>
    /// Set once an application device registers under either configuration flavor, and nothing in
    /// this class sets it back to false; HandleGetFirmwareVersionAsync throws for devices with a
    /// policy until it is true.
    /// </summary>
    private bool ld2ConnectedIot = false;

    private readonly LDRegistrationLock ldRegistrationActions = new();

    /// <summary>
    /// Per-device flag that is true while CheckDfuAvailabilityAsync is running for that device; it
    /// is set in IsSoftwareCheckCurrentlyRunningForDevice under
    /// checkingForCurrentlyRunningVersionLock and reset to false in that method's finally block.
    /// </summary>
    private readonly ConcurrentDictionary<string, bool> deviceIdCurrentlyRunningCheckForVersion = new ConcurrentDictionary<string, bool>();
    /// <summary>
    /// One event per device that gates the version comparison on policy arrival: the worker adds it
    /// unset, TrySetPolicyReceivedForDevice sets it, and because TryAdd never replaces an entry, an
    /// event that is already set stays set for later checks.
    /// </summary>
    private readonly ConcurrentDictionary<string, ManualResetEventSlim> deviceIdPolicyReceived = new ConcurrentDictionary<string, ManualResetEventSlim>();
    private readonly IPostponeDfuManager postponeManager;
    private readonly bool cloudConnectivityDisabled;
    /// <summary>
    /// Presence of a key means a RunDfuCheckWorkerAsync loop is active for that device; the bool
    /// value itself is not read.
    /// </summary>
    private readonly ConcurrentDictionary<string, bool> dfuWorkerState = new ConcurrentDictionary<string, bool>();
    /// <summary>
    /// Makes storing new DeviceData and deciding whether a worker must start or keep looping a
    /// single step, so a worker that is exiting cannot miss data stored at the same moment.
    /// </summary>
    private readonly object dfuCheckLock = new object();
    /// <summary>
    /// Guards the read-then-write on deviceIdCurrentlyRunningCheckForVersion so two concurrent
    /// checks for one device cannot both see "not running".
    /// </summary>
    private readonly object checkingForCurrentlyRunningVersionLock = new object();

    /// <summary>
    /// Latest battery-sufficiency flag per device; CheckBatteryAsync polls until a key for the
    /// device appears here, so a check stalls until the first DfuBatterySufficiencyChanged arrives
    /// for it.
    /// </summary>
    private ConcurrentDictionary<string, bool> DeviceIdDfuBatterySufficiencyPairs { get; set; } =
        new ConcurrentDictionary<string, bool>();

    /// <summary>
    /// Latest eligible DeviceData per device id; presence of a key decides whether
    /// TryStartDfuCheckNow starts anything and whether a running worker keeps looping.
    /// </summary>
    private ConcurrentDictionary<string, DeviceData> DfuAvailabilityDevicesData { get; set; } =
        new ConcurrentDictionary<string, DeviceData>();

    /// <summary>
    /// Exposes the manager's own dictionary, so TryAdd and reads here change and see the same state
    /// the postpone manager saves and uses.
    /// </summary>
    private ConcurrentDictionary<string, PostponeUpdateData> DeviceIdDfuPostponesDataPairs => postponeManager.PostponeDataPairs;

    public DfuAvailabilityBackgroundService(
        ILogger<DfuAvailabilityBackgroundService> logger,
        IOptions<DfuOptions> dfuOptions,
        IOptions<LensOptions> lensOptions,
        IOptions<ServiceOptions> serviceOptions,
        IBus eventBus,
        IFirmwareVersionGetter newestFirmwareVersionGetter,
        IDfuAvailabilityWarningsProcessor automaticNewerDFUWarningsProcessor,
        IPostponeDfuManager postponeDfuManager,
        IServiceProvider serviceProvider,
        IDeviceBlockingState deviceBlockingState)
        : base(logger, ServiceName, eventBus, ShutdownTimeouts.DefaultBackgroundService)
    {
        // Wires every bus message this service reacts to; each handler below either updates the
        // shared dictionaries or starts a per-device check.
        subscription
            .RegisterBlocking<DeviceAttached>(HandleDeviceAttachedEvent)
            .RegisterBlocking<DeviceDetached>(HandleDeviceDetached)
            .RegisterBlocking<DeviceUpdated>(HandleDeviceUpdatedEvent)
            .RegisterNonBlocking<GetAvailableNewerDFURequest>(HandleGetAvailableNewerDFUAsync)
            .RegisterBlocking<DisplayManagerFirmwareUpdateAvailable>(HandleDisplayFirmwareUpdateAvailable)
            .RegisterBlocking<DevicesEnumerated>(HandleDevicesEnumerated)
            .RegisterBlocking<DfuStatusChanged>(HandleDfuStatusChanged)
            .RegisterBlocking<PostponeDFURequested>(HandlePostponedDFURequested)
            .RegisterBlocking<ClientRegistered>(HandleClientRegistered)
            .RegisterBlocking<ClientUnregistered>(HandleClientUnregistered)
            .RegisterNonBlocking<PoliciesUpdatePostponeChanged>(HandlePoliciesUpdatePostponeChangedAsync)
            .RegisterNonBlocking<DfuStepSucceeded>(HandleDfuStepSucceededAsync)
            .RegisterBlocking<ApplicationDeviceRegistered>(HandleApplicationRegistered)
            .RegisterBlocking<DfuBatterySufficiencyChanged>(HandleDfuBatterySufficiencyChanged);

        firmwareVersionGetter = newestFirmwareVersionGetter;
        this.logger = logger;
        this.dfuOptions = dfuOptions;
        this.serviceOptions = serviceOptions;
        this.serviceProvider = serviceProvider;
        dfuAvailabilityWarningsProcessor = automaticNewerDFUWarningsProcessor;
        this.deviceBlockingState = deviceBlockingState;
        this.postponeDfuInHours = dfuOptions.Value.PostponeDfuInHours;
        // When true, AwaitForPoliciesAsync skips the policy wait and CheckCloudDisabled can add
        // its warning during the version check.
        cloudConnectivityDisabled = lensOptions.Value.DisableCloudConnectivity;
        postponeManager = postponeDfuManager;
    }

    protected override async Task InitializeAsync(CancellationToken gracefulShutdownToken)
    {
        // Hooks the unblock callback so devices get rechecked once a blocking state, such as a
        // call, ends; Shutdown removes the same handler.
        deviceBlockingState.OnBlockingStateUnblocked += OnBlockingStateUnblocked;
    }

    protected override void Shutdown(CancellationToken ungracefulShutdownToken)
    {
        deviceBlockingState.OnBlockingStateUnblocked -= OnBlockingStateUnblocked;
    }

    private void HandleDfuBatterySufficiencyChanged(DfuBatterySufficiencyChanged changed)
    {
        // Either branch leaves the latest sufficiency value stored, which also releases any
        // CheckBatteryAsync loop that is waiting for this device.
        if (DeviceIdDfuBatterySufficiencyPairs.ContainsKey(changed.DeviceId))
        {
            DeviceIdDfuBatterySufficiencyPairs[changed.DeviceId] = changed.Sufficient;
        }
        else
        {
            DeviceIdDfuBatterySufficiencyPairs.TryAdd(changed.DeviceId, changed.Sufficient);
        }

        // Restarts the check so the battery warning reflects the new value; nothing happens if the
        // device is not tracked or a worker is already running.
        TryStartDfuCheckNow(changed.DeviceId);
    }

    private void HandleClientUnregistered(ClientUnregistered unregistered)
    {
        // Unregistration is acted on only for one configuration flavor and one client name, while
        // registration accepts two client names, so under the other flavor ldRunning is not
        // cleared here.
        if (serviceOptions.Value.ConfigurationFlavor != "Lens Desktop")
        {
            return;
        }

        if (unregistered.Name != "Lens Desktop UI")
        {
            return;
        }

        logger.LogInformation("Client unregistered.");
        lock (ldRegistrationActions)
        {
            ldRunning = false;
        }
    }

    private void HandleApplicationRegistered(ApplicationDeviceRegistered cloud)
    {
        // Both known flavors mark the application as connected; any other flavor leaves the flag
        // unchanged, which keeps policy-based version checks throwing.
        if (serviceOptions.Value.ConfigurationFlavor == "Lens Desktop")
        {
            ld2ConnectedIot = true;
        }

        if (serviceOptions.Value.ConfigurationFlavor == "Valnenex Studio")
        {
            ld2ConnectedIot = true;
        }

        logger.LogTrace("Application device registered. Component: {Component}", cloud.Component);

        // Once the application is connected, checks that stopped earlier for lack of a connection
        // can succeed, so every tracked device is rechecked.
        foreach (var x in DfuAvailabilityDevicesData)
        {
            TryStartDfuCheckNow(x.Key);
        }
    }

    private void HandleClientRegistered(ClientRegistered registered)
    {
        // Only the two expected UI client names trigger postpone handling; other clients are
        // ignored.
        if (registered.Name != "Lens Desktop UI" && registered.Name != "Valnenex Studio Desktop UI")
        {
            return;
        }

        logger.LogInformation("Client registered. Addressing any expired postpone DFUs.");
        // The flag change and the task start happen under the same lock that
        // HandleDeviceAttachedEvent uses, so an attach cannot see ldRunning true before the
        // registration work has been queued.
        lock (ldRegistrationActions)
        {
            ldRunning = true;
            // The manager is given the device map plus two callbacks: one to evaluate requirements
            // for overdue devices and one to publish the schedule request.
            tasksTracker.Add(Task.Run(() => postponeManager.ExecuteOverduePostponesAsync(
                DfuAvailabilityDevicesData,
                CheckDfuRequirementsForOverduePostponeDevicesAsync,
                TryScheduleDfuAsync,
                gracefulShutdownToken), gracefulShutdownToken));
            // Resumes waits for postpones that have not expired yet; when one ends, the manager
            // calls TryStartDfuCheckNow for that device.
            tasksTracker.Add(Task.Run(() => postponeManager.RestartWaitingForUnfinishedPostponesAsync(TryStartDfuCheckNow, gracefulShutdownToken), gracefulShutdownToken));
        }
    }

    private void HandlePostponedDFURequested(PostponeDFURequested requested)
    {
        // Wraps the synchronous TryStartDfuCheckNow in an async lambda so it matches the callback
        // signature the manager expects.
        tasksTracker.Add(
            Task.Run(() => postponeManager.HandlePostponedDfuRequestedAsync(
                requested,
                async deviceId =>
                {
                    TryStartDfuCheckNow(deviceId);
                    await Task.CompletedTask;
                },
                TryScheduleDfuAsync,
                gracefulShutdownToken),
                gracefulShutdownToken));
    }

    private void TryClearPostponeStatusForDevice(string deviceId)
    {
        postponeManager.ClearPostponeStatusForDevice(deviceId);
    }

    private void TrySavePostponeDFUData()
    {
        postponeManager.Save();
    }

    private void HandleDeviceAttachedEvent(DeviceAttached deviceAttached)
    {
        // After storing the device, overdue postpones are re-evaluated only while a UI client is
        // registered, so a device that comes back after its postpone expired is handled at once.
        AttachOrUpdateDevice(deviceAttached.Properties);
        lock (ldRegistrationActions)
        {
            if (ldRunning)
            {
                tasksTracker.Add(Task.Run(() => postponeManager.ExecuteOverduePostponesAsync(
                    DfuAvailabilityDevicesData,
                    CheckDfuRequirementsForOverduePostponeDevicesAsync,
                    TryScheduleDfuAsync,
                    gracefulShutdownToken), gracefulShutdownToken));
            }
        }
    }

    private bool IsDfuCheckNeeded(DeviceData deviceData)
    {
        return IsDfuCheckNeeded(deviceData, out _);
    }

    /// <summary>
    /// Compares incoming data with the stored entry. Example: stored firmware "1.2" with incoming
    /// "1.3" returns true; the same firmware with both MultiComponentState values null returns
    /// false. An unknown device always returns true, so callers must ask before storing the new
    /// data.
    /// </summary>
    private bool IsDfuCheckNeeded(DeviceData deviceData, out DeviceData? existingDevice)
    {
        if (DfuAvailabilityDevicesData.TryGetValue(deviceData.DeviceId, out existingDevice))
        {
            var firmwareChanged = deviceData.FirmwareVersion != existingDevice.FirmwareVersion;
            return !IsSameMultiComponentState(deviceData.MultiComponentState, existingDevice.MultiComponentState) || firmwareChanged;
        }

        return true;
    }

    private void HandleDeviceUpdatedEvent(DeviceUpdated deviceUpdated)
    {
        // Computed before AttachOrUpdateDevice, because after the stored entry is overwritten the
        // comparison would be against the new data itself and always report no change.
        bool newCheckNeeded = IsDfuCheckNeeded(deviceUpdated.Properties, out var existing);

        AttachOrUpdateDevice(deviceUpdated.Properties);
        if (newCheckNeeded)
        {
            // A second worker start here is harmless: if AttachOrUpdateDevice already started one,
            // RunDfuCheckWorkerAsync drops this duplicate through dfuWorkerState.
            TryStartDfuCheckNow(deviceUpdated.Properties.DeviceId);
        }
        else
        {
            logger.LogDebug(
                "[{DeviceId}] Device updated, MultiComponentState is: {MultiComponentState}, existing firmware version: {ExistingFirmwareVersion}, updated firmware version: {FirmwareVersion}",
                deviceUpdated.Properties.DeviceId,
                deviceUpdated.Properties.MultiComponentState,
                existing?.FirmwareVersion,
                deviceUpdated.Properties.FirmwareVersion);
        }
    }

    private void OnBlockingStateUnblocked()
    {
        // For every tracked device, refreshes only the in-call warning and publishes it at once,
        // then runs a full availability check in the background.
        foreach (var (deviceId, _) in DfuAvailabilityDevicesData)
        {
            if (DfuAvailabilityDevicesData.TryGetValue(deviceId, out var deviceData))
            {
                tasksTracker.Add(Task.Run(async () =>
                {
                    try
                    {
                        try
                        {
                            var statuses = new List<DFUWarning>();
                            // Looked up again inside the task because the device may have been
                            // detached between queuing the task and running it.
                            if (DfuAvailabilityDevicesData.TryGetValue(deviceData.DeviceId, out var d))
                            {
                                var deviceInCalls = await deviceBlockingState.GetDevicesInCallAsync();
                                var inCall = await deviceBlockingState.IsInCallAsync();
                                dfuAvailabilityWarningsProcessor.CheckDeviceInCall(d, statuses, deviceInCalls, inCall);
                                subscription.Publish(new DeviceDFUStatusResponse()
                                {
                                    DeviceId = d.DeviceId,
                                    Version = d.FirmwareVersion.TrimPrecedingLetterVFromVersionString(),
                                    Statuses = statuses.ToImmutableList()
                                });
                            }
                        }
                        catch (Exception e)
                        {
                            logger.LogError(e, "[{DeviceId}] Error updating in-call status after DFU blocking state change", deviceData.DeviceId);
                        }
                    }
                    finally
                    {
                        // Placed in finally so the full recheck runs even when the quick in-call
                        // status update throws.
                        await CheckDfuAvailabilityAsync(deviceData);
                    }
                }, gracefulShutdownToken));
            }
        }
    }

    /// <summary>
    /// Two null states count as equal, one null against a non-null state counts as different, and
    /// otherwise only the left and right earbud values are compared.
    /// </summary>
    private bool IsSameMultiComponentState(MultiComponentState? first, MultiComponentState? second)
    {
        if (first == null && second == null)
        {
            return true;
        }

        if (first == null || second == null)
        {
            return false;
        }

        return (first.LeftEarbud == second.LeftEarbud && first.RightEarbud == second.RightEarbud);
    }

    private void HandleDevicesEnumerated(DevicesEnumerated devicesEnumerated)
    {
        // Each enumerated device goes through the same path as an attach, so any device that is
        // new or changed gets a worker.
        foreach (var deviceProperties in devicesEnumerated.DevicesProperties)
        {
            AttachOrUpdateDevice(deviceProperties);
        }
    }

    private void HandleDeviceDetached(DeviceDetached deviceDetached)
    {
        // Removing the device from the dictionary makes any running worker exit on its next pass,
        // and the empty status response tells listeners it no longer has DFU data.
        dfuAvailabilityWarningsProcessor.RemoveDeviceFromCache(deviceDetached.Properties);
        RemoveDeviceFromNewerDFUCheck(deviceDetached.Properties.DeviceId);

        // The processor names devices whose checks depend on this detach, and each one is
        // rechecked.
        var devices = dfuAvailabilityWarningsProcessor.GetDevicesForForceCheckDfu(DfuActionType.Detach);
        foreach (var deviceId in devices)
        {
            TryStartDfuCheckNow(deviceId);
        }
    }

    private void AttachOrUpdateDevice(DeviceData deviceData)
    {
        dfuAvailabilityWarningsProcessor.AddDeviceToCache(deviceData);
        TryAddDeviceToNewerDfuCheck(deviceData);
    }

    /// <summary>
    /// Returns at once; the answer arrives later as DeviceDFUStatusResponse events from the worker,
    /// and nothing is published if the device is not tracked.
    /// </summary>
    private Task HandleGetAvailableNewerDFUAsync(GetAvailableNewerDFURequest request)
    {
        TryStartDfuCheckNow(request.DeviceId);
        return Task.CompletedTask;
    }

    private async Task HandlePoliciesUpdatePostponeChangedAsync(PoliciesUpdatePostponeChanged postponeDfuRequested)
    {
        // A policy addressed to the application device itself carries no device firmware decision,
        // so it is skipped.
        if (postponeDfuRequested.DeviceId == postponeDfuRequested.ApplicationDeviceId)
        {
            return;
        }

        if (ApplicationInfoProvider.IsSoftwareComponent(postponeDfuRequested.DeviceId))
        {
            logger.LogDebug("Skipping policy update for software component {DeviceId} - handled by LensDesktopSoftwareUpdateBackgroundService", postponeDfuRequested.DeviceId);
            return;
        }

        // A known device whose policy changed gets its postpone data updated; a device seen for
        // the first time gets a fresh record in the else branch.
        if (DeviceIdDfuPostponesDataPairs.TryGetValue(postponeDfuRequested.DeviceId, out var existingInfo))
        {
            // Check if this is the same policy as what we already have
            if (PostponeDfuManager.IsSamePolicy(postponeDfuRequested, existingInfo))
            {
                logger.LogDebug("Received same policy for device {DeviceId}, ignoring", postponeDfuRequested.DeviceId);
                return;
            }

            // Read before UpdatePostponeData so the limit check below uses the count built up
            // under the previous policy.
            var numberOfTimesDeviceGotPostponed = existingInfo.NumberOfPostpones;
            postponeManager.UpdatePostponeData(postponeDfuRequested);

            // Example: 3 postpones so far with a new limit of 2 means the limit is already
            // exceeded, so a DFU is scheduled; a limit of 2 with 2 postpones is not. Limits of -1
            // and 0 are excluded here, and 0 is handled by TryScheduleSilentDfuAsync below.
            if (postponeDfuRequested.AllowUpdatePostponeTimes != -1 &&
                numberOfTimesDeviceGotPostponed > postponeDfuRequested.AllowUpdatePostponeTimes &&
                postponeDfuRequested.AllowUpdatePostponeTimes != 0)
            {
                logger.LogInformation("[{DeviceId}] Postpone limit already reached when policy arrived, scheduling DFU", postponeDfuRequested.DeviceId);
                // A policy without UseLatest is treated as "use latest", and passing true for the
                // last flag makes TryScheduleDfuAsync check the requirements before publishing.
                await TryScheduleDfuAsync(
                    postponeDfuRequested.UseLatest ?? true,
                    postponeDfuRequested.DeviceId,
                    postponeDfuRequested.Version,
                    postponeDfuRequested.ArchiveUrl,
                    true,
                    false,
                    true);
            }

            TryStartDfuCheckNow(postponeDfuRequested.DeviceId);
            TrySetPolicyReceivedForDevice(postponeDfuRequested.DeviceId);
        }
        else
        {
            // The first policy for a device starts with zero postpones and no end date, and it is
            // saved at once so it is kept after the in-memory dictionary is gone.
            DeviceIdDfuPostponesDataPairs.TryAdd(postponeDfuRequested.DeviceId,
                new PostponeUpdateData()
                {
                    NumberOfPostpones = 0,
                    DateWhenPostponeFinishes = null,
                    AllowedNumberOfPostpones = postponeDfuRequested.AllowUpdatePostponeTimes,
                    UseLatest = postponeDfuRequested.UseLatest,
                    Version = postponeDfuRequested.Version,
                    ArchiveUrl = postponeDfuRequested.ArchiveUrl,
                    IgnorePolicyDfuAndUseReleaseChannel = postponeDfuRequested.IgnorePolicyDfuAndUseReleaseChannel
                });
            TrySavePostponeDFUData();
            // The event is set before the check starts, so this device's AwaitForPoliciesAsync
            // does not wait at all.
            TrySetPolicyReceivedForDevice(postponeDfuRequested.DeviceId);
            TryStartDfuCheckNow(postponeDfuRequested.DeviceId);
        }

        // The limit is published as text keyed by LensDeviceId, not by DeviceId; -1 and 0 appear
        // as "-1" and "0".
        subscription.Publish(new DeviceSoftwareSettingsUpdated { AllowUpdatePostponeTimes = postponeDfuRequested.AllowUpdatePostponeTimes.ToString(), DeviceId = postponeDfuRequested.LensDeviceId, });

        // Schedule silent update if requested
        await TryScheduleSilentDfuAsync(postponeDfuRequested);
    }

    private async Task TryScheduleSilentDfuAsync(PoliciesUpdatePostponeChanged postponeDfuRequested)
    {
        // A limit of 0 means the policy allows no postpone, which this code treats as a silent
        // update; one LensDeviceId, compared case-insensitively, is always forced down the same
        // path.
        bool isSilentUpdate = postponeDfuRequested.AllowUpdatePostponeTimes == 0;
        bool isForcedUpdateDevice = postponeDfuRequested.LensDeviceId.Equals("e2dd76fbc516421588c81c32a941c506", StringComparison.OrdinalIgnoreCase);

        if (isSilentUpdate || isForcedUpdateDevice)
        {
            // Matches the tracked device by either id, because policies identify devices by both
            // DeviceId and LensDeviceId.
            var currentDeviceData = DfuAvailabilityDevicesData.Values.FirstOrDefault(d => d.DeviceId == postponeDfuRequested.DeviceId || d.LensDeviceId == postponeDfuRequested.LensDeviceId);
            if (currentDeviceData == null)
            {
                logger.LogDebug("Cannot schedule DFU for device {DeviceId} - device data not found", postponeDfuRequested.DeviceId);
                return;
            }

            // Compare the policy version with current device version
            if (!string.IsNullOrEmpty(postponeDfuRequested.Version) &&
                !string.IsNullOrEmpty(currentDeviceData.FirmwareVersion))
            {
                // The leading "v" is trimmed from both sides so, for example, "v1.4.0" and "1.4.0"
                // compare as equal and no DFU is scheduled.
                string cleanCurrentVersion = currentDeviceData.FirmwareVersion.TrimPrecedingLetterVFromVersionString();
                string cleanPolicyVersion = postponeDfuRequested.Version.TrimPrecedingLetterVFromVersionString();

                if (VersionsHelper.Compare(cleanCurrentVersion, cleanPolicyVersion) == 0)
                {
                    logger.LogInformation("Device {DeviceId} already has the requested firmware version {CurrentVersion} - skipping silent DFU scheduling",
                        currentDeviceData.DeviceId, currentDeviceData.FirmwareVersion);
                    return;
                }
            }

            // Determine if we should use latest version or the version from policy
            if (postponeDfuRequested.UseLatest == true)
            {
                if (!string.IsNullOrEmpty(postponeDfuRequested.Version) && !string.IsNullOrEmpty(currentDeviceData.FirmwareVersion))
                {
                    string cleanCurrentVersion = currentDeviceData.FirmwareVersion.TrimPrecedingLetterVFromVersionString();
                    string cleanPolicyVersion = postponeDfuRequested.Version.TrimPrecedingLetterVFromVersionString();
                    if (VersionsHelper.Compare(cleanCurrentVersion, cleanPolicyVersion) == 0)
                    {
                        logger.LogInformation(
                            "Device {DeviceId} already has version {CurrentVersion} which is same as {TargetVersion} - skipping silent DFU scheduling",
                            currentDeviceData.DeviceId,
                            currentDeviceData.FirmwareVersion,
                            postponeDfuRequested.Version);
                        return;
                    }
                }
                // Additional check for silent updates: verify if device is already on latest version
                else if (string.IsNullOrEmpty(postponeDfuRequested.Version) &&
                         !string.IsNullOrEmpty(currentDeviceData.FirmwareVersion) &&
                         !string.IsNullOrEmpty(currentDeviceData.LensProductId))
                {
                    logger.LogDebug("Fetching latest available firmware for device {DeviceId} with LensProductId {LensProductId}", currentDeviceData.DeviceId, currentDeviceData.LensProductId);
                    try
                    {
                        // Get latest firmware info without specifying version (gets latest available)
                        var latestFirmwareInfo = await firmwareVersionGetter.TryGetNewerSteppedFirmwareVersion(
                            currentDeviceData.LensProductId, string.Empty);

                        // A null result and an empty version both end the silent update, because
                        // there is nothing to compare against.
                        if (string.IsNullOrEmpty(latestFirmwareInfo?.Version))
                        {
                            logger.LogWarning("Could not get latest firmware version for device {DeviceId} - aborting silent update", currentDeviceData.DeviceId);
                            return;
                        }

                        string currentVersion = currentDeviceData.FirmwareVersion.TrimPrecedingLetterVFromVersionString();
                        string latestVersion = latestFirmwareInfo.Version.TrimPrecedingLetterVFromVersionString();

                        // If current version >= latest version, skip the silent update
                        if (VersionsHelper.Compare(currentVersion, latestVersion) >= 0)
                        {
                            logger.LogInformation(
                                "Device {DeviceId} already has the latest firmware version {CurrentVersion} (latest: {LatestVersion}) - skipping silent DFU scheduling",
                                currentDeviceData.DeviceId,
                                currentDeviceData.FirmwareVersion,
                                latestFirmwareInfo.Version);
                            return;
                        }

                        logger.LogInformation(
                            "Device {DeviceId} has firmware version {CurrentVersion}, latest available is {LatestVersion} - will schedule update",
                            currentDeviceData.DeviceId,
                            currentDeviceData.FirmwareVersion,
                            latestFirmwareInfo.Version);
                    }
                    catch (Exception ex)
                    {
                        // Unlike the empty-result case above, an exception does not abort: the
                        // code falls through and still schedules the DFU.
                        logger.LogError(ex, "Error checking latest firmware version for device {DeviceId} - proceeding with update as fallback", currentDeviceData.DeviceId);
                        // If we can't determine the latest version, proceed with the update
                    }
                }

                string descriptionOfDfu = isSilentUpdate ? $"Scheduling silent DFU to newest available firmware for device {postponeDfuRequested.DeviceId}" : $"Scheduling DFU to newest available firmware for device {postponeDfuRequested.DeviceId}";
                logger.LogDebug(descriptionOfDfu);
                // Scheduled with no version or URL, letting the executor pick the newest firmware;
                // the task goes to tasksTracker and is not awaited, so the policy handler does not
                // wait for the requirement checks.
                tasksTracker.Add(TryScheduleDfuAsync(true, postponeDfuRequested.DeviceId, "", "", true, isSilentUpdate, true));
            }
            else
            {
                // Fallback: use version from policy
                var firmwareVersion = postponeDfuRequested.Version;
                if (string.IsNullOrEmpty(firmwareVersion))
                {
                    logger.LogWarning("Cannot schedule DFU for device {DeviceId} - no firmware version specified", postponeDfuRequested.DeviceId);
                    return;
                }

                string descriptionOfDfu = isSilentUpdate ? $"Scheduling silent DFU to firmware {firmwareVersion} for device {postponeDfuRequested.DeviceId}" : $"Scheduling DFU to firmware {firmwareVersion} for device {postponeDfuRequested.DeviceId}";
                logger.LogDebug(descriptionOfDfu);
                // SelectedFirmware scheduling uses the policy's ArchiveUrl as the download
                // location for the named version.
                tasksTracker.Add(TryScheduleDfuAsync(false, postponeDfuRequested.DeviceId, firmwareVersion, postponeDfuRequested.ArchiveUrl, true, isSilentUpdate, true));
            }
        }
        else
        {
            logger.LogDebug($"Not scheduling immediate DFU for device {postponeDfuRequested.DeviceId} - policy allows postponing");
        }
    }

    private void HandleDfuStatusChanged(DfuStatusChanged changed)
    {
        // Succeeded clears postpones, Failed and Canceled restore the postpone state through the
        // manager, and Scheduled, NotNeeded and Executing are expected interim states that only
        // get the debug log above.
        logger.LogDebug("[{DeviceId}] DfuStatusChanged received: ScheduleStatus={ScheduleStatus}", changed.DeviceId, changed.ScheduleStatus);

        if (changed.ScheduleStatus == DfuStatus.Succeeded)
        {
            logger.LogInformation("[{DeviceId}] DFU succeeded - clearing postpone status", changed.DeviceId);
            postponeManager.HandleDfuSucceeded(changed.DeviceId);
            TryClearPostponeStatusForDevice(changed.DeviceId);
        }
        else if (changed.ScheduleStatus == DfuStatus.Failed || changed.ScheduleStatus == DfuStatus.Canceled)
        {
            postponeManager.HandleDfuFailed(changed.DeviceId);
            logger.LogWarning("[{DeviceId}] DFU failed (ScheduleStatus={ScheduleStatus}) - postpone state restored", changed.DeviceId, changed.ScheduleStatus);
        }
        else if (changed.ScheduleStatus != DfuStatus.Scheduled && changed.ScheduleStatus != DfuStatus.NotNeeded && changed.ScheduleStatus != DfuStatus.Executing)
        {
            logger.LogWarning("[{DeviceId}] DFU failed (ScheduleStatus={ScheduleStatus})", changed.DeviceId, changed.ScheduleStatus);
        }
    }

    private async Task<bool> CheckBatteryAsync(string deviceId, List<DFUWarning> statuses, CancellationToken cancellationToken)
    {
        // Polls every half second with no limit on the number of tries; only the shutdown token
        // ends the wait early, and Task.Delay then throws TaskCanceledException, which
        // CheckDfuAvailabilityAsync catches.
        double delayInSeconds = 0.5;
        while (!DeviceIdDfuBatterySufficiencyPairs.ContainsKey(deviceId))
        {
            await Task.Delay(TimeSpan.FromSeconds(delayInSeconds), cancellationToken);
        }

        // The processor adds its battery warning to statuses, which the caller later publishes; a
        // false result only means the battery is insufficient.
        if (!dfuAvailabilityWarningsProcessor.CheckBattery(DeviceIdDfuBatterySufficiencyPairs, deviceId, statuses))
        {
            logger.LogDebug("[{DeviceId}] Device has no enough battery for DFU", deviceId);
            return false;
        }

        return true;
    }

    private void TrySetPolicyReceivedForDevice(string deviceId)
    {
        // Sets the existing event to release any waiting check; when none exists yet, it adds one
        // already set so the first later wait returns at once.
        if (deviceIdPolicyReceived.TryGetValue(deviceId, out var eventsData))
        {
            eventsData.Set();
        }
        else
        {
            deviceIdPolicyReceived.TryAdd(deviceId, new ManualResetEventSlim(true));
        }
    }

    private void RemoveDeviceFromNewerDFUCheck(string deviceId)
    {
        DfuAvailabilityDevicesData.TryRemove(deviceId, out _);
        // A response holding only the device id tells listeners the device has left the DFU check.
        subscription.Publish(new DeviceDFUStatusResponse() { DeviceId = deviceId });
    }

    private void TryAddDeviceToNewerDfuCheck(DeviceData deviceData)
    {
        // Unknown, detached and updating devices are not stored at all, so their data cannot
        // replace the last good entry and cannot start a check while firmware is being written.
        if (deviceData.State == DeviceState.Unknown || !deviceData.Attached || deviceData.State == DeviceState.Updating)
        {
            return;
        }

        lock (dfuCheckLock)
        {
            // The decision and the store happen under dfuCheckLock, matching the re-check the
            // worker makes under the same lock before it exits.
            var newCheckNeeded = IsDfuCheckNeeded(deviceData);
            DfuAvailabilityDevicesData[deviceData.DeviceId] = deviceData;
            if (newCheckNeeded)
            {
                // If a worker is already running for this device, this call returns at once, and
                // the running worker sees the new data at its end-of-pass check and loops again.
                tasksTracker.Add(RunDfuCheckWorkerAsync(deviceData.DeviceId));
            }
        }
    }

    /// <summary>
    /// A device has a worker exactly while its key is in dfuWorkerState, added at the start of
    /// RunDfuCheckWorkerAsync and removed in its finally block.
    /// </summary>
    public bool IsDfuCheckWorkerRunning(string deviceId) => dfuWorkerState.ContainsKey(deviceId);

    private async Task RunDfuCheckWorkerAsync(string deviceId)
    {
        // TryAdd works as an atomic claim: only the first caller for a device runs the loop, and
        // later callers return at once.
        if (dfuWorkerState.TryAdd(deviceId, true) == false)
        {
            logger.LogTrace("[{DeviceId}] is currently checking for version, ignoring", deviceId);
            return;
        }

        try
        {
            // Each pass checks a snapshot of the data. Example: firmware "1.0" is checked, and
            // meanwhile "1.1" is stored; IsDfuCheckNeeded(snapshot) then reports a change and the
            // loop runs again with "1.1". If the device was removed, the change test is true but
            // the next lookup fails and the loop ends.
            while (true)
            {
                if (DfuAvailabilityDevicesData.TryGetValue(deviceId, out var data))
                {
                    // Adds an unset policy event only if none exists, so the check waits for the
                    // device's first policy but not for later ones.
                    deviceIdPolicyReceived.TryAdd(data.DeviceId, new ManualResetEventSlim(false));
                    await CheckDfuAvailabilityAsync(data);
                    lock (dfuCheckLock)
                    {
                        if (IsDfuCheckNeeded(data) == false)
                        {
                            logger.LogDebug("[{DeviceId}] No new data for DFU check, exiting worker", deviceId);
                            break;
                        }
                        else
                        {
                            logger.LogDebug("[{DeviceId}] new data for DFU check, continuing worker", deviceId);
                        }
                    }
                }
                else
                {
                    break;
                }
            }
        }
        finally
        {
            // Always releases the claim, even after an exception, so later triggers can start a
            // new worker.
            dfuWorkerState.TryRemove(deviceId, out _);
        }
    }

    private async Task CheckDfuAvailabilityAsync(DeviceData deviceData)
    {
        // check version, policies, battery
        lock (checkingForCurrentlyRunningVersionLock)
        {
            // Check-and-set is done under the lock so concurrent callers, such as the worker and
            // the unblock callback, run at most one check per device; this early return happens
            // before the try block, so the running check keeps its flag.
            if (IsSoftwareCheckCurrentlyRunningForDevice(deviceData))
            {
                return;
            }
        }

        List<DFUWarning> statuses = new List<DFUWarning>();

        try
        {
            logger.LogDebug("[{DeviceId}] Starting DFU availability check.", deviceData.DeviceId);

            // Uses the currently stored data rather than the caller's snapshot for the rest of the
            // check.
            if (!DfuAvailabilityDevicesData.TryGetValue(deviceData.DeviceId, out var currentDeviceData))
            {
                logger.LogWarning("[" + deviceData.DeviceId + "] Device is not in dictionary anymore, stopping automatic newer DFU mechanism");
                return;
            }

            try
            {
                // if dfu requirements not met, stop check process
                if (!await CheckDfuRequirements(currentDeviceData, statuses))
                {
                    logger.LogDebug("[{DeviceId}] DFU requirements check failed, stopping DFU availability check", deviceData.DeviceId);
                    return;
                }
            }
            catch (TaskCanceledException)
            {
                logger.LogDebug("[{DeviceId}] DFU availability check was cancelled", deviceData.DeviceId);
                return;
            }

            // An interim status with the requirement warnings goes out before the slower policy
            // wait and version lookup.
            subscription.Publish(new DeviceDFUStatusResponse()
            {
                DeviceId = currentDeviceData.DeviceId,
                Version = currentDeviceData.FirmwareVersion.TrimPrecedingLetterVFromVersionString(),
                Statuses = statuses.ToImmutableList()
            });

            // Without a current version there is nothing to compare, so the check stops after the
            // interim status.
            if (string.IsNullOrWhiteSpace(currentDeviceData.FirmwareVersion))
            {
                logger.LogDebug("[{DeviceId}] Firmware version is not available, stopping DFU availability check", deviceData.DeviceId);
                statuses.Clear();
                return;
            }

            // wait for policies of the device before checking versions

            if (!await AwaitForPoliciesAsync(deviceData))
            {
                logger.LogDebug("[{DeviceId}] Policies not received, stopping DFU availability check", deviceData.DeviceId);
                return;
            }

            // recheck warnings with received policies

            dfuAvailabilityWarningsProcessor.ValidatePostponeStatus(currentDeviceData, statuses, DeviceIdDfuPostponesDataPairs);

            // Awaited here so the running flag is not cleared before the version check has
            // finished.
            await tasksTracker.Add(HandleGetFirmwareVersionAsync(currentDeviceData, statuses));
            statuses.Clear();
            logger.LogDebug("[{DeviceId}] Finished DFU availability check", deviceData.DeviceId);
        }
        catch (Exception e)
        {
            logger.LogError(e, "[{DeviceId}] Dfu availability mechanism exited unexpectedly", deviceData.DeviceId);
        }
        finally
        {
            // Runs on every path after the early return above, so a check that fails or returns
            // early still lets the next trigger run.
            if (!deviceIdCurrentlyRunningCheckForVersion.ContainsKey(deviceData.DeviceId))
            {
                deviceIdCurrentlyRunningCheckForVersion.TryAdd(deviceData.DeviceId, false);
            }

            deviceIdCurrentlyRunningCheckForVersion[deviceData.DeviceId] = false;
        }
    }

    private void HandleDisplayFirmwareUpdateAvailable(DisplayManagerFirmwareUpdateAvailable req)
    {
        logger.LogInformation("[{DeviceId}] Display device firmware update available: {FirmwareVersion}", req.DeviceId, req.FirmwareVersion);
        try
        {
            // The update was requested only for tracked devices; if the device was removed
            // meanwhile, nothing is published.
            if (!DfuAvailabilityDevicesData.TryGetValue(req.DeviceId, out var deviceData))
            {
                logger.LogWarning("[{DeviceId}] Display device is not available", req.DeviceId);
                return;
            }

            var deviceFirmwareVersion = deviceData.FirmwareVersion.TrimPrecedingLetterVFromVersionString();
            var newestFirmwareVersion = req.FirmwareVersion.TrimPrecedingLetterVFromVersionString();
            // Example: display firmware "2.0" against device firmware "1.5" gives a positive
            // result and AvailableFirmwareVersionHigher; equal versions give Equal, and anything
            // else gives Lower.
            var versionComparison = VersionsHelper.Compare(newestFirmwareVersion, deviceFirmwareVersion);
            var statuses = new List<DFUWarning>();
            if (versionComparison > 0)
            {
                statuses.Add(DFUWarning.AvailableFirmwareVersionHigher);
            }
            else if (versionComparison == 0)
            {
                statuses.Add(DFUWarning.AvailableFirmwareVersionEqual);
            }
            else
            {
                statuses.Add(DFUWarning.AvailableFirmwareVersionLower);
            }

            subscription.Publish(new DeviceDFUStatusResponse() { DeviceId = deviceData.DeviceId, Version = newestFirmwareVersion, Statuses = statuses.ToImmutableList() });
        }
        catch (Exception e)
        {
            logger.LogError(e, "Display device firmware availability mechanism exited unexpectedly");
            // The exception is logged and then rethrown to the bus subscription.
            throw;
        }
    }

    private async Task<bool> CheckDfuRequirements(DeviceData currentDeviceData, List<DFUWarning> statuses)
    {
        // Display-manager devices skip the executor-support check because
        // HandleGetFirmwareVersionAsync sends their update check to the display manager.
        if (currentDeviceData.DeviceType != DeviceType.DisplayManagerDtc
            && !dfuAvailabilityWarningsProcessor.CheckDeviceSupportedByAnyExecutor(currentDeviceData, statuses))
        {
            // An unsupported device is dropped from tracking and its final warnings are published;
            // false stops the availability check.
            RemoveDeviceFromNewerDFUCheck(currentDeviceData.DeviceId);
            subscription.Publish(new DeviceDFUStatusResponse()
            {
                DeviceId = currentDeviceData.DeviceId,
                Version = currentDeviceData.FirmwareVersion.TrimPrecedingLetterVFromVersionString(),
                Statuses = statuses.ToImmutableList()
            });
            return false;
        }

        // Awaiting this also makes the check wait here until a battery value for the device has
        // arrived.
        await tasksTracker.Add(CheckBatteryAsync(currentDeviceData.DeviceId, statuses, gracefulShutdownToken));

        var deviceInCalls = await deviceBlockingState.GetDevicesInCallAsync();
        var inCall = await deviceBlockingState.IsInCallAsync();
        dfuAvailabilityWarningsProcessor.CheckDeviceInCall(currentDeviceData, statuses, deviceInCalls, inCall);

        // An offline device gets two status publications, first with its current version and then
        // with the newest stepped version, and false stops the check, so no policy wait or
        // scheduling happens.
        if (currentDeviceData.State == DeviceState.Offline)
        {
            // "Unknown" stands in for a missing version, both in the published status and in the
            // lookup of newer firmware.
            var currentFirmwareVersion = string.IsNullOrWhiteSpace(currentDeviceData.FirmwareVersion)
                ? "Unknown"
                : currentDeviceData.FirmwareVersion.TrimPrecedingLetterVFromVersionString();

            subscription.Publish(new DeviceDFUStatusResponse()
            {
                DeviceId = currentDeviceData.DeviceId,
                Version = currentFirmwareVersion,
                Statuses = statuses.ToImmutableList()
            });

            var newestFirmware = await firmwareVersionGetter.TryGetNewerSteppedFirmwareVersion(currentDeviceData.LensProductId, currentFirmwareVersion);

            subscription.Publish(new DeviceDFUStatusResponse()
            {
                DeviceId = currentDeviceData.DeviceId,
                Version = string.IsNullOrWhiteSpace(newestFirmware.Version) ? currentFirmwareVersion : newestFirmware.Version,
                Statuses = statuses.ToImmutableList()
            });
            return false;
        }

        // When CheckStatuses reports true, the device is dropped from tracking, which ends its
        // worker loop after this pass, but this pass still goes on to the version check.
        if (dfuAvailabilityWarningsProcessor.CheckStatuses(currentDeviceData, statuses))
        {
            RemoveDeviceFromNewerDFUCheck(currentDeviceData.DeviceId);
        }

        dfuAvailabilityWarningsProcessor.CheckDfuRequirements(currentDeviceData, statuses);

        // Devices whose checks depend on this one being attached are rechecked.
        foreach (var deviceId in dfuAvailabilityWarningsProcessor.GetDevicesForForceCheckDfu(DfuActionType.Attach))
        {
            TryStartDfuCheckNow(deviceId);
        }

        return true;
    }

    /// <summary>
    /// Stricter than CheckDfuRequirements: it fails as soon as the device is unsupported or the
    /// battery is insufficient, and otherwise passes only if no checker added any warning at all.
    /// </summary>
    public async Task<bool> DfuRequirementsMetAsync(DeviceData currentDeviceData, List<DFUWarning> statuses)
    {
        if (!dfuAvailabilityWarningsProcessor.CheckDeviceSupportedByAnyExecutor(currentDeviceData, statuses))
        {
            return false;
        }

        if (!await CheckBatteryAsync(currentDeviceData.DeviceId, statuses, gracefulShutdownToken))
        {
            return false;
        }

        var deviceInCalls = await deviceBlockingState.GetDevicesInCallAsync();
        var inCall = await deviceBlockingState.IsInCallAsync();
        dfuAvailabilityWarningsProcessor.CheckDeviceInCall(currentDeviceData, statuses, deviceInCalls, inCall);

        dfuAvailabilityWarningsProcessor.CheckStatuses(currentDeviceData, statuses);
        dfuAvailabilityWarningsProcessor.CheckDfuRequirements(currentDeviceData, statuses);

        return statuses.Count == 0;
    }

    /// <summary>
    /// Used by the postpone manager for devices with overdue postpones; it returns nothing, so the
    /// caller judges the result from the warnings left in statuses.
    /// </summary>
    private async Task CheckDfuRequirementsForOverduePostponeDevicesAsync(DeviceData currentDeviceData, List<DFUWarning> statuses)
    {
        if (!dfuAvailabilityWarningsProcessor.CheckDeviceSupportedByAnyExecutor(currentDeviceData, statuses))
        {
            // An unsupported device gets the not-supported warning and a status publication, and
            // the remaining checks are skipped.
            statuses.Add(DFUWarning.DeviceNotSupportedByAnyExecutor);
            subscription.Publish(new DeviceDFUStatusResponse()
            {
                DeviceId = currentDeviceData.DeviceId,
                Version = currentDeviceData.FirmwareVersion.TrimPrecedingLetterVFromVersionString(),
                Statuses = statuses.ToImmutableList()
            });
            return;
        }

        // Postpone validation runs before the battery wait, because here the policy data is
        // already present.
        dfuAvailabilityWarningsProcessor.ValidatePostponeStatus(currentDeviceData, statuses, DeviceIdDfuPostponesDataPairs);

        await tasksTracker.Add(CheckBatteryAsync(currentDeviceData.DeviceId, statuses, gracefulShutdownToken));

        var deviceInCalls = await deviceBlockingState.GetDevicesInCallAsync();
        var inCall = await deviceBlockingState.IsInCallAsync();
        dfuAvailabilityWarningsProcessor.CheckDeviceInCall(currentDeviceData, statuses, deviceInCalls, inCall);

        dfuAvailabilityWarningsProcessor.CheckStatuses(currentDeviceData, statuses);
        dfuAvailabilityWarningsProcessor.CheckDfuRequirements(currentDeviceData, statuses);
    }

    private async Task HandleGetFirmwareVersionAsync(DeviceData deviceData, List<DFUWarning> statuses)
    {
        try
        {
            // Trimmed once and reused for every comparison and fallback below.
            var currentFirmwareVersion = deviceData.FirmwareVersion.TrimPrecedingLetterVFromVersionString();

            dfuAvailabilityWarningsProcessor.CheckCloudDisabled(deviceData, statuses, cloudConnectivityDisabled);

            // without a policy that decides the version, check the newest available firmware
            if (!DeviceIdDfuPostponesDataPairs.ContainsKey(deviceData.DeviceId) || DeviceIdDfuPostponesDataPairs[deviceData.DeviceId].UseLatest == null)
            {
                // A device-specific provider may supply the firmware info; otherwise the firmware
                // getter is asked.
                var newestFirmware = await GetFirmwareInfoAsync(deviceData);

                var latestFirmwareVersion = newestFirmware?.Version.TrimPrecedingLetterVFromVersionString();

                try
                {
                    // An empty newest version is treated as "already up to date", and postponing
                    // is no longer offered.
                    if (string.IsNullOrWhiteSpace(latestFirmwareVersion))
                    {
                        logger.LogDebug($"[{deviceData.DeviceId}] Device has FW version: {deviceData.FirmwareVersion}, it's equal to newest version");
                        statuses.Add(DFUWarning.AvailableFirmwareVersionEqual);
                        statuses.Remove(DFUWarning.CanPostpone);
                    }
                    else
                    {
                        // Example: latest "1.4" against current "1.6" is negative and is handled
                        // as a targeted-lower case; "1.6" against "1.6" is equal; "1.8" against
                        // "1.6" publishes an update request carrying the URL and the stepped
                        // versions.
                        var comparison = VersionsHelper.Compare(latestFirmwareVersion, currentFirmwareVersion);
                        if (comparison < 0)
                        {
                            dfuAvailabilityWarningsProcessor.HandleTargetedFirmwareLower(deviceData, latestFirmwareVersion, statuses);
                        }
                        else if (comparison == 0)
                        {
                            statuses.Add(DFUWarning.AvailableFirmwareVersionEqual);
                            statuses.Remove(DFUWarning.CanPostpone);
                        }
                        else
                        {
                            subscription.Publish(new FirmwareUpdateRequestChanged()
                            {
                                DeviceId = deviceData.DeviceId,
                                ArchiveUrl = newestFirmware?.Url ?? string.Empty,
                                Version = newestFirmware?.Version ?? string.Empty,
                                SteppedVersionsList = newestFirmware?.SteppedVersionList ?? new List<string>()
                            });

                            statuses.Add(DFUWarning.AvailableFirmwareVersionHigher);
                        }
                    }
                }
                catch (Exception e)
                {
                    logger.LogError(e, "[{DeviceId}] Error comparing versions, device has FW version: {FirmwareVersion}, available FW version: {Version}", deviceData.DeviceId, deviceData.FirmwareVersion, newestFirmware?.Version ?? string.Empty);
                    statuses.Add(DFUWarning.Error);
                }

                // The version reported to listeners is the newest available one, or the current
                // version when nothing newer is known.
                var lastKnowVersion = string.Empty;
                if (!string.IsNullOrEmpty(newestFirmware?.Version))
                {
                    lastKnowVersion = newestFirmware?.Version;
                }
                else
                {
                    lastKnowVersion = currentFirmwareVersion;
                }

                // if stepped versions are available, the last one is the version reached in the end
                if (newestFirmware?.SteppedVersionList is not null && newestFirmware.SteppedVersionList.Any())
                {
                    lastKnowVersion = newestFirmware.SteppedVersionList.Last();
                }

                subscription.Publish(new DeviceDFUStatusResponse()
                {
                    DeviceId = deviceData.DeviceId,
                    Version = lastKnowVersion ?? string.Empty,
                    ReleaseNoteUrl = newestFirmware?.ReleaseNotes ?? string.Empty,
                    Statuses = statuses.ToImmutableList()
                });
                // The no-policy path ends here, so the code below runs only for devices whose
                // policy sets UseLatest.
                return;
            }

            if (!DeviceIdDfuPostponesDataPairs.ContainsKey(deviceData.DeviceId))
            {
                return;
            }

            // A policy that allows zero postpones removes the option to postpone from the reported
            // warnings.
            if (DeviceIdDfuPostponesDataPairs.TryGetValue(deviceData.DeviceId, out var data) && data.AllowedNumberOfPostpones == 0)
            {
                statuses.Remove(DFUWarning.CanPostpone);
            }

            // Flags that the policy, not the newest release, decides the target firmware.
            statuses.Add(DFUWarning.PolicyFirmwareRequirement);

            if (!ld2ConnectedIot)
            {
                // Caught by the outer catch, which only logs, so no status is published for this
                // device until the application registers and HandleApplicationRegistered rechecks
                // it.
                throw new Exception("Lens Desktop not registered, cannot fetch policy versions");
            }

            logger.LogDebug("[{DeviceId}] Policies exists", deviceData.DeviceId);

            string newestFirmwareVersion;
            string? releaseNotesUrl;

            // UseLatest true looks up the newest available firmware, while false uses the version
            // and release notes stored from the policy.
            if (DeviceIdDfuPostponesDataPairs[deviceData.DeviceId].UseLatest == true)
            {
                var newestFirmware = await GetFirmwareInfoAsync(deviceData);

                newestFirmwareVersion = newestFirmware?.Version.TrimPrecedingLetterVFromVersionString();
                releaseNotesUrl = newestFirmware?.ReleaseNotes;
            }
            else
            {
                newestFirmwareVersion = DeviceIdDfuPostponesDataPairs[deviceData.DeviceId].Version;
                releaseNotesUrl = DeviceIdDfuPostponesDataPairs[deviceData.DeviceId].ReleaseNotesUrl;
            }

            try
            {
                // Comparison errors become an Error warning in the published status instead of
                // ending the check.
                HandleVersionsWithPolicies(deviceData, statuses, currentFirmwareVersion, newestFirmwareVersion!);
            }
            catch (Exception e)
            {
                logger.LogError(e, "[{DeviceId}] Error comparing versions, device has FW version: {FirmwareVersion}, available FW version: {Version}", deviceData.DeviceId, deviceData.FirmwareVersion, newestFirmwareVersion);
                statuses.Add(DFUWarning.Error);
            }
            subscription.Publish(new DeviceDFUStatusResponse()
            {
                DeviceId = deviceData.DeviceId,
                Version = string.IsNullOrWhiteSpace(newestFirmwareVersion) ? currentFirmwareVersion : newestFirmwareVersion,
                ReleaseNoteUrl = releaseNotesUrl ?? string.Empty,
                Statuses = statuses.ToImmutableList()
            });
        }
        catch (Exception e)
        {
            logger.LogError(e, "[{DeviceId}] Error checking for firmware", deviceData.DeviceId);
        }
        finally
        {
            // Runs whatever happened above, so display-manager devices always ask the display
            // manager for their own update check, whose answer comes back through
            // HandleDisplayFirmwareUpdateAvailable.
            if (deviceData.DeviceType == DeviceType.DisplayManagerDtc)
            {
                logger.LogInformation("[{DeviceId}] Device is MONITOR. Checking update with display manager.", deviceData.DeviceId);
                subscription.Publish(new DisplayFirmwareUpdateCheckRequested() { DeviceId = deviceData.DeviceId });
            }
        }
    }

    private async Task<bool> AwaitForPoliciesAsync(DeviceData deviceData)
    {
        // Without cloud connectivity no policy can arrive, so the wait is skipped.
        if (cloudConnectivityDisabled)
        {
            return true;
        }

        // A device with no event registered does not wait and the check goes ahead.
        if (deviceIdPolicyReceived.TryGetValue(deviceData.DeviceId, out var policyReceived))
        {
            try
            {
                var awaitForEventData = new AwaitForEventData(
                    policyReceived,
                    PolicyReceivedEventName + " " + deviceData.DeviceId,
                    dfuOptions.Value.AwaitForPoliciesMaxLengthInSeconds,
                    dfuOptions.Value.AwaitForPoliciesRetryIntervalInSeconds);

                // The awaiter is resolved from the service provider on each call, and a false
                // result stops the check without a status update.
                if (!await serviceProvider.GetRequiredService<IEventAwaiter>().AwaitForEventAsync(awaitForEventData, gracefulShutdownToken))
                {
                    return false;
                }
            }
            catch (TimeoutException)
            {
                // After a timeout the event is set, so later checks for this device no longer
                // wait, and this check goes on without a policy.
                policyReceived.Set();
                logger.LogInformation("[{DeviceId}] Waiting for policies timeouted, will continue, policies received: {PolicyReceived}", deviceData.DeviceId, policyReceived.IsSet);
            }
            catch (TaskCanceledException)
            {
                logger.LogInformation("Waiting for policies canceled, exiting");
                // Cancellation during shutdown stops the check.
                return false;
            }
        }

        return true;
    }

    private bool IsSoftwareCheckCurrentlyRunningForDevice(DeviceData deviceData)
    {
        // The first call for a device records it as running and allows the check; later calls
        // allow it only if the previous check reset the flag to false. Callers must hold
        // checkingForCurrentlyRunningVersionLock.
        if (!deviceIdCurrentlyRunningCheckForVersion.TryGetValue(deviceData.DeviceId, out var isRunning))
        {
            deviceIdCurrentlyRunningCheckForVersion.TryAdd(deviceData.DeviceId, true);
            return false;
        }

        if (isRunning)
        {
            logger.LogTrace("[{DeviceId:l}] is currently checking for version, ignoring", deviceData.DeviceId);
            return true;
        }

        deviceIdCurrentlyRunningCheckForVersion[deviceData.DeviceId] = true;
        return false;
    }

    private void HandleVersionsWithPolicies(DeviceData deviceData, List<DFUWarning> statuses, string currentFirmwareVersion, string newestFirmware)
    {
        if (string.IsNullOrWhiteSpace(newestFirmware))
        {
            // An empty policy target is reported as firmware not available, and no version
            // comparison is made.
            dfuAvailabilityWarningsProcessor.HandleFirmwareNotAvailable(deviceData.DeviceId, statuses);
        }
        else
        {
            // The same compare-to-current logic as the no-policy path, but equal versions also
            // clear the device's postpone status, because the policy target is already installed.
            if (VersionsHelper.Compare(newestFirmware, currentFirmwareVersion) < 0)
            {
                dfuAvailabilityWarningsProcessor.HandleTargetedFirmwareLower(deviceData, newestFirmware, statuses);
            }
            else if (VersionsHelper.Compare(newestFirmware, currentFirmwareVersion) == 0)
            {
                dfuAvailabilityWarningsProcessor.HandleFirmwareVersionEqual(deviceData, newestFirmware, statuses);
                statuses.Remove(DFUWarning.CanPostpone);
                TryClearPostponeStatusForDevice(deviceData.DeviceId);
            }
            else
            {
                // A higher policy target is only reported here; scheduling it is left to the
                // postpone flow and the policy handlers.
                statuses.Add(DFUWarning.AvailableFirmwareVersionHigher);
            }
        }
    }

    private void TryStartDfuCheckNow(string deviceId)
    {
        // Only tracked devices get a worker; a duplicate start is dropped by
        // RunDfuCheckWorkerAsync.
        if (DfuAvailabilityDevicesData.TryGetValue(deviceId, out _))
        {
            tasksTracker.Add(RunDfuCheckWorkerAsync(deviceId));
        }
    }

    private async Task<bool> TryScheduleDfuAsync(bool useLatest, string deviceId, string version = "", string archiveUrl = "", bool policyRequested = true, bool silentUpdate = false, bool checkDfuAvailability = false)
    {
        // With this flag set, the DFU is published only if DfuRequirementsMetAsync finds no
        // warning at all; the result true only means the request was published, not that the DFU
        // ran.
        if (checkDfuAvailability)
        {
            if (!DfuAvailabilityDevicesData.TryGetValue(deviceId, out var deviceData))
            {
                logger.LogWarning("[{DeviceId}] Device not in dictionary while checking if we can schedule DFU", deviceId);
                return false;
            }

            List<DFUWarning> statuses = new();

            if (!await DfuRequirementsMetAsync(deviceData, statuses))
            {
                logger.LogWarning("[{DeviceId}] Can't schedule DFU for device, statuses: {Statuses}", deviceId, string.Join(", ", statuses));
                return false;
            }
        }

        if (useLatest)
        {
            // Newest-firmware requests carry no version or URL and ask for a daily recheck.
            subscription.Publish(new ScheduleDfuRequested()
            {
                Id = Guid.NewGuid(),
                DfuType = DfuExecutionType.NewestAvailableFirmware,
                DeviceId = deviceId,
                PolicyRequested = policyRequested,
                RecheckEveryDay = true,
                IsTimeToExecuteDfu = true,
                SilentUpdate = silentUpdate
            });
        }
        else
        {
            // Selected-firmware requests carry the exact version and archive URL, and no daily
            // recheck.
            subscription.Publish(new ScheduleDfuRequested()
            {
                Id = Guid.NewGuid(),
                DfuType = DfuExecutionType.SelectedFirmware,
                DeviceId = deviceId,
                FirmwareVersion = version,
                FirmwareUrl = archiveUrl,
                PolicyRequested = policyRequested,
                IsTimeToExecuteDfu = true,
                SilentUpdate = silentUpdate
            });
        }

        return true;
    }

    /// <summary>
    /// Providers are tried in list order and the first whose predicate matches wins; its processor
    /// fills a fresh SteppedFirmwareInfo, and if none matches the result is null.
    /// </summary>
    private SteppedFirmwareInfo? ApplyFirmwareProvider(DeviceData deviceData, IEnumerable<(Func<DeviceData, bool> isSupported, Func<SteppedFirmwareInfo?, SteppedFirmwareInfo?> processor)> firmwareProviders)
    {
        foreach ((Func<DeviceData, bool> isSupported, Func<SteppedFirmwareInfo?, SteppedFirmwareInfo?> processor) in firmwareProviders)
        {
            if (isSupported(deviceData))
            {
                return processor(new SteppedFirmwareInfo());
            }
        }

        return null;
    }

    private async Task<SteppedFirmwareInfo?> GetFirmwareInfoAsync(DeviceData deviceData)
    {
        var firmwareProviders = GetFirmwareProviders();

        var firmwareInfo = ApplyFirmwareProvider(deviceData, firmwareProviders);

        // A null result, whether no provider matched or the matching processor returned null,
        // falls back to the firmware getter using the device's current version.
        if (firmwareInfo is null)
        {
            firmwareInfo = await firmwareVersionGetter.TryGetNewerSteppedFirmwareVersion(deviceData.LensProductId, deviceData.FirmwareVersion);
        }

        return firmwareInfo;
    }

    private IEnumerable<(Func<DeviceData, bool> isSupported, Func<SteppedFirmwareInfo?, SteppedFirmwareInfo?> processor)> GetFirmwareProviders()
    {
        // The order matters because ApplyFirmwareProvider stops at the first match; each pair ties
        // one device and firmware predicate to a fixed firmware-info processor.
        List<(Func<DeviceData, bool> isSupported, Func<SteppedFirmwareInfo?, SteppedFirmwareInfo?> processor)> firmwareProviders = new List<(Func<DeviceData, bool> isSupported, Func<SteppedFirmwareInfo?, SteppedFirmwareInfo?> processor)>()
        {
            (HP960Firmware821Provider.IsHp960CameraWithFirmware821, HP960Firmware821Provider.GetFirmwareInfoForHp960CameraWithFirmware821),
            (HP420Firmware2011Provider.IsHp420CameraWithFirmware2011, HP420Firmware2011Provider.GetFirmwareInfoForHp420CameraWithFirmware2011),
            (HP620Firmware821Provider.IsHp620CameraWithFirmware821, HP620Firmware821Provider.GetFirmwareInfoForHp620CameraWithFirmware821)
        };
        return firmwareProviders;
    }

    private async Task HandleDfuStepSucceededAsync(DfuStepSucceeded checkForSteppedInfo)
    {
        try
        {
            var newestVersion = checkForSteppedInfo.TargetVersion;

            // No target version means there is nothing to step to, so listeners are told the
            // stepped upgrade has ended.
            if (string.IsNullOrEmpty(newestVersion))
            {
                subscription.Publish(new SteppedUpgradesTerminated() { DeviceId = checkForSteppedInfo.DeviceId });
                return;
            }

            var steppedFirmwareUpgrade = await firmwareVersionGetter.GetFirmwareInfoByVersion(
                checkForSteppedInfo.Pid,
                checkForSteppedInfo.CurrentVersion,
                newestVersion);

            // Example: current "1.0" with target "3.0" and a stepped list ["2.0", "3.0"] schedules
            // only "2.0" as selected firmware, so each call moves one step; an empty list, or a
            // PID on the ignore list, ends stepping instead.
            if (steppedFirmwareUpgrade is not null && steppedFirmwareUpgrade.SteppedVersionList?.Count > 0 && !ConstantsOptions.PidsToIgnoreImplicitPolicy.Contains(checkForSteppedInfo.Pid))
            {
                // The requirement check is skipped here, and PolicyRequested follows whether the
                // target version was set explicitly.
                tasksTracker.Add(TryScheduleDfuAsync(
                    false,
                    checkForSteppedInfo.DeviceId,
                    steppedFirmwareUpgrade?.SteppedVersionList?.FirstOrDefault("") ?? "",
                    steppedFirmwareUpgrade?.Url ?? "",
                    checkForSteppedInfo.IsExplicitVersion));
            }
            else
            {
                subscription.Publish(new SteppedUpgradesTerminated() { DeviceId = checkForSteppedInfo.DeviceId });
            }
        }
        catch (Exception e)
        {
            logger.LogError(e, "[{DeviceId}] Error performing stepped dfu", checkForSteppedInfo.DeviceId);
        }
    }
}
