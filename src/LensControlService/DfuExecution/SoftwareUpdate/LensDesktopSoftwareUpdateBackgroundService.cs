/*
 * Manages desktop-application software updates driven by bus events and per-component postpone
 * policies, and saves postpone state to the object database so it survives restarts. Policy
 * changes, user postpone requests, client registrations and blocking-state changes all lead into
 * two paths: an availability check that publishes NewestSoftwareVersionRetrieved with DFUWarning
 * statuses, and an update path through ExecuteUpdateIfNewer that throttles attempts, compares
 * versions and calls the software update handler. A component whose policy allows zero postpones
 * is updated silently, without asking the user, once the system is not in a call and not running
 * another device DFU. ComponentIdPostponeDataPairs is the state most handlers read and change.
 * updateCheckInProgress serialises the silent-update entry points, and policyReceived holds
 * availability checks back until a policy arrives or the wait times out.
 */
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LensControlService.Events;
using LensControlService.Interfaces;
using LensControlService.Interfaces.ClientContext;
using LensControlService.Interfaces.Configuration;
using LensControlService.Interfaces.Database;
using LensControlService.LensServiceApi.Messages;
using LensControlService.Utilities;
using LensControlService.Utilities.ConfigurationOptions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using ClientRegistered = LensControlService.Events.ClientRegistered;

namespace LensControlService.DfuExecution.SoftwareUpdate;

public sealed class LensDesktopSoftwareUpdateBackgroundService : EventHandlingBackgroundService
{
    /// <summary>
    /// Wrapper saved under lastLensDesktopUpdateTimeKey, so the time of the latest update attempt
    /// survives restarts and can feed the minimum-interval check in ExecuteUpdateIfNewer.
    /// </summary>
    private class LastLensDesktopUpdateTimeData
    {
        public DateTime UpdateDateTime { get; set; }
    }
    /// <summary>
    /// Guards Dispose so the unsubscribe and the handle disposal run only on the first call.
    /// </summary>
    private bool isDisposed = false;
    /// <summary>
    /// Passed to the update handler as its download timeout in minutes.
    /// </summary>
    private const int TimeoutInMinutesForDownload = 20;
    /// <summary>
    /// Minimum gap between two update attempts; ExecuteUpdateIfNewer refuses an attempt that starts
    /// sooner than this after the stored last attempt time.
    /// </summary>
    private const int MinimumMinutesBetweenUpdateAttempts = 15;
    private readonly IOptions<ServiceOptions> serviceOptions;
    private readonly IFirmwareVersionGetter firmwareVersionGetter;
    private readonly ISystemDatabase systemDatabase;
    private readonly IObjectDatabase objectDatabase;
    private readonly ISoftwareUpdateHandler softwareUpdateHandler;
    private readonly IEventAwaiter policyAwaiter;
    private readonly IDeviceBlockingState deviceBlockingState;
    private readonly DfuOptions dfuOptions;
    /// <summary>
    /// Object-database key under which the whole postpone dictionary is loaded in the constructor
    /// and saved by TrySavePostponeDFUData.
    /// </summary>
    private readonly string postponeSoftwareUpdateKeyName = "PostponeLDUpdateData";
    /// <summary>
    /// Starts unset and is set once a policy for a registered component is handled, or after the
    /// policy wait times out; awaitForEventData wraps it so availability checks wait for it.
    /// </summary>
    private readonly ManualResetEventSlim policyReceived = new(false);
    /// <summary>
    /// Used as a busy flag and not waited on: IsSoftwareCheckCurrentlyRunning sets it and the
    /// availability check clears it in its finally block.
    /// </summary>
    private readonly ManualResetEventSlim softwareVersionCheckAlreadyRunning = new(false);
    private readonly string databaseKeyDirectory;
    private readonly string lastLensDesktopUpdateTimeKey = "LastLensDesktopUpdateTimeData";
    /// <summary>
    /// Single-slot lock taken with a zero timeout by InitiateSilentUpdateAsync and
    /// CheckAndExecuteSilentUpdates, so a second caller returns at once instead of queueing.
    /// </summary>
    private readonly SemaphoreSlim updateCheckInProgress = new(1, 1);
    /// <summary>
    /// Length of one postpone period in hours; also sets when the delayed availability recheck
    /// fires.
    /// </summary>
    private readonly double postponeSoftwareUpdateInHours;
    /// <summary>
    /// Compared with a policy's component identifier to decide whether this service's own postpone
    /// setting should be republished.
    /// </summary>
    private readonly string? lensControlServicePid;
    /// <summary>
    /// When true, registering a new application does not publish the default unlimited postpone
    /// setting.
    /// </summary>
    private readonly bool isRoom;
    /// <summary>
    /// Postpone state per component identifier; read from the object database at construction and
    /// written back by TrySavePostponeDFUData after most changes.
    /// </summary>
    private ConcurrentDictionary<string, PostponeUpdateData> ComponentIdPostponeDataPairs { get; set; }
    /// <summary>
    /// Maps an application id, compared without regard to case, to the component identifier it
    /// registered with; policy changes for ids not in this map are ignored.
    /// </summary>
    private ConcurrentDictionary<string, string> ApplicationRegisteredLensCloudIds { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    private const string PolicyReceivedEventName = "Policy received";
    /// <summary>
    /// Bundles the policyReceived gate with its name and the configured maximum wait and retry
    /// interval that policyAwaiter uses.
    /// </summary>
    private readonly AwaitForEventData awaitForEventData;

    public LensDesktopSoftwareUpdateBackgroundService(ILogger<LensDesktopSoftwareUpdateBackgroundService> logger,
        IOptions<ConstantsOptions> constantsOptions,
        IOptions<ServiceOptions> serviceOptions,
        IOptions<DfuOptions> dfuOptions,
        IFirmwareVersionGetter firmwareVersionGetter,
        IBus eventBus,
        ISystemDatabase systemDatabase,
        IObjectDatabase objectDatabase,
        ISoftwareUpdateHandler softwareUpdateHandler,
        IClientContextProvider clientContextProvider,
        IDeviceBlockingState deviceBlockingState,
        IServiceProvider serviceProvider) : base(logger, nameof(LensDesktopSoftwareUpdateBackgroundService), eventBus)
    {
        this.logger = logger;
        this.firmwareVersionGetter = firmwareVersionGetter;
        this.systemDatabase = systemDatabase;
        this.serviceOptions = serviceOptions;
        this.objectDatabase = objectDatabase;
        this.softwareUpdateHandler = softwareUpdateHandler;
        this.policyAwaiter = serviceProvider.GetRequiredService<IEventAwaiter>();
        this.deviceBlockingState = deviceBlockingState;
        this.dfuOptions = dfuOptions.Value;
        databaseKeyDirectory = constantsOptions.Value.ServiceProgramDataPath;
        // Handlers go on the base class subscription: execution and availability requests use
        // non-blocking registration, while postpone, registration and policy events use blocking
        // registration.
        subscription.RegisterNonBlocking<SoftwareUpdateExecutionRequested>(HandleSoftwareUpdateExecutionAsync)
            .RegisterNonBlocking<AvailableSoftwareUpdateCheckRequested>(HandleGetAvailableSoftwareUpdateRequestAsync)
            .RegisterBlocking<PostponeSoftwareUpdateRequested>(HandlePostponeSoftwareUpdateRequested)
            .RegisterBlocking<ApplicationDeviceRegistered>(HandleApplicationDeviceRegistered)
            .RegisterBlocking<ClientRegistered>(HandleClientRegistered)
            .RegisterBlocking<PoliciesUpdatePostponeChanged>(HandlePoliciesUpdatePostponeChanged);
        postponeSoftwareUpdateInHours = this.dfuOptions.PostponeSoftwareUpdateInHours;
        this.lensControlServicePid = clientContextProvider.Pid;
        this.isRoom = clientContextProvider.IsRoom;
        awaitForEventData = new(policyReceived, PolicyReceivedEventName, dfuOptions.Value.AwaitForPoliciesMaxLengthInSeconds, dfuOptions.Value.AwaitForPoliciesRetryIntervalInSeconds);
        // Restores postpone state from the previous run; when nothing is stored it starts with an
        // empty dictionary, so every component starts unknown.
        ComponentIdPostponeDataPairs = objectDatabase.Read<ConcurrentDictionary<string, PostponeUpdateData>>(postponeSoftwareUpdateKeyName, databaseKeyDirectory) ?? new ConcurrentDictionary<string, PostponeUpdateData>();
    }

    /// <summary>
    /// Subscribes to the unblocked notification so that pending silent updates skipped while the
    /// system was blocked get another chance.
    /// </summary>
    protected override async Task InitializeAsync(CancellationToken gracefulShutdownToken)
    {
        // Subscribe to blocking state changes to check for pending silent updates
        // This handles the case where devices register with delays
        deviceBlockingState.OnBlockingStateUnblocked += OnBlockingStateUnblocked;
    }

    /// <summary>
    /// The same handler is also removed in Dispose; removing a delegate that is no longer attached
    /// has no effect.
    /// </summary>
    protected override void Shutdown(CancellationToken ungracefulShutdownToken)
    {
        // Unsubscribe from blocking state changes
        deviceBlockingState.OnBlockingStateUnblocked -= OnBlockingStateUnblocked;
    }

    /// <summary>
    /// Disposes the two reset events and the semaphore only on the first call with disposing true;
    /// the base class is disposed on every call.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (!isDisposed)
        {
            isDisposed = true;
            if (disposing)
            {
                // Unsubscribe from blocking state changes
                deviceBlockingState.OnBlockingStateUnblocked -= OnBlockingStateUnblocked;
                
                policyReceived?.Dispose();
                softwareVersionCheckAlreadyRunning?.Dispose();
                updateCheckInProgress.Dispose();
            }         
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Starts a full silent-update pass only when at least one component has a zero-postpone policy
    /// and is not yet marked processed. The pass takes updateCheckInProgress itself, so a
    /// notification that arrives during another pass is dropped there.
    /// </summary>
    private void OnBlockingStateUnblocked()
    {
        // Check if there are any pending silent updates to execute
        if (ComponentIdPostponeDataPairs.Any(p => p.Value.AllowedNumberOfPostpones == 0
            && p.Value.SilentUpdateProcessed != true))
        {
            logger.LogInformation("Blocking state cleared - checking for pending silent updates");
            tasksTracker.Run(CheckAndExecuteSilentUpdates);
        }
    }

    /// <summary>
    /// When the desktop UI connects, this completes an update whose postpones are used up: it runs
    /// the update for the first postpone entry if ShouldNotExecuteUpdateRequest allows it, then
    /// resets the count and ends the postpone period now.
    /// </summary>
    private void HandleClientRegistered(ClientRegistered clientRegistered)
    {
        if (ShouldIgnoreClientRegistered(clientRegistered))
        {
            return;
        }

        // Only the first entry the dictionary enumerates is considered;
        // ShouldIgnoreClientRegistered has already ensured the dictionary is not empty.
        var pair = ComponentIdPostponeDataPairs.FirstOrDefault();
        
        if (ShouldNotExecuteUpdateRequest(pair.Value))
        {
            return;
        }
        
        // The update task is tracked but not awaited, so the postpone reset and save below run
        // before the update finishes.
        tasksTracker.Add(HandleSoftwareUpdateExecutionAsync(new SoftwareUpdateExecutionRequested{Component = pair.Key, TargetVersion = pair.Value.Version}));
        ComponentIdPostponeDataPairs[pair.Key].NumberOfPostpones = 0;
        ComponentIdPostponeDataPairs[pair.Key].DateWhenPostponeFinishes = DateTime.UtcNow;
        TrySavePostponeDFUData();
    }

    /// <summary>
    /// True when this service is not the desktop configuration flavour, when the registering client
    /// is neither of the two desktop UI names, or when no component has postpone data.
    /// </summary>
    private bool ShouldIgnoreClientRegistered(ClientRegistered clientRegistered)
    {
        return serviceOptions.Value.ConfigurationFlavor != "Lens Desktop" 
               || (clientRegistered.Name != "Lens Desktop UI" && clientRegistered.Name != "Valnenex Studio Desktop UI")
               || !ComponentIdPostponeDataPairs.Any();
    }
    
    /// <summary>
    /// Returns false, meaning execute, only when data exists, postpones are limited (not -1), the
    /// used count has reached the limit and the postpone period is unset or over. Example: allowed
    /// 2, used 2, period ended an hour ago gives false; used 1 of 2 gives true.
    /// </summary>
    private static bool ShouldNotExecuteUpdateRequest(PostponeUpdateData? postponeUpdateData)
    {
        return !(postponeUpdateData is not null
                 && postponeUpdateData.AllowedNumberOfPostpones != -1
                 && postponeUpdateData.NumberOfPostpones >= postponeUpdateData.AllowedNumberOfPostpones
                 && (postponeUpdateData.DateWhenPostponeFinishes is null || postponeUpdateData.DateWhenPostponeFinishes <= DateTime.UtcNow));
    }

    /// <summary>
    /// Records each application id once. Only the first registration publishes
    /// ApplicationSettingsUpdated with -1, the value CanBePostponed treats as unlimited postpones,
    /// and rooms skip that publish.
    /// </summary>
    private void HandleApplicationDeviceRegistered(ApplicationDeviceRegistered registered)
    {
        if (!ApplicationRegisteredLensCloudIds.ContainsKey(registered.ApplicationId))
        {
            ApplicationRegisteredLensCloudIds.TryAdd(registered.ApplicationId, registered.Component);
            if (!isRoom)
            {
                logger.LogInformation("Sending Default Values For Postpone Times for Application");
                subscription.Publish(new ApplicationSettingsUpdated
                {
                    PostponeUpdateTimes = -1
                });
            }
        }
    }

    /// <summary>
    /// Ignores policies for devices not registered through HandleApplicationDeviceRegistered. For a
    /// known device it stores the policy, signals policyReceived, and then starts either a silent
    /// update (zero allowed postpones) or an availability check; the two outer branches differ only
    /// in whether existing data is merged or a fresh entry is added.
    /// </summary>
    private void HandlePoliciesUpdatePostponeChanged(PoliciesUpdatePostponeChanged changed)
    {
        if (!ApplicationRegisteredLensCloudIds.TryGetValue(changed.LensDeviceId, out var identifier))
        {
            return;
        }

        var numberOfPostpones = changed.AllowUpdatePostponeTimes;
        // Zero allowed postpones means the update is installed without giving the user a choice.
        bool shouldExecuteService = changed.AllowUpdatePostponeTimes == 0;

        // Add or update the identifier with the new allowed postpones value
        if (ComponentIdPostponeDataPairs.ContainsKey(identifier))
        {
            // UpdatePostponeData saves to the database itself, so only the add branch below saves
            // explicitly.
            UpdatePostponeData(identifier, changed);
            
            // Signal that policy has been received so message can be sent
            policyReceived.Set();

            if (shouldExecuteService)
            {
                // Skip the availability check event for silent updates
                // Execute directly in background without triggering events
                tasksTracker.Add(InitiateSilentUpdateAsync(identifier, changed.Version));
            }
            else
            {
                tasksTracker.Add(HandleGetAvailableSoftwareUpdateRequestAsync(new AvailableSoftwareUpdateCheckRequested
                {
                    Component = identifier,
                }));
            }
        }
        else
        {
            // New entries start with no postpones used and no postpone period; TryAdd keeps an
            // entry that appeared concurrently instead of replacing it.
            ComponentIdPostponeDataPairs
                .TryAdd(identifier, new PostponeUpdateData
                {
                    NumberOfPostpones = 0,
                    DateWhenPostponeFinishes = null,
                    AllowedNumberOfPostpones = numberOfPostpones,
                    UseLatest = changed.UseLatest,
                    Version = changed.Version,
                    ArchiveUrl = changed.ArchiveUrl,
                    SilentUpdateProcessed = false,
                    ReleaseNotesUrl = changed.ReleaseNotesUrl

                });
            TrySavePostponeDFUData();
            
            // Signal that policy has been received so message can be sent
            policyReceived.Set();

            if (shouldExecuteService)
            {
                // Skip the availability check event for silent updates
                // Execute directly in background without triggering events
                tasksTracker.Add(InitiateSilentUpdateAsync(identifier, changed.Version));
            }
            else
            {
                tasksTracker.Add(HandleGetAvailableSoftwareUpdateRequestAsync(new AvailableSoftwareUpdateCheckRequested
                {
                    Component = identifier,
                }));
            }
        }

        // If the device is its own lens control service (registered application id equals its pid, send application settings updated event
        if (identifier == lensControlServicePid)
        {
            subscription.Publish(new ApplicationSettingsUpdated
            {
                PostponeUpdateTimes = numberOfPostpones
            });
        }

        // Silent policies also publish a ScheduleDfuRequested, in addition to the
        // InitiateSilentUpdateAsync task started above.
        if (shouldExecuteService)
        {
            TryExecuteSilentUpdate(changed, identifier);
            return;
        }

        // Don't automatically schedule updates from policy changes
        // Updates should only happen after user explicitly postpones via PostponeSoftwareUpdateRequested
        logger.LogDebug("Not scheduling immediate LD update for device {Componentid} - policy allows postponing", identifier);
    }

    /// <summary>
    /// Waits one postpone period plus one second, then requests a fresh availability check so the
    /// user is asked again. Example: with 24 postpone hours the check fires after 24 h 0 min 1 s.
    /// Shutdown cancels the delay, which ends the task without a check.
    /// </summary>
    private void RecheckAfterPostponeFinishes(PostponeSoftwareUpdateRequested requested)
    {
        tasksTracker.Add(Task.Run(async () =>
        {
            int additionalPeriodInSeconds = 1; // Extra second delay for not racing when 'frontend' asking for new version
            TimeSpan timeout = TimeSpan.FromHours(postponeSoftwareUpdateInHours).Add(TimeSpan.FromSeconds(additionalPeriodInSeconds));
            await Task.Delay(timeout, gracefulShutdownToken);

            tasksTracker.Add(HandleGetAvailableSoftwareUpdateRequestAsync(new AvailableSoftwareUpdateCheckRequested
            {
                Component = requested.Component,
            }));
        }, gracefulShutdownToken));
    }

    /// <summary>
    /// Picks the DFU type from the policy: only UseLatest true requests the newest available
    /// firmware with a daily recheck, while false or null schedules the policy's fixed version and
    /// archive URL. Both requests are marked as policy-requested silent updates with
    /// IsTimeToExecuteDfu false.
    /// </summary>
    private void TryExecuteSilentUpdate(PoliciesUpdatePostponeChanged changed, string? componentId)
    {
        if (changed.UseLatest is true)
        {
            logger.LogDebug("Scheduling silent LD update to newest available firmware for device {Componentid}", componentId);
            subscription.Publish(new ScheduleDfuRequested
            {
                Id = Guid.NewGuid(),
                DfuType = DfuExecutionType.NewestAvailableFirmware,
                DeviceId = componentId,
                PolicyRequested = true,
                RecheckEveryDay = true,
                IsTimeToExecuteDfu = false,
                SilentUpdate = true
            }); // Online dfu with silent update
        }
        else
        {
            string version = changed.Version;
            logger.LogDebug("Scheduling silent LD update to firmware {Firmwareversion} for device {Componentid}",version, componentId);

            subscription.Publish(new ScheduleDfuRequested
            {
                Id = Guid.NewGuid(),
                DfuType = DfuExecutionType.SelectedFirmware,
                DeviceId = componentId,
                FirmwareVersion = version,
                FirmwareUrl = changed.ArchiveUrl,
                PolicyRequested = true,
                IsTimeToExecuteDfu = false,
                SilentUpdate = true
            }); // Offline dfu with silent update
        }
    }

    /// <summary>
    /// Updates the postpone data for a given identifier based on the policy change.
    /// If the policy has changed, resets the number of postpones and postpone finish time.
    /// </summary>
    /// <param name="identifier">Device identifier</param>
    /// <param name="incoming">Policy change parameters</param>
    private void UpdatePostponeData(string identifier, PoliciesUpdatePostponeChanged incoming)
    {
        var numberOfPostpones = incoming.AllowUpdatePostponeTimes;
        
        // policyHasChanged must be worked out before the fields below are overwritten, or it would
        // always be false.
        var policyHasChanged = ComponentIdPostponeDataPairs[identifier].AllowedNumberOfPostpones != numberOfPostpones
                               || ComponentIdPostponeDataPairs[identifier].UseLatest != incoming.UseLatest
                               || ComponentIdPostponeDataPairs[identifier].Version != incoming.Version;
        
        // Update the allowed number of postpones
        ComponentIdPostponeDataPairs[identifier].AllowedNumberOfPostpones = numberOfPostpones;
        ComponentIdPostponeDataPairs[identifier].UseLatest = incoming.UseLatest;
        ComponentIdPostponeDataPairs[identifier].Version = incoming.Version;
        ComponentIdPostponeDataPairs[identifier].ArchiveUrl = incoming.ArchiveUrl;
        
        // Reset the number of postpones and finish time if the policy has changed
        if (policyHasChanged)
        {
            // A changed policy gives the user a fresh set of postpones and allows a new silent
            // update.
            ComponentIdPostponeDataPairs[identifier].NumberOfPostpones = 0;
            ComponentIdPostponeDataPairs[identifier].SilentUpdateProcessed = false;
            ComponentIdPostponeDataPairs[identifier].DateWhenPostponeFinishes = null;
        }
        
        // Saved on every call, even when nothing changed.
        TrySavePostponeDFUData();
    }

    /// <summary>
    /// Runs one silent update right away for a policy with zero allowed postpones. It gives up
    /// without waiting when another check holds the lock, when on battery, in a call or while a
    /// device DFU runs; these early returns sit inside the try, so finally still releases the lock.
    /// Status events are published here because ExecuteUpdateIfNewer is called with
    /// publishStatusEvents false.
    /// </summary>
    internal async Task InitiateSilentUpdateAsync(string componentId, string targetVersion)
    {
        // Try to acquire the lock without waiting (0 ms timeout)
        if (!await updateCheckInProgress.WaitAsync(0))
        {
            if (logger.IsEnabled(LogLevel.Debug))
            {
                logger.LogDebug("Another update check is currently in progress, Postponing silent update for component {ComponentId} to version {TargetVersion}",
                    componentId, targetVersion);
            }
            return;
        }
        try
        {
            // Check if we should defer updates
            if (deviceBlockingState.OnBattery)
            {
                // On battery power - defer silent updates
                if (logger.IsEnabled(LogLevel.Debug))
                {
                    logger.LogDebug("System is on battery power. Postponing silent update for component {ComponentId} to version {TargetVersion}",
                        componentId, targetVersion);
                }
                return;
            }
            
            if (await deviceBlockingState.IsInCallAsync() || deviceBlockingState.IsDeviceDfuInProgress)
            {
                // In a call or another DFU process in progress - defer silent updates
                if (logger.IsEnabled(LogLevel.Information))
                {
                    var reason = deviceBlockingState.IsDeviceDfuInProgress ? "has another DFU in progress" : "is in an active call";
                    logger.LogInformation("System {reason}. Postponing silent update for component {ComponentId} to version {TargetVersion}",
                        reason, componentId, targetVersion);
                }
                return;
            }
            logger.LogInformation("Initiating silent update for component {ComponentId} to version {TargetVersion}", 
                componentId, targetVersion);
            // The in-progress event goes out before any version lookup, and every later exit path
            // publishes a matching event with UpdateInProgress false.
            subscription.Publish(new LensDesktopUpdateStatusEvent { UpdateInProgress = true, Version = targetVersion, Success = false });
            
            // For silent updates with empty target version and useLatest policy, fetch newest version first
            // This ensures we know what version to update to
            if (string.IsNullOrEmpty(targetVersion) && ComponentIdPostponeDataPairs.TryGetValue(componentId, out var postponeData))
            {
                // An empty target is resolved only when the policy asks for the latest version or
                // does not say. A fixed-version policy with an empty version keeps the empty
                // target, which ExecuteUpdateIfNewer rejects.
                if (postponeData.UseLatest is null or true)
                {
                    try
                    {
                        // Get the newest version info (this downloads and parses policies)
                        var newestVersionInfo = await firmwareVersionGetter.TryGetNewerSteppedFirmwareVersion(componentId
                            , postponeData.Version);
                        var fetchedVersion = newestVersionInfo?.Version;
                        if (fetchedVersion is null) 
                        {
                            throw new Exception($"Newest version data is null");
                        }
                        
                        targetVersion = fetchedVersion;
                    }
                    catch(Exception ex)
                    {
                        logger.LogError(ex, "Error fetching newest version for silent update");
                        subscription.Publish(new LensDesktopUpdateStatusEvent { UpdateInProgress = false, Version = targetVersion, Success = false });
                        return;
                    }
                }
            }
            
            // If we reach here, we have the lock and will proceed with the update
            bool result = await ExecuteUpdateIfNewer(componentId, targetVersion, true, false);
            
            // Mark the silent update as completed if successful
            if (result && ComponentIdPostponeDataPairs.TryGetValue(componentId, out var data))
            {
                // Reset so the component counts as freshly updated: no postpones used and a
                // postpone period that ends now.
                data.SilentUpdateProcessed = true;
                data.NumberOfPostpones = 0;
                data.DateWhenPostponeFinishes = DateTime.UtcNow;
                TrySavePostponeDFUData();
            }
            
            subscription.Publish(new LensDesktopUpdateStatusEvent { UpdateInProgress = false, Version = targetVersion, Success = result });
        }
        catch(Exception ex)
        {
            logger.LogError(ex, "Error during silent update execution");
            subscription.Publish(new LensDesktopUpdateStatusEvent { UpdateInProgress = false, Version = targetVersion, Success = false });
        }
        finally
        {
            // Ensure the lock is always released
            updateCheckInProgress.Release();
        }
    }

    /// <summary>
    /// Writes the whole dictionary under postponeSoftwareUpdateKeyName; callers invoke it after
    /// each change they want to survive a restart.
    /// </summary>
    private void TrySavePostponeDFUData()
    {
        objectDatabase.Save(ComponentIdPostponeDataPairs, postponeSoftwareUpdateKeyName, databaseKeyDirectory);
    }

    /// <summary>
    /// Handles a user pressing postpone. If the component's limited postpones are used up, the
    /// update is started in the background instead, and the method returns before the save and
    /// availability check at the end. Otherwise the used count grows by one, the period is set to
    /// postponeSoftwareUpdateInHours from now, a recheck is scheduled, and the new state is saved
    /// and re-announced. Example: allowed 3, used 2 becomes used 3; a further request with used 3
    /// installs.
    /// </summary>
    private void HandlePostponeSoftwareUpdateRequested(PostponeSoftwareUpdateRequested requested)
    {
        // Check if the component is registered, if so we can update its postpone data
        if (ComponentIdPostponeDataPairs.TryGetValue(requested.Component, out var value))
        {
            // In last allowed postpone state, we are going to install software right now if we got newest version
            if (value.AllowedNumberOfPostpones != -1 && value.NumberOfPostpones >= value.AllowedNumberOfPostpones)
            {
                // Runs on a tracked background task because the version lookup is asynchronous
                // while this handler returns void.
                tasksTracker.Add(Task.Run(async() =>
                {
                    // Stays empty if the lookup fails, and the check below turns that into an
                    // error log and a fresh availability check.
                    string targetVersion = string.Empty;
                    if (value.UseLatest is null || value.UseLatest.Value)
                    {
                        try
                        {
                            var newestVersionInfo = await firmwareVersionGetter.TryGetNewerSteppedFirmwareVersion(requested.Component
                                , value.Version);
                            if (newestVersionInfo == null)
                            {
                                throw new Exception($"Newest version data is null");
                            }
                            targetVersion = newestVersionInfo.Version;
                        }
                        catch (Exception e)
                        {
                            logger.LogError(e, "Error fetching newest version for LD");
                        }
                    }
                    else
                    {
                        targetVersion = value.Version; // If update without download and install to set version or return error
                    }
                    // Publish SoftwareUpdateExecutionRequested to event bus
                    try
                    {
                        if (string.IsNullOrWhiteSpace(targetVersion))
                        {
                            throw new Exception("Target version for updating LD is empty");
                        }
                        tasksTracker.Add(HandleSoftwareUpdateExecutionAsync(new SoftwareUpdateExecutionRequested
                        {
                            Component = requested.Component,
                            TargetVersion = targetVersion
                        }));
                        // The count and period are reset only after the update task has been
                        // started.
                        ComponentIdPostponeDataPairs[requested.Component].NumberOfPostpones = 0;
                        ComponentIdPostponeDataPairs[requested.Component].DateWhenPostponeFinishes = DateTime.UtcNow;
                        TrySavePostponeDFUData();
                    }
                    catch(Exception e)
                    {
                        logger.LogError(e, "Error updating LD, no version available");
                        tasksTracker.Add(HandleGetAvailableSoftwareUpdateRequestAsync(new AvailableSoftwareUpdateCheckRequested
                        {
                            Component = requested.Component,
                        }));
                    }
                }, gracefulShutdownToken));
                return;
            }
            else
            {
                // Update postpone data for the specified device (component identifier)
                ComponentIdPostponeDataPairs[requested.Component].NumberOfPostpones++;
                ComponentIdPostponeDataPairs[requested.Component].DateWhenPostponeFinishes =
                    DateTime.UtcNow.AddHours(postponeSoftwareUpdateInHours);

                // Check for new version of LD
                RecheckAfterPostponeFinishes(requested);
            }
        }
        else
        {
            // Initialize postpone data for the specified device (component identifier) since it wasn't initialized before
            ComponentIdPostponeDataPairs
                .TryAdd(requested.Component, new PostponeUpdateData
                {
                    NumberOfPostpones = 1,
                    DateWhenPostponeFinishes = DateTime.UtcNow.AddHours(postponeSoftwareUpdateInHours),
                    UseLatest = null,
                    SilentUpdateProcessed = false
                });

            // Check for new version of LD
            RecheckAfterPostponeFinishes(requested);
        }
        TrySavePostponeDFUData();
        // The availability check republishes the statuses, which now include Postponed because the
        // period runs into the future.
        tasksTracker.Add(HandleGetAvailableSoftwareUpdateRequestAsync(new AvailableSoftwareUpdateCheckRequested
        {
            Component = requested.Component,
        }));
    }

    /// <summary>
    /// Answers an availability request with one NewestSoftwareVersionRetrieved event. A concurrent
    /// check makes it return at once; otherwise it waits for policyReceived through policyAwaiter,
    /// builds DFUWarning statuses from the component's postpone data and hands off to
    /// TryGetFirmwareVersionAsync for the version part.
    /// </summary>
    private async Task HandleGetAvailableSoftwareUpdateRequestAsync(AvailableSoftwareUpdateCheckRequested request)
    {
        try
        {
            if (IsSoftwareCheckCurrentlyRunning()) return;
            
            try
            {
                // A false result from the awaiter ends the check without publishing anything.
                if (!await policyAwaiter.AwaitForEventAsync(awaitForEventData, gracefulShutdownToken))
                {
                    return;
                }
            }
            catch (TimeoutException)
            {
                // On timeout, set policyReceived anyway so we proceed
                policyReceived.Set();
                logger.LogInformation("Waiting for LD policies timeouted, will continue, policies received: {PolicyReceived}",
                    policyReceived.IsSet);
            }
            catch (TaskCanceledException)
            {
                logger.LogInformation("Waiting for policies canceled, exiting");
                return;
            }

            // The installed product version is read once and used both for the comparison and as
            // the published CurrentVersion.
            var currentVersion = systemDatabase.GetProductVersion();
            var statuses = new List<DFUWarning>();
            if (ComponentIdPostponeDataPairs.TryGetValue(request.Component, out var value))
            {
                // Postponed and CanPostpone exclude each other: during a running postpone period
                // only Postponed is reported.
                if (IsPostponed(value))
                {
                    statuses.Add(DFUWarning.Postponed);
                }
                else if (CanBePostponed(value))
                {
                    statuses.Add(DFUWarning.CanPostpone);
                }

                await TryGetFirmwareVersionAsync(request, currentVersion, statuses, value);
            }
            else
            {
                // With no stored data the component is treated as able to postpone and as having
                // no policy requirement.
                statuses.Add(DFUWarning.CanPostpone);
                await TryGetFirmwareVersionAsync(request, currentVersion, statuses);
            }
        }
        finally
        {
            // Reset flag after execution
            softwareVersionCheckAlreadyRunning.Reset();
        }
    }
    
    /// <summary>
    /// Returns null when nothing is stored or the read throws, and ExecuteUpdateIfNewer treats null
    /// as no recent update.
    /// </summary>
    private DateTime? GetLastUpdateTime()
    {
        try
        {
            var data = objectDatabase.Read<LastLensDesktopUpdateTimeData>(lastLensDesktopUpdateTimeKey, databaseKeyDirectory);
            return data?.UpdateDateTime;
        }
        catch
        {
            return null;
        }
    }
    
    /// <summary>
    /// Failures are only logged and the update still proceeds; the interval check then sees the
    /// previously stored time, if any.
    /// </summary>
    private void StoreLastUpdateTime(DateTime time)
    {
        try
        {
            var data = new LastLensDesktopUpdateTimeData { UpdateDateTime = time };
            objectDatabase.Save(data, lastLensDesktopUpdateTimeKey, databaseKeyDirectory);
        }
        catch(Exception ex)
        {
            logger.LogError(ex, "Failed to store last update time");
        }
    }

    /// <summary>
    /// Checks and then sets the flag: it returns true when a check already holds the flag, and
    /// otherwise claims the flag for the caller.
    /// </summary>
    private bool IsSoftwareCheckCurrentlyRunning()
    {
        if (softwareVersionCheckAlreadyRunning.IsSet) // Already set, skipping execution
        {
            logger.LogDebug("Software check currently running, ignoring another one");
            return true;
        }
        
        softwareVersionCheckAlreadyRunning.Set(); // Setting this to true as other SoftwareVersion checks should wait for end of this one - prevents concurrency
        return false;
    }

    /// <summary>
    /// -1 means unlimited. Example: allowed 3 with 2 used can still be postponed; with 3 used it
    /// cannot.
    /// </summary>
    private static bool CanBePostponed(PostponeUpdateData value)
    {
        return value.AllowedNumberOfPostpones == -1 || value.NumberOfPostpones < value.AllowedNumberOfPostpones;
    }

    /// <summary>
    /// A null DateWhenPostponeFinishes compares as false, so a component with no period is not
    /// postponed; a period ending exactly now still counts as postponed.
    /// </summary>
    private static bool IsPostponed(PostponeUpdateData value)
    {
        return value.DateWhenPostponeFinishes >= DateTime.UtcNow;
    }

    /// <summary>
    /// Picks the source of the available version. No data or UseLatest null asks the firmware
    /// getter without a policy flag; any UseLatest value adds PolicyFirmwareRequirement, and then
    /// true asks the getter while false reports the policy's fixed Version. The catch publishes the
    /// statuses without an available version.
    /// </summary>
    private async Task TryGetFirmwareVersionAsync(AvailableSoftwareUpdateCheckRequested request, string? currentVersion, List<DFUWarning> statuses, PostponeUpdateData? postponeUpdateDataValue = null)
    {
        if (postponeUpdateDataValue == null || postponeUpdateDataValue.UseLatest == null)
        {
            // Try to get newest firmware version available, but do it safely - with try catch
            await TryGetNewestFirmwareVersionAsync(request, currentVersion, statuses);
            return;
        }
        
        statuses.Add(DFUWarning.PolicyFirmwareRequirement);
        if (postponeUpdateDataValue.UseLatest is true)
        {
            // Try to get newest firmware version available, but do it safely - with try catch
            await TryGetNewestFirmwareVersionAsync(request, currentVersion, statuses);
            return;
        }
        try
        {
            TrySendNotificationForVersion(postponeUpdateDataValue.Version, currentVersion ?? string.Empty, request.Component, statuses);
        }
        catch
        {
            subscription.Publish(new NewestSoftwareVersionRetrieved
            {
                CurrentVersion = currentVersion,
                Component = request.Component,
                Statuses = statuses.ToImmutableList()
            });
        }
    }

    /// <summary>
    /// Uses the installed version as the baseline for the stepped lookup. A null result fails when
    /// Version is read, so both a null result and any lookup error publish the statuses without
    /// AvailableVersion.
    /// </summary>
    private async Task TryGetNewestFirmwareVersionAsync(AvailableSoftwareUpdateCheckRequested request, string? currentVersion, List<DFUWarning> statuses)
    {
        try
        {
            var newestVersionInfo = await firmwareVersionGetter.TryGetNewerSteppedFirmwareVersion(request.Component, currentVersion ?? string.Empty);
            TrySendNotificationForVersion(newestVersionInfo.Version, currentVersion ?? string.Empty, request.Component, statuses);
        }
        catch // First chance - sending error status, do not spam logger
        {
            subscription.Publish(new NewestSoftwareVersionRetrieved
            {
                CurrentVersion = currentVersion,
                Component = request.Component,
                Statuses = statuses.ToImmutableList()
            });
        }
    }
    
    /// <summary>
    /// Adds AvailableFirmwareVersionHigher only when VersionsHelper.Compare returns 1 and the
    /// available version is not empty, then publishes in every case, along with any statuses added
    /// earlier.
    /// </summary>
    private void TrySendNotificationForVersion(string? availableVersion, string currentVersion, string? component, List<DFUWarning> statuses)
    {
        if (VersionsHelper.Compare(availableVersion, currentVersion) == 1 && !string.IsNullOrEmpty(availableVersion))
        {
            statuses.Add(DFUWarning.AvailableFirmwareVersionHigher);
        }
        subscription.Publish(new NewestSoftwareVersionRetrieved
        {
            AvailableVersion = availableVersion,
            CurrentVersion = currentVersion,
            Component = component,
            Statuses = statuses.ToImmutableList()
        });
    }

    /// <summary>
    /// Runs a user-requested, non-silent update. ExecuteUpdateIfNewer is told not to publish
    /// status, so this method publishes the single final LensDesktopUpdateStatusEvent; a false
    /// result covers throttled, rejected and failed updates alike.
    /// </summary>
    private async Task HandleSoftwareUpdateExecutionAsync(SoftwareUpdateExecutionRequested request)
    {
        try
        {
            bool result = await ExecuteUpdateIfNewer(request.Component, request.TargetVersion, false, false);
            subscription.Publish(new LensDesktopUpdateStatusEvent { UpdateInProgress = false, Version = request.TargetVersion, Success = result });
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error during software update execution for component {Component}", request.Component);
            subscription.Publish(new LensDesktopUpdateStatusEvent { UpdateInProgress = false, Version = request.TargetVersion, Success = false });      
        }
    }

    /// <summary>
    /// Publishes the generic error status for a component; ExecuteUpdateIfNewer calls it when an
    /// update throws.
    /// </summary>
    private void PublishErrorStatus(string? component)
    {
        subscription.Publish(new SoftwareUpdateExecutionStatusChanged { Component = component, Status = SoftwareUpdateStatus.Error });
    }

    /// <summary>
    /// Schedules one delayed silent-update pass and then runs the base event loop; within this
    /// class, later passes come from OnBlockingStateUnblocked.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Perform a single initial check after initialization is complete
        tasksTracker.Add(Task.Run(async () =>
        {
            // Wait for initial delay from configuration to allow system to stabilize
            await Task.Delay(TimeSpan.FromSeconds(dfuOptions.SilentUpdateInitialDelayInSeconds), stoppingToken);

            // A cancelled delay throws before this try and so ends the task outside the handlers
            // below; cancellation during the pass itself is logged as information.
            try
            {
                logger.LogInformation("Initial delay completed, performing one-time startup check for software updates");
                await CheckAndExecuteSilentUpdates();
                logger.LogInformation("Initial software update check completed. Subsequent checks will be triggered by events (call ended, DFU completed)");
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            {
                logger.LogInformation("Initial software update check cancelled");
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Error during initial software update check");
            }
        }, stoppingToken));

        await base.ExecuteAsync(stoppingToken);
    }

    /// <summary>
    /// Runs one pass over all postpone entries. It returns at once, without waiting, if a pass or
    /// InitiateSilentUpdateAsync holds the lock, and it stops for an active call or device DFU; on
    /// battery it only logs and carries on. Each update is started through
    /// InitiateSilentUpdateWithoutWaiting, so the lock is released when the loop ends, not when the
    /// updates finish.
    /// </summary>
    internal async Task CheckAndExecuteSilentUpdates()
    {
        // Try to acquire the lock without waiting - if still devices are being registered into LDSS, there is a race condition
        // We skip this will be called again when blocking state is unblocked
        if (!await updateCheckInProgress.WaitAsync(0))
        {
            logger.LogDebug("Another update check is currently in progress, skipping this check");
            return;
        }
        
        try
        {
            // Check if we should defer updates
            if (deviceBlockingState.OnBattery)
            {
                // On battery power - defer silent updates
                logger.LogDebug("System is on battery power. Postponing all silent updates");
                // Continue with other checks for UPS/Critical Battery scenarios
            }
            
            // Check call status and DFU status using the helper methods
            if (await deviceBlockingState.IsInCallAsync())
            {
                // In a call - postpone silent updates
                logger.LogInformation("System is in an active call. Postponing all silent software updates");
                return;
            }
            
            if (deviceBlockingState.IsDeviceDfuInProgress)
            {
                // Device update already in progress - postpone silent updates
                logger.LogInformation("System has a device DFU in progress. Postponing all silent software updates");
                return;
            }
            
            // Loop through all pending updates with postpone count 0
            foreach (var entry in ComponentIdPostponeDataPairs)
            {
                string componentId = entry.Key;
                PostponeUpdateData postponeData = entry.Value;
                // For entries that allow postponing, an expired period clears
                // SilentUpdateProcessed in memory only; the change reaches the database the next
                // time the dictionary is saved.
                if(postponeData.AllowedNumberOfPostpones > 0)
                {
                    if(postponeData.DateWhenPostponeFinishes.HasValue)
                    {
                        // Check if the postpone period has expired
                        if(postponeData.DateWhenPostponeFinishes.Value <= DateTime.UtcNow)
                        {
                            postponeData.SilentUpdateProcessed = false;
                            logger.LogDebug("Resetting SilentUpdateProcessed flag for {ComponentId} because postpone period expired", componentId);
                        }
                    }
                }
                // Only zero-postpone entries that are not yet processed get an update started;
                // entries with limited or unlimited postpones are not updated by this pass.
                if (postponeData.AllowedNumberOfPostpones == 0)
                {                       
                    logger.LogInformation("Silent update check found component {ComponentId} with postpone count set to 0", componentId);
                    logger.LogDebug("Silent update processed flag: {SilentUpdateProcessed}", postponeData.SilentUpdateProcessed);
                    if (postponeData.SilentUpdateProcessed == false) 
                    {
                        logger.LogDebug("Initiating silent update for {ComponentId} as SilentUpdateProcessed is false", componentId);
                        InitiateSilentUpdateWithoutWaiting(componentId, postponeData.Version);
                    }
                    else
                    {
                        logger.LogDebug("Skipping silent update for {ComponentId} as SilentUpdateProcessed is {SilentUpdateProcessed}", componentId, postponeData.SilentUpdateProcessed);
                    }
                }
            }
        }
        finally
        {
            // Always release the lock
            updateCheckInProgress.Release();
        }
    }
    
    // Non-blocking silent update method that doesn't wait if update is in progress
    internal void InitiateSilentUpdateWithoutWaiting(string componentId, string targetVersion)
    {
        // The in-progress event goes out before the background task starts, and once the task
        // runs, it publishes the closing event on every path.
        subscription.Publish(new LensDesktopUpdateStatusEvent { UpdateInProgress = true, Version = targetVersion, Success = false });
        // Log that we're initiating a silent update
        logger.LogInformation("Initiating non-blocking silent update for component {ComponentId} to version {TargetVersion}",
            componentId, targetVersion);
        
        // If target version is empty but we have policy data in postpone dictionary (might be already updated from policy data) - try to refresh the version info
        string targetVersionCopy = targetVersion; // Create a copy to avoid closure issues
        
        // Unlike InitiateSilentUpdateAsync, this neither takes updateCheckInProgress nor checks
        // battery state; call and DFU state are re-checked inside ExecuteUpdateIfNewer.
        tasksTracker.Add(Task.Run(async () => {
            try
            {
                // Try fetching the newest version if needed
                if (string.IsNullOrEmpty(targetVersionCopy) && ComponentIdPostponeDataPairs.TryGetValue(componentId, out var postponeData))
                {
                    if (postponeData.UseLatest is null or true)
                    {
                        try
                        {
                            var newestVersionInfo = await firmwareVersionGetter.TryGetNewerSteppedFirmwareVersion(componentId, postponeData.Version);
                            var fetchedVersion = newestVersionInfo?.Version;
                            if (fetchedVersion is null)
                            {
                                throw new Exception($"Newest version data is null");
                            }
                            targetVersionCopy = fetchedVersion;
                        }
                        catch (Exception ex)
                        {
                            logger.LogError(ex, "Error fetching newest version for silent update for component {ComponentId}", componentId);
                            // Failure events carry the original targetVersion, while the success
                            // path below carries the resolved copy.
                            subscription.Publish(new LensDesktopUpdateStatusEvent { UpdateInProgress = false, Version = targetVersion, Success = false });
                            return;
                        }
                    }
                }
                
                // Execute the update silently, checking if it's newer (now we have a valid version)
                bool result = await ExecuteUpdateIfNewer(componentId, targetVersionCopy, true, false);
                
                // Mark as processed in our dictionary if this component is in it and update is successful
                if (result && ComponentIdPostponeDataPairs.ContainsKey(componentId))
                {
                    logger.LogInformation("Silent update of {ComponentId} to version {TargetVersion} completed successfully - marking as processed",
                        componentId, targetVersionCopy);
                    
                    // Also reset the number of postpones and update the finish time
                    ComponentIdPostponeDataPairs[componentId].SilentUpdateProcessed = true;
                    ComponentIdPostponeDataPairs[componentId].NumberOfPostpones = 0;
                    ComponentIdPostponeDataPairs[componentId].DateWhenPostponeFinishes = DateTime.UtcNow;
                    TrySavePostponeDFUData();
                }
                
                subscription.Publish(new LensDesktopUpdateStatusEvent { UpdateInProgress = false, Version = targetVersionCopy, Success = result });
            }
            catch(Exception ex)
            {
                logger.LogError(ex, "Error during non-blocking silent update execution for component {ComponentId}", componentId);
                subscription.Publish(new LensDesktopUpdateStatusEvent { UpdateInProgress = false, Version = targetVersion, Success = false });
            }
        }, gracefulShutdownToken));
    }

    /// <summary>
    /// Update step shared by all paths. It waits the configured initial delay, rejects an empty
    /// target, enforces the minimum interval since the stored last attempt, and treats an installed
    /// version that is the same or newer as success. Silent calls also re-check call and DFU state
    /// and pre-mark the component processed. Any exception, including cancellation of the delay, is
    /// logged, publishes SoftwareUpdateExecutionStatusChanged with Error and returns false.
    /// </summary>
    private async Task<bool> ExecuteUpdateIfNewer(string componentId, string targetVersion, bool isSilentUpdate = false, bool publishStatusEvents = true)
    {
        try
        {
            // This delay runs on every call, user-requested updates included.
            await Task.Delay(TimeSpan.FromSeconds(dfuOptions.SilentUpdateInitialDelayInSeconds), gracefulShutdownToken);
            // Only update software if a valid target version is provided
            if (string.IsNullOrWhiteSpace(targetVersion))
            {
                logger.LogWarning("Cannot update {ComponentId} - target version is empty", componentId);
                return false;
            }
            
            // Check if we've updated recently (within the minimum interval)
            var lastUpdateTime = GetLastUpdateTime();
            var minimumInterval = TimeSpan.FromMinutes(MinimumMinutesBetweenUpdateAttempts);
            
            if (lastUpdateTime.HasValue)
            {
                // Example: with a last attempt 10 minutes ago, 5 minutes remain and the attempt is
                // refused; an attempt 20 minutes ago lets it through.
                var timeSinceLastUpdate = DateTime.UtcNow - lastUpdateTime.Value;
                if (timeSinceLastUpdate < minimumInterval)
                {
                    var timeRemaining = minimumInterval - timeSinceLastUpdate;
                    logger.LogInformation("Update skipped for {ComponentId} - previous update was {ElapsedTime:mm\\:ss} minutes:seconds ago. Will allow updates after {TimeRemaining:mm\\:ss} more minutes:seconds",
                        componentId, timeSinceLastUpdate, timeRemaining);
                    return false;
                }
            }
            
            // Get current version of LD before update
            var currentVersion = systemDatabase.GetProductVersion();
            logger.LogInformation("Checking if update is needed for {ComponentId}: current={CurrentVersion}, target={TargetVersion}", 
                componentId, currentVersion, targetVersion);
            
            // If current version is the same or newer than target, skip the update
            if (!string.IsNullOrEmpty(currentVersion) && VersionsHelper.Compare(targetVersion, currentVersion) <= 0)
            {
                logger.LogInformation("Update for {ComponentId} skipped - current version {CurrentVersion} is already same or newer than target {TargetVersion}",
                    componentId, currentVersion, targetVersion);
                
                // Mark silent update as processed even though no change was made
                // This prevents reattempting updates for components already on the required version
                if (isSilentUpdate && ComponentIdPostponeDataPairs.ContainsKey(componentId))
                {
                    ComponentIdPostponeDataPairs[componentId].SilentUpdateProcessed = true;
                    TrySavePostponeDFUData();
                    logger.LogInformation("Marked silent update as processed for {ComponentId} - version {CurrentVersion} is already installed", 
                        componentId, currentVersion);
                }
                
                // Return true to indicate the update process completed successfully (no need to update)
                return true;
            }
            
            // Extra protection in case we got to "extra stage of pipeline before acquiring the lock"
            // Re-check call state and DFU status one more try before acquiring the lock only in case of silent update
            if (isSilentUpdate && (await deviceBlockingState.IsInCallAsync() || deviceBlockingState.IsDeviceDfuInProgress))
            {
                // Non-silent updates skip this re-check of blocking state.
                if (logger.IsEnabled(LogLevel.Information))
                {
                    var reason = await deviceBlockingState.IsInCallAsync() ? "an active call" : "a device DFU in progress";
                    logger.LogInformation("[Device Update][Silent] System has {Reason}. Postponing silent update for component {ComponentId}",
                        reason, componentId);
                }
                return false;
            }
            
            // Store the current time as the last update time
            StoreLastUpdateTime(DateTime.UtcNow);
            
            // Because the attempt time is already stored, a failure below still blocks a new
            // attempt for MinimumMinutesBetweenUpdateAttempts.
            if (publishStatusEvents)
            {
                // Publish DFU in progress
                subscription.Publish(new LensDesktopUpdateStatusEvent { UpdateInProgress = true, Version = targetVersion, Success = false });
            }
            
            // Mark silent updates as processed BEFORE starting the update
            if (isSilentUpdate && ComponentIdPostponeDataPairs.ContainsKey(componentId))
            {
                // Saved before the handler runs, so the mark stays set if the handler throws, and
                // a later pass skips this component until a policy change or an expired period
                // clears it.
                ComponentIdPostponeDataPairs[componentId].SilentUpdateProcessed = true;
                TrySavePostponeDFUData();
                logger.LogInformation("[Device Update][Silent] Pre-marked silent update as processed for {ComponentId} before starting update", 
                    componentId);
            }
            
            // Passes the download timeout and the shutdown token to the handler; finishing without
            // an exception is what counts as success here.
            await softwareUpdateHandler.ExecuteSoftwareUpdateAsync(componentId, targetVersion, TimeoutInMinutesForDownload, gracefulShutdownToken);
            
            // Publish successful DFU completion
            if (publishStatusEvents)
            {
                subscription.Publish(new LensDesktopUpdateStatusEvent { UpdateInProgress = false, Version = targetVersion, Success = true });
            }
            return true;
        }
        catch(Exception ex)
        {
            logger.LogError(ex, "Error executing update for component {ComponentId} to version {TargetVersion}", componentId, targetVersion);
            PublishErrorStatus(componentId);
            
            // Publish failed DFU completion
            if (publishStatusEvents)
            {
                subscription.Publish(new LensDesktopUpdateStatusEvent { UpdateInProgress = false, Version = targetVersion, Success = false });
            }
            return false;
        }
    }
}
