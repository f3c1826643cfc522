/*
 * Connects the local event bus to the cloud over an IoT Hub device connection. It registers the
 * application in one of three ways: with a loginless tenant token, with an end-user JWT, or as a
 * room. After connecting it runs two loops: one receives cloud-to-device messages and routes them
 * by name to handlers, and the other pushes queued device-info and settings updates at a fixed
 * interval. Bus events about devices, settings, calls, DFU and telemetry update shared state that
 * these loops drain: id maps, the device data collection, cached settings and the onboarding
 * record. ManualResetEventSlim gates hold registration until system info, network info, the
 * display name and the INIT or onboarding replies have arrived. One shared cancellation source
 * covers all communication tasks; it is cancelled and replaced whenever messaging restarts or is
 * reset.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics;
using System.IdentityModel.Tokens.Jwt;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Destructurama;
using LensControlService.CloudConnectivity;
using LensControlService.CloudConnectivity.GraphQl;
using LensControlService.CloudConnectivity.LensMessaging;
using LensControlService.CloudConnectivity.LensMessaging.DataModel;
using LensControlService.CloudConnectivity.LensMessaging.DataModel.Incoming;
using LensControlService.Events;
using LensControlService.Interfaces;
using LensControlService.Interfaces.ClientContext;
using LensControlService.Interfaces.Configuration;
using LensControlService.Interfaces.Database;
using LensControlService.LensMessaging.Authentication;
using LensControlService.LensMessaging.DeviceData;
using LensControlService.LensMessaging.DeviceLoggingHelper;
using LensControlService.LensMessaging.DeviceSettings;
using LensControlService.LensMessaging.LogFiles;
using LensControlService.LensMessaging.TelemetryForwarder;
using LensControlService.BraroRa;
using LensControlService.Utilities;
using LensControlService.Utilities.ConfigurationOptions;
using LensControlService.Utilities.Device;
using LensControlService.Utilities.Logging;
using Microsoft.Azure.Devices.Client;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using SystemEventMonitor;

namespace LensControlService.LensMessaging;

#nullable disable warnings
/// <summary>
/// Lifetime comes from the base class. InitializeAsync links cancellation to graceful shutdown and
/// starts room registration. Shutdown stops the policy coordinator and the sender in a tracked
/// task. Dispose releases the gates, semaphores and timer, and detaches the messager events.
/// </summary>
public sealed class LensMessagingBackgroundService : EventHandlingBackgroundService
{
    /// <summary>
    /// Subscription name on the bus, also used in log messages.
    /// </summary>
    private const string ServiceName = "LensMessagingBackgroundService";
    /// <summary>
    /// Name of the setting that HandleUploadFileMessageAsync sets to a log file path; it then waits
    /// for a file to appear at that path.
    /// </summary>
    private const string DeviceLogsSetting = "System Log";
    private const string LensOptionsKey = "Lens";
    private const string CloudNetworkOptionsKey = "Lens:CloudNetwork";
    /// <summary>
    /// Vendor id and manufacturer written into the application, host PC and primary-device records
    /// sent to the cloud.
    /// </summary>
    private const string ValnenexVendorId = "0f66b49a-b624-40ec-90ed-0d146bfefba";
    private const string ValnenexManufacturer = "Valnenex";
    private const string RoomPcDeviceType = "roompc";
    /// <summary>
    /// Call status text compared with the device-reported and system-wide call state.
    /// ValidateCallStatus compares it ignoring case; the other comparisons are ordinal.
    /// </summary>
    private const string ConnectedStatus = "connected";
    /// <summary>
    /// Attr values of CLOUD_MESSAGE payloads that HandleCloudMessageAsync acts on; payloads with
    /// any other Attr are ignored.
    /// </summary>
    private const string DeviceProvisioned = nameof(DeviceProvisioned);
    private const string DeviceDeProvisioned = nameof(DeviceDeProvisioned);
    /// <summary>
    /// Maps lowercased lens device ids to local device ids. Writers lowercase the key and the
    /// lookup helpers lowercase their argument, so the case of the caller's id does not matter.
    /// MapDeviceIdToLensDeviceId gets the reverse direction by scanning the values.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> lensDeviceIdToDeviceId = new();
    /// <summary>
    /// Maps a lowercased lens device id to its lens product id. UPLOAD_FILE handling reads it to
    /// choose the special upload path.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> lensDeviceIdToProductId = new();
    /// <summary>
    /// Keyed by the local id of a parent device that has not been mapped yet; the value is the
    /// local id of the child that named it. RecoverOrphanedChildIfNeeded consumes the entry when
    /// that parent attaches or updates.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> orphanedChildToParentDeviceId = new();
    /// <summary>
    /// Links the request id of a ClientLogFilesNeeded event to the frame id of the
    /// UPLOAD_DIAGNOSTICS message. HandleClientLogFileReady can then answer on the right frame when
    /// the client logs arrive.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, string> idToFrameId = new();
    /// <summary>
    /// Snapshot requests waiting for the user's consent answer, keyed by cloud frame id. The map is
    /// emptied whenever the communication tasks are cancelled.
    /// </summary>
    private readonly ConcurrentDictionary<string, PendingSnapshotRequest> pendingSnapshotRequests = new();
    /// <summary>
    /// Settings waiting to be pushed, keyed by lens device id. Settings events fill it, and
    /// SendDeviceSettingsMessages on the sending loop empties it.
    /// </summary>
    private readonly ConcurrentDictionary<string, CachedSetting> cachedDeviceSettings = new();
    /// <summary>
    /// Local device ids, and in the second bag MTR device ids, whose full settings list has already
    /// been processed once. They are used to flag the first full read as the initial sync.
    /// </summary>
    private readonly ConcurrentBag<string> syncedDevices = new();
    private readonly ConcurrentBag<string> syncedMtrDevices = new();
    /// <summary>
    /// Accumulated application settings. HandleApplicationSettingsUpdated copies only non-null,
    /// non-empty values into it, so each property keeps its latest known value.
    /// </summary>
    private readonly ApplicationSettingsUpdated cachedApplicationSettings = new ApplicationSettingsUpdated();
    /// <summary>
    /// Lens device ids currently in DFU mode. It lets HandleDeviceUpdated send the removal-style
    /// update only once per DFU entry instead of on every update.
    /// </summary>
    private readonly ConcurrentDictionary<string, bool> ongoingDfuDevicesMap = new();

    private readonly ILensDeviceClient lensDeviceClient;
    private readonly IKeyValueDatabase database;
    private readonly IDeviceLoggingHelper deviceLoggingHelper;
    private readonly ILensMessager lensMessager;
    private readonly ILensAuthLoginless lensAuthLoginless;
    private readonly ISystemDatabase systemDatabase;
    private readonly IFileSystem fileSystem;
    private readonly CloudNetworkAvailabilityService cloudNetworkService;
    private readonly ILensDeviceDataCollection devicesData = new LensDeviceDataCollection();
    private readonly INetworkChangeEvents networkChangeEvents;
    private readonly ILogFilesUploader logFilesUploader;
    private readonly LensMessageRouter lensMessageRouter;
    private readonly LensMessageSender lensMessageSender;
    private readonly DeviceSettingsProcessor deviceSettingsProcessor;
    private readonly DevicePolicyRegistrationCoordinator devicePolicyRegistrationCoordinator;
    private readonly TelemetryConfigurationService telemetryConfigurationService;
    private readonly ShutdownOptions shutdownOptions;

    /// <summary>
    /// One-shot gates that the registration task blocks on. Each is set by a bus or cloud message
    /// handler; onboarding and messaging resets clear the onboarding-related ones again.
    /// </summary>
    private readonly ManualResetEventSlim systemInformationReady = new();
    private readonly ManualResetEventSlim networkInformationReady = new();
    private readonly ManualResetEventSlim callConnectionUpdateReady = new();
    private readonly ManualResetEventSlim onboardingMethodSelected = new();
    private readonly ManualResetEventSlim mtrDeviceOnboarded = new();
    private readonly ManualResetEventSlim initResponseReceived = new();
    private readonly ManualResetEventSlim mtrUserDisplayReceived = new();
    private readonly ManualResetEventSlim cloudDiagnosticComplete = new();

    /// <summary>
    /// Latest collected system info, network interfaces, onboarding record and call status. Events
    /// replace them, and the registration and startup messages read them.
    /// </summary>
    private SystemInformationData systemInformationData = new SystemInformationData();
    private IEnumerable<NetworkInterfaceData> networkInformationData = new List<NetworkInterfaceData>();
    private MtrOnboardingStatusChanged mtrOnboarding = new MtrOnboardingStatusChanged();
    private DeviceCallConnectionUpdateData callStatusData;
    /// <summary>
    /// Taken from the request or from system info during registration, then replaced by
    /// lensMessager.DeviceId after connecting. Several settings handlers skip their processing
    /// while it is empty.
    /// </summary>
    private string mtrDeviceId = string.Empty;
    /// <summary>
    /// End of the current snapshot consent window. While now is before it, snapshot requests skip
    /// the consent dialog; null means no window is open.
    /// </summary>
    private DateTimeOffset? snapshotConsentWindowExpiry;
    /// <summary>
    /// A granted consent lasts five minutes. A pending consent request older than 45 seconds counts
    /// as stale and may be evicted by a newer request.
    /// </summary>
    private static readonly TimeSpan snapshotConsentWindowDuration = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan snapshotConsentRequestTimeout = TimeSpan.FromSeconds(45);
    /// <summary>
    /// Public IP sent to the device twin once the sender is running; it stays empty until
    /// PublicIpAddressCollected arrives.
    /// </summary>
    private string devicePublicIp = string.Empty;
    private string linkedDeviceId = string.Empty;
    private string roomDeviceId = string.Empty;
    private string hostPcDeviceId = string.Empty;
    private string mtrUserDisplayName = string.Empty;
    /// <summary>
    /// True while an MTR unregistration waits for the cloud. INIT replies then only decide between
    /// resetting onboarding and asking again.
    /// </summary>
    private bool waitingOnUnregistration;
    /// <summary>
    /// Recreated each time the DFU automatic-update settings change. It fires every four hours,
    /// first at five minutes before the configured start time or a later four-hour step.
    /// </summary>
    private Timer policyCheckTimer;
    /// <summary>
    /// True from the start of the receive loop until the next cancellation of the communication
    /// tasks. An onboarding reset uses it to decide whether an unregister request can be sent.
    /// </summary>
    private bool lensMessageTaskRunning;
    private bool snapshotEnabled;
    /// <summary>
    /// resetInProgressSemaphore allows one onboarding reset at a time and drops later requests
    /// instead of queueing them. lensCommunicationTasksSemaphore serialises cancelling and
    /// restarting the communication tasks.
    /// </summary>
    private readonly SemaphoreSlim resetInProgressSemaphore = new SemaphoreSlim(1, 1);
    private readonly SemaphoreSlim lensCommunicationTasksSemaphore = new SemaphoreSlim(1, 1);

    /// <summary>
    /// Handles of the three long-running tasks. They start as completed tasks, so a cancellation
    /// before any registration has nothing to wait on.
    /// </summary>
    private Task lensRegistrationTask = Task.CompletedTask;
    private Task lensMessagesReceivingTask = Task.CompletedTask;
    private Task lensMessagesSendingTask = Task.CompletedTask;
    /// <summary>
    /// Shared by all communication tasks. Both CancelLensCommunicationTasks variants cancel and
    /// dispose it, then replace it with a new source linked to graceful shutdown, so code must read
    /// the token field again instead of keeping an older token.
    /// </summary>
    private CancellationTokenSource lensCommunicationTasksCancellation = new CancellationTokenSource();
    private CancellationToken lensCommunicationTasksCancellationToken;
    private readonly ServiceOptions serviceOptions;
    private readonly LensOptions lensOptions;
    private readonly IClientContextProvider clientContextProvider;
    /// <summary>
    /// Install modes read from the system database. noDataMode leaves the subscription without
    /// handlers; noUserInfoMode keeps user identity out of device data.
    /// </summary>
    private readonly bool noUserInfoMode;
    private readonly bool noDataMode;

    private bool isRoomSystem;
    /// <summary>
    /// Set once settings have been requested for the attached devices; nothing in this class clears
    /// it again.
    /// </summary>
    private bool hasPublishedSettingsRequest;
    /// <summary>
    /// System-wide in-call flag from InCallUpdated. When true it raises a non-connected device
    /// status to connected.
    /// </summary>
    private bool inCallStatus;
    /// <summary>
    /// Set by CloudUnavailable and cleared by CloudAvailable. OnCloudAvailable uses it to recognise
    /// a registration that stalled during the outage.
    /// </summary>
    private bool cloudUnavailable;
    private bool isDisposed;
    /// <summary>
    /// Arguments of the last registration attempt, reused by retries after network changes,
    /// disconnects and cloud recovery. While it is null, none of those paths retries.
    /// </summary>
    private LensRegisterAndConnectArgs lensRegisterAndConnectArgs;
    /// <summary>
    /// Last IoT connection status reported by lensMessager; it keeps its default value until the
    /// first report arrives.
    /// </summary>
    private ConnectionStatus currentConnectionStatus;
    private readonly IotReconnectRetryManager iotRetryManager;
    /// <summary>
    /// How long UPLOAD_DIAGNOSTICS waits for CloudDiagnosticComplete before uploading logs anyway.
    /// </summary>
    private readonly TimeSpan diagnosticTestWaitTimeout;

    #nullable enable warnings

    /// <summary>
    /// Wires everything but starts nothing. It subscribes the bus handlers, builds the sender,
    /// settings processor, message router and policy coordinator, binds configuration and hooks the
    /// connection events. Registration itself begins in InitializeAsync for rooms, or on a
    /// RegisterEndUserApplication request.
    /// </summary>
    public LensMessagingBackgroundService(
        ILogger<LensMessagingBackgroundService> logger,
        ILoggerFactory loggerFactory,
        IBus eventBus,
        IConfiguration configuration,
        IGraphQlQuery graphQlQuery,
        ILensDeviceClient lensDeviceClient,
        IKeyValueDatabase database,
        IDeviceLoggingHelper deviceLoggingHelper,
        ILensMessager lensMessager,
        ILensAuthLoginless lensAuthLoginless,
        ISystemDatabase systemDatabase,
        IFileSystem fileSystem,
        IClientContextProvider clientContextProvider,
        INetworkChangeEvents networkChangeEvents,
        IOptions<ConstantsOptions> constantsOptions,
        ILogFilesUploader logFilesUploader,
        ITelemetryForwarder telemetryForwarder,
        CloudNetworkAvailabilityService cloudNetworkService = null)
        : base(logger, nameof(LensMessagingBackgroundService), eventBus, ShutdownTimeouts.LensMessagingBackgroundService)
    {
        // Read first, because the subscription below depends on noDataMode.
        noDataMode = systemDatabase.IsLensDesktopInstalledInNoDataMode();
        noUserInfoMode = systemDatabase.IsLensDesktopInstalledInNoUserInfoMode();
        this.logger = logger;
        this.lensDeviceClient = lensDeviceClient;
        this.database = database;
        this.deviceLoggingHelper = deviceLoggingHelper;
        this.lensMessager = lensMessager;
        this.lensAuthLoginless = lensAuthLoginless;
        this.systemDatabase = systemDatabase;
        this.fileSystem = fileSystem;
        this.clientContextProvider = clientContextProvider;
        this.networkChangeEvents = networkChangeEvents;
        this.logFilesUploader = logFilesUploader;
        this.cloudNetworkService = cloudNetworkService;
        lensCommunicationTasksCancellationToken = lensCommunicationTasksCancellation.Token;

        // In NoData mode the subscription has no handlers, so no bus event reaches this class. The
        // sender, router and coordinator are still built below.
        if (!noDataMode)
        {
            // Handlers that return Task are registered as non-blocking; the void handlers are
            // registered as blocking.
            subscription = eventBus.Subscribe(ServiceName)
                .RegisterBlocking<DeviceAttached>(HandleDeviceAttached)
                .RegisterBlocking<DeviceUpdated>(HandleDeviceUpdated)
                .RegisterBlocking<DeviceDetached>(HandleDeviceDetached)
                .RegisterBlocking<DeviceDeleted>(HandleDeviceDeleted)
                .RegisterBlocking<SystemInformationCollected>(HandleSystemInformationCollected)
                .RegisterBlocking<NetworkInformationCollected>(HandleNetworkInformationCollected)
                .RegisterBlocking<DeviceCallConnectionStatusChanged>(HandleCallConnectionStatusChanged)
                .RegisterBlocking<InCallUpdated>(HandleInCallUpdated)
                .RegisterNonBlocking<MtrOnboardingResetRequested>(HandleMtrOnboardingResetAsync)
                .RegisterBlocking<CloudAvailable>(OnCloudAvailable)
                .RegisterBlocking<CloudUnavailable>(OnCloudUnavailable)
                .RegisterBlocking<MtrOnboardingVerificationRequested>(HandleOnboardingVerification)
                .RegisterBlocking<MtrOnboardingMethodSelected>(HandleOnboardingMethodSelected)
                .RegisterBlocking<DeviceSettingsRead>(HandleDeviceSettingsRead)
                .RegisterBlocking<MtrSettingValueRead>(HandleMtrSettingValueRead)
                .RegisterBlocking<MtrSettingsRead>(HandleMtrSettingsRead)
                .RegisterBlocking<DeviceSettingValueRead>(HandleSettingValueUpdated)
                .RegisterBlocking<DeviceDFUStatusResponse>(HandleAvailableNewerDfuResponse)
                .RegisterBlocking<DfuStatusChanged>(HandleDfuStatusReceivedEvent)
                .RegisterBlocking<DevicesEnumerated>(HandleDevicesEnumerated)
                .RegisterBlocking<DfuAutomaticUpdateSettingsChanged>(HandleDfuAutomaticUpdateSettingsChanged)
                .RegisterNonBlocking<GetJWTForTenantTokenRequested>(HandleGetJWTForTenantTokenAsync)
                .RegisterBlocking<RegisterEndUserApplicationRequested>(HandleRegisterEndUserApplicationRequested)
                .RegisterBlocking<RegisterEndUserApplicationWithTenantTokenRequested>(
                    HandleRegisterEndUserApplicationWithTenantTokenRequested)
                .RegisterBlocking<CallConnectionProcessed>(HandleCallConnectionProcessed)
                .RegisterBlocking<CallCdrInfoProcessed>(HandleCallCdrInfoProcessed)
                .RegisterBlocking<AcousticIncidentEventBatch>(HandleAcousticIncidentEventBatch)
                .RegisterBlocking<ConversationAnalyticsEventBatch>(HandleConversationAnalyticsEventBatch)
                .RegisterBlocking<LinkQualityEventBatch>(HandleLinkQualityEventBatch)
                .RegisterBlocking<TwaEventBatch>(HandleTwaEventBatch)
                .RegisterBlocking<SpeedTestInfo>(HandleSpeedTestInfo)
                .RegisterBlocking<ApplicationSettingsUpdated>(HandleApplicationSettingsUpdated)
                .RegisterBlocking<AppSettingsUpdatedEvent>(HandleUncachedAppSettingsUpdated)
                .RegisterBlocking<MachineIsAboutToGoToSleep>(HandleSystemSleeper)
                .RegisterBlocking<MachineHasResumedFromSleep>(HandleSystemResumed)
                .RegisterBlocking<DeviceSoftwareSettingsUpdated>(HandleDeviceSoftwareSettingsUpdated)
                .RegisterBlocking<DeviceFaceTrackingUpdated>(HandleDeviceFaceTrackingUpdated)
                .RegisterNonBlocking<PublicIpAddressCollected>(HandlePublicIpAddressCollected)
                .RegisterBlocking<DeviceAttachedPeripheralsChanged>(HandleDeviceAttachedPeripheralsChanged)
                .RegisterNonBlocking<ClientLogFileReady>(HandleClientLogFileReady)
                .RegisterBlocking<LensAnalyticsReport>(HandleLensAnalyticsReport)
                .RegisterNonBlocking<DeviceSnapshotReceived>(HandleDeviceSnapshotReceivedAsync)
                .RegisterNonBlocking<SnapshotConsentResponse>(HandleSnapshotConsentResponse)
                .RegisterBlocking<CloudDiagnosticComplete>(HandleCloudDiagnosticComplete);
        }
        else
        {
            this.logger.LogInformation(
                "Registering only minimum needed services {ServiceName}. LCS is configured in NoData mode.",
                ServiceName);

            subscription = eventBus.Subscribe(ServiceName);
        }

        lensMessageSender = new LensMessageSender(loggerFactory.CreateLogger<LensMessageSender>(),
            lensDeviceClient, clientContextProvider, telemetryForwarder);
        // Send failures become ErrorOccurred events only before onboarding completes. A sender
        // request to re-register runs ResetLensMessaging.
        lensMessageSender.SendingMessageFailed += OnLensMessageSendingFailed;
        lensMessageSender.ReRegisterNeeded += ResetLensMessaging;

        telemetryConfigurationService = new TelemetryConfigurationService(
            loggerFactory.CreateLogger<TelemetryConfigurationService>(),
            telemetryForwarder,
            lensMessageSender,
            database);

        deviceSettingsProcessor = new DeviceSettingsProcessor(loggerFactory.CreateLogger<DeviceSettingsProcessor>(),
            lensMessageSender,
            database,
            fileSystem,
            telemetryConfigurationService,
            clientContextProvider,
            systemDatabase);

        // Cloud-to-device messages are dispatched by name; each handler receives the message
        // deserialised as the type given here.
        lensMessageRouter = new LensMessageRouter(loggerFactory.CreateLogger<LensMessageRouter>());
        lensMessageRouter.RegisterHandler<UniversalLensMessage>("DO_REBOOT", HandleRebootMessageAsync);
        lensMessageRouter.RegisterHandler<UniversalLensMessage>("DO_RESET", HandleResetMessageAsync);
        lensMessageRouter.RegisterHandler<UniversalLensMessage>("INIT", HandleInitMessageAsync);
        lensMessageRouter.RegisterHandler<UniversalLensMessage>("CLOUD_MESSAGE", HandleCloudMessageAsync);
        lensMessageRouter.RegisterHandler<UniversalLensMessage>("unregister-device",
            HandleUnregisterDeviceResponseAsync);
        lensMessageRouter.RegisterHandler<LensDeviceC10PolicyMessage>("com.valnenex.lens.command.c10",
            HandleC10CommandAsync);
        lensMessageRouter.RegisterHandler<IncomingLensMessage>("push-device-policy-capabilities",
            HandlePushDevicePolicyCapabilitiesResponseAsync);
        lensMessageRouter.RegisterHandler<UniversalLensMessage>("UPLOAD_DIAGNOSTICS",
            HandleUploadDiagnosticsMessageAsync);
        lensMessageRouter.RegisterHandler<UniversalLensMessage>("UPLOAD_FILE",
            HandleUploadFileMessageAsync);
        lensMessageRouter.RegisterHandler<UpdateDeviceNameMessage>("UPDATE_DEVICE_NAME",
            HandleUpdateDeviceNameAsync);
        lensMessageRouter.RegisterHandler<UploadSnapshotMessage>("UPLOAD_SCREENSHOT",
            HandleUploadSnapshotMessageAsync);

        devicePolicyRegistrationCoordinator = new DevicePolicyRegistrationCoordinator(
            loggerFactory.CreateLogger<DevicePolicyRegistrationCoordinator>(), configuration);
        // The coordinator decides when device policy capabilities must be pushed and asks for it
        // through this event; the sender builds the actual request. Its second event schedules a
        // DFU check for a device that has no policy in place.
        devicePolicyRegistrationCoordinator.RequestSendingRegistrationMessage +=
            (Guid frameId, string lensDeviceId, string lensProductId) =>
                lensMessageSender.SendPushDevicePolicyCapabilitiesRequest(frameId, lensDeviceId, lensProductId);
        devicePolicyRegistrationCoordinator.RequestDfuScheduleWhenNoPolicyInPlace +=
            PublishDfuScheduleWhenNoPolicyInPlace;

        // The Shutdown section holds the command and arguments run when a reboot targets this host
        // PC. The Service, Lens and Lens:CloudNetwork sections are bound the same way.
        shutdownOptions = new ShutdownOptions();
        configuration.GetSection("Shutdown").Bind(shutdownOptions);

        serviceOptions = new ServiceOptions();
        configuration.GetSection("Service").Bind(serviceOptions);
        lensOptions = new LensOptions();
        configuration.GetSection(LensOptionsKey).Bind(lensOptions);
        var cloudNetworkOptions = new CloudNetworkAvailabilityOptions();
        configuration.GetSection(CloudNetworkOptionsKey).Bind(cloudNetworkOptions);
        // For example, CloudDiagnosticOnCollectionTimeoutSeconds = 30 gives a 30-second wait
        // before UPLOAD_DIAGNOSTICS proceeds.
        diagnosticTestWaitTimeout =
            TimeSpan.FromSeconds(cloudNetworkOptions.CloudDiagnosticOnCollectionTimeoutSeconds);
        // The retry manager schedules reconnect attempts and registers each background task it
        // starts with tasksTracker, like every other task in this class.
        this.iotRetryManager = new IotReconnectRetryManager(
            lensOptions,
            loggerFactory.CreateLogger<IotReconnectRetryManager>(),
            t => tasksTracker.Add(t));

        // IoT connection failures and state changes come from lensMessager; Dispose detaches both
        // handlers again.
        lensMessager.FailedToConnect += OnFailedToConnectToLensCloud;
        lensMessager.IotConnectionStateChange += OnIotConnectionStateChange;

        this.logger.LogInformation("Starting {ServiceName} roomSystem: {AppName}", ServiceName,
            this.clientContextProvider.AppName);
    }

    protected override void Dispose(bool disposing)
    {
        // isDisposed makes a second call a no-op for this class. Managed resources are released
        // only when disposing, and the base class is called either way.
        if (!isDisposed)
        {
            isDisposed = true;
            if (disposing)
            {
                lensMessager.FailedToConnect -= OnFailedToConnectToLensCloud;
                lensMessager.IotConnectionStateChange -= OnIotConnectionStateChange;
                lensMessageSender.Dispose();
                devicePolicyRegistrationCoordinator.Dispose();
                systemInformationReady.Dispose();
                networkInformationReady.Dispose();
                callConnectionUpdateReady.Dispose();
                onboardingMethodSelected.Dispose();
                mtrDeviceOnboarded.Dispose();
                initResponseReceived.Dispose();
                mtrUserDisplayReceived.Dispose();
                cloudDiagnosticComplete.Dispose();
                lensCommunicationTasksCancellation.Dispose();
                resetInProgressSemaphore.Dispose();
                lensCommunicationTasksSemaphore.Dispose();
                policyCheckTimer?.Dispose();
            }
        }

        base.Dispose(disposing);
    }

    protected override async Task InitializeAsync(CancellationToken gracefulShutdownToken)
    {
        using var perfLogger = new PerformanceLogger(logger, nameof(InitializeAsync), LogLevel.Trace);
        isRoomSystem = clientContextProvider.IsRoom;
        // Replaces the constructor's unlinked source with one linked to graceful shutdown, so
        // shutting down also stops the communication tasks.
        lensCommunicationTasksCancellation =
            CancellationTokenSource.CreateLinkedTokenSource(gracefulShutdownToken);
        lensCommunicationTasksCancellationToken = lensCommunicationTasksCancellation.Token;
        // From here on, every network-available event retries registration with the last
        // arguments.
        networkChangeEvents.InternetAvailable += NetworkAvailabilityChanged;

        // Restores the stored onboarding status and tenant before room registration reads them.
        ReadMtrOnboardingStatusFromDatabase();
        // Only room systems register at start-up; other clients wait for a
        // RegisterEndUserApplication request on the bus.
        if (isRoomSystem)
        {
            RoomSystemLensRegisterAndConnect();
        }

        // Nothing is awaited here; registration runs in its own tracked task.
        await Task.CompletedTask;
    }

    protected override void Shutdown(CancellationToken ungracefulShutdownToken)
    {
        using (new PerformanceLogger(logger, nameof(Shutdown), LogLevel.Trace))
        {
            networkChangeEvents.InternetAvailable -= NetworkAvailabilityChanged;

            // The stop sequence runs in a tracked task, so this method returns at once.
            // LensCloudRegistrationTerminated is published only after the sender has stopped.
            tasksTracker.Add(Task.Run(async () =>
            {
                await devicePolicyRegistrationCoordinator.StopAsync();
                await lensMessageSender.StopAsync();
                subscription.Publish(new LensCloudRegistrationTerminated());
                policyCheckTimer?.Dispose();
            }));
        }
    }

    private void HandleInCallUpdated(InCallUpdated inCallUpdated)
    {
        inCallStatus = inCallUpdated.IsInCall;

        // Only an already known device status is corrected. A stored status other than connected
        // becomes connected when IsInCall is true; a stored connected becomes idle when IsInCall
        // is false. Either change is resent, and any other combination sends nothing.
        if (callStatusData != null)
        {
            var shouldUpdateDeviceStatus = false;

            if (inCallStatus && callStatusData.CallStatus != ConnectedStatus)
            {
                callStatusData = callStatusData with {CallStatus = ConnectedStatus};
                shouldUpdateDeviceStatus = true;
            }
            else if (!inCallStatus && callStatusData.CallStatus == ConnectedStatus)
            {
                callStatusData = callStatusData with {CallStatus = "idle"};
                shouldUpdateDeviceStatus = true;
            }

            if (shouldUpdateDeviceStatus)
            {
                logger.LogInformation("Updating call status to {Status} based on system-wide call event",
                    callStatusData.CallStatus);
                lensMessageSender.SendDeviceCallConnectionUpdateMessage(callStatusData);
            }
        }
    }

    private void HandleCallConnectionStatusChanged(DeviceCallConnectionStatusChanged incomingData)
    {
        logger.LogDebug("Received call connection update: {CallStatus}", incomingData.CallStatus);

        callStatusData = new DeviceCallConnectionUpdateData
        {
            CallStatus = incomingData.CallStatus,
            Source = incomingData.Source
        };

        // The system-wide state wins in one direction only. A non-connected device status is
        // raised to connected while in a call, but a device reporting connected outside a call
        // keeps its status.
        if (inCallStatus && callStatusData.CallStatus != ConnectedStatus)
        {
            logger.LogDebug("Overriding device call status to 'connected' based on system-wide call state");
            callStatusData = callStatusData with {CallStatus = ConnectedStatus};
        }
        else if (!inCallStatus && callStatusData.CallStatus == ConnectedStatus)
        {
            logger.LogDebug("Device reports 'connected' but system-wide call state is false - accepting device state");
        }

        // Marks that a call status now exists before sending it.
        callConnectionUpdateReady.Set();
        lensMessageSender.SendDeviceCallConnectionUpdateMessage(callStatusData);
    }

    /// <summary>
    /// Returns true when the room is free: no system-wide call, and no device status equal to
    /// connected ignoring case; a missing status counts as free. Reboot, reset and snapshot
    /// requests are refused when it returns false.
    /// </summary>
    private bool ValidateCallStatus()
    {
        if (!inCallStatus && (callStatusData == null ||
                              !string.Equals(callStatusData.CallStatus, ConnectedStatus,
                                  StringComparison.InvariantCultureIgnoreCase)))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Room systems register with the loginless token stored in the system database; whether it is
    /// empty decides the RegisterWithLensAsync path.
    /// </summary>
    private void RoomSystemLensRegisterAndConnect()
    {
        var message = new LensRegisterAndConnectArgs()
        {
            TenantToken = systemDatabase.GetRoomLoginlessToken(),
        };
        LensRegisterAndConnect(message);
    }

    private void LensRegisterAndConnect(LensRegisterAndConnectArgs args)
    {
        // Stored before the network check, so NetworkAvailabilityChanged and the reconnect paths
        // can retry with these arguments even when this call returns early.
        lensRegisterAndConnectArgs = args;

        if (!networkChangeEvents.IsNetworkAvailable())
        {
            logger.LogDebug("Network is not available");
            return;
        }

        using var perfLogger = new PerformanceLogger(logger, nameof(LensRegisterAndConnect), LogLevel.Trace);

        // The semaphore serialises this restart against CancelLensCommunicationTasksAsync. Earlier
        // tasks are cancelled and waited for, and the token is replaced, before the new
        // registration task reads it.
        devicePolicyRegistrationCoordinator.Start();
        lensCommunicationTasksSemaphore.Wait();
        CancelLensCommunicationTasks();

        // The steps below run in a fixed order: wait for local info, register, connect IoT, add
        // device data, start the sender, start the receive loop, run the room INIT handshake, send
        // startup messages, then start the periodic sending loop.
        lensRegistrationTask = tasksTracker.Add(Task.Run(async () =>
        {
            logger.LogDebug(
                "Started Lens Cloud registration: lensMessager.IsLensRegistered: {IsLensRegistered} force: {ForceLensRegister} roomSystem: {IsRoomSystem} clientVersion: {ClientVersion}",
                lensMessager.IsLensRegistered, args.ForceLensRegister, isRoomSystem, args.ClientVersion);

            try
            {
                // Blocks this task until system and network info have arrived. Cancellation ends
                // the wait with OperationCanceledException, which the catch below does not report.
                WaitForSystemAndNetworkInformationAsync();
                WaitForMtrDisplayName();

                // An ApplicationId from the request takes precedence over the one in system
                // information.
                mtrDeviceId = string.IsNullOrWhiteSpace(args.ApplicationId)
                    ? systemInformationData.ApplicationId
                    : args.ApplicationId;
                mtrOnboarding = mtrOnboarding with {MtrDeviceId = mtrDeviceId};
                logger.LogDebug("GetMtrDeviceId: {MtrOnboarding} cachedAppSettings: {CachedApplicationSettings}",
                    mtrOnboarding, cachedApplicationSettings);
                // Settings that arrived before mtrDeviceId was known were only cached. Replaying
                // the cache now lets the processor handle them for this device.
                if (!string.IsNullOrEmpty(cachedApplicationSettings.StartTime))
                {
                    HandleApplicationSettingsUpdated(cachedApplicationSettings);
                }

                var softwareVersion = GetSoftwareVersion(args.ClientVersion);

                ChangeIotConnectionStatus(IotConnectionState.Trying);
                // Registration is skipped when already registered, unless it is forced; both
                // end-user requests force it.
                if (args.ForceLensRegister || !lensMessager.IsLensRegistered)
                {
                    await RegisterWithLensAsync(args);
                }

                // The onboarding record is published even when registration failed, before the
                // check below throws.
                subscription.Publish(mtrOnboarding);
                if (!lensMessager.IsLensRegistered)
                {
                    throw new Exception("Registration failed");
                }

                await lensMessager.ConnectIoTAsync(lensCommunicationTasksCancellationToken);
                // After connecting, the id reported by lensMessager replaces the one taken from
                // the request or system info.
                mtrDeviceId = lensMessager.DeviceId;

                if (clientContextProvider.IsRoom)
                {
                    devicesData.SetAsRoomSystem();
                }

                AddDeviceData(softwareVersion);

                lensMessageSender.Start(lensCommunicationTasksCancellationToken);
                // The receive loop must run before the room INIT handshake, because the INIT reply
                // is routed through it and that handler releases initResponseReceived.
                StartReceivingLensMessages();

                if (isRoomSystem)
                {
                    HandleRoomSystemInitAsync();
                }

                await SendStartupMessagesToLensAsync(softwareVersion);

                StartSendingLensDeviceMessages();

                subscription.Publish(new LensCloudRegistrationComplete());
            }
            catch (Exception ex)
            {
                // Failures caused by cancellation are not reported. Any other failure publishes an
                // error and cancels the other tasks with withoutRegistration set: this code runs
                // inside lensRegistrationTask, and waiting on that task here would never finish.
                if (!lensCommunicationTasksCancellationToken.IsCancellationRequested)
                {
                    logger.LogError(ex, "Lens Cloud registration failed");
                    PublishErrorOccurred(ex.Message, ErrorCode.RegisteringApplicationDeviceFailed);
                    CancelLensCommunicationTasks(true);
                }
            }

            logger.LogDebug("Done with Lens Cloud registration");
        }));
        // Released once the task has been started, not when it finishes.
        lensCommunicationTasksSemaphore.Release();
    }

    /// <summary>
    /// Blocks the calling thread until both collection events have fired. It throws
    /// OperationCanceledException if the communication token is cancelled first.
    /// </summary>
    private void WaitForSystemAndNetworkInformationAsync()
    {
        systemInformationReady.Wait(lensCommunicationTasksCancellationToken);
        networkInformationReady.Wait(lensCommunicationTasksCancellationToken);
    }

    private void WaitForMtrDisplayName()
    {
        // Room registration sends the display name. The request is answered through
        // MtrSettingValueRead or MtrSettingsRead, whose handler sets the gate; a name that is
        // already known skips the wait.
        if (isRoomSystem && string.IsNullOrWhiteSpace(mtrUserDisplayName))
        {
            subscription.Publish(new MtrSettingValueRequested {Name = "MTRUserDisplayName"});
            mtrUserDisplayReceived.Wait(lensCommunicationTasksCancellationToken);
        }
    }

    /// <summary>
    /// Precedence: the client's reported version, then the product version of the running context,
    /// then the version from system information. Blank values fall through to the next source.
    /// </summary>
    private string GetSoftwareVersion(string clientVersion)
    {
        if (!string.IsNullOrWhiteSpace(clientVersion))
        {
            return clientVersion;
        }

        var productVersion = clientContextProvider.ProductVersion;
        if (!string.IsNullOrWhiteSpace(productVersion))
        {
            return productVersion;
        }

        return systemInformationData.SoftwareVersion;
    }

    private async Task RegisterWithLensAsync(LensRegisterAndConnectArgs args)
    {
        // The stored tenant is cleared first, so a failed registration leaves no tenant in the
        // database or in the onboarding record.
        var tenantId = string.Empty;
        database.Delete("TenantId");
        mtrOnboarding = mtrOnboarding with {TenantId = tenantId};
        String userSubject = args.UserSubject;

        // The record copy carries a request ApplicationId into the registration payload without
        // changing systemInformationData.
        var sysInfo = !string.IsNullOrWhiteSpace(args.ApplicationId)
            ? systemInformationData with {ApplicationId = args.ApplicationId}
            : systemInformationData;

        // A tenant token selects loginless registration (room or desktop variant) followed by a
        // user info lookup; otherwise a user JWT selects end-user registration; otherwise rooms
        // register as a room. A non-room client with neither credential registers nothing, and
        // tenantId stays empty.
        if (!string.IsNullOrEmpty(args.TenantToken))
        {
            if (isRoomSystem)
            {
                tenantId = await lensMessager.RegisterRoomLoginlessWithLensAsync(
                    args.TenantToken,
                    mtrUserDisplayName,
                    clientContextProvider.Pid,
                    sysInfo,
                    lensCommunicationTasksCancellationToken);
            }
            else
            {
                tenantId = await lensMessager.RegisterLoginlessWithLensAsync(args.TenantToken,
                    sysInfo,
                    lensCommunicationTasksCancellationToken);
            }

            LoginlessUserInfo userInfo = await lensAuthLoginless.GetLoginlessUserInfoAsync(tenantId,
                args.TenantToken,
                args.Mail,
                args.UserName,
                args.FullName,
                lensCommunicationTasksCancellationToken);

            if (!noUserInfoMode)
            {
                // userInfo may be null, in which case each field is passed as null.
                devicesData.AddUserInfo(userInfo?.Subject, userInfo?.EncryptedMail, userInfo?.EncryptedUserName, 
                    userInfo?.EncryptedFullName);
            }
            else
            {
                logger.LogInformation("LensRegisterAndConnect: skipping user information due to noUserInfo mode");
            }

            // On this path the subject comes from the fetched user info, not from the request.
            userSubject = userInfo?.Subject;
        }
        else if (!string.IsNullOrEmpty(args.UserJWT))
        {
            // The JWT is parsed here only to log its subject and expiry.
            var token = new JwtSecurityToken(args.UserJWT);
            logger.LogInformation("End user registration: token subject: {Subject} valid to: {ValidTo}", token.Subject,
                token.ValidTo);
            tenantId = await lensMessager.RegisterEndUserWithLensAsync(args.UserJWT, sysInfo,
                lensCommunicationTasksCancellationToken);
            if (!noUserInfoMode)
            {
                devicesData.AddUserInfo(args.UserSubject, args.Mail, args.UserName, args.FullName);
            }
            else
            {
                logger.LogInformation("LensRegisterAndConnect: skipping user information due to noUserInfo mode");
            }
        }
        else if (isRoomSystem)
        {
            tenantId = await lensMessager.RegisterRoomWithLensAsync(systemInformationData,
                lensCommunicationTasksCancellationToken);
        }

        // Any non-empty tenant counts as success. The login is published, onboarding becomes
        // OnboardedWithPinCode with the tenant and subject, and both tenant and status are
        // persisted.
        if (!string.IsNullOrEmpty(tenantId))
        {
            PublishingLoggedInUser(tenantId, args.UserJWT, args.TenantToken);

            mtrOnboarding = mtrOnboarding with
            {
                TenantId = tenantId,
                Status = MtrOnboarding.OnboardedWithPinCode,
                UserSubject = userSubject
            };
            database.Save("TenantId", tenantId);
            database.Save("OnboardingStatus", mtrOnboarding.Status);
            // Desktop clients also announce the registered application id together with the
            // product id.
            if (clientContextProvider.IsLensDesktop)
            {
                subscription.Publish(new ApplicationDeviceRegistered
                {
                    ApplicationId = lensMessager.DeviceId,
                    Component = clientContextProvider.Pid
                });
            }
        }
    }

    private void AddDeviceData(string softwareVersion)
    {
        // Adds the proxy agent and an application entity keyed by mtrDeviceId. Room systems also
        // get a host PC entity whose id is the BIOS serial number stored by
        // HandleSystemInformationCollected.
        devicesData.AddProxyAgent(clientContextProvider.ProxyAgent, mtrDeviceId, softwareVersion);
        devicesData.AddApplication(new DeviceInfoStateEntityData
        {
            DeviceId = mtrDeviceId,
            VendorId = string.Empty,
            DeviceType = string.Empty,
            HardwareModel = string.Empty,
            Manufacturer = ValnenexManufacturer,
            ProductId = clientContextProvider.Pid,
            SoftwareVersion = softwareVersion
        });

        if (isRoomSystem)
        {
            // Only the first reported interface's IPv4 address is used; an empty interface list
            // gives an empty string.
            var ipv4Address = networkInformationData.FirstOrDefault()?.Ipv4Address ?? string.Empty;
            // ProductId joins the base board manufacturer and product with a dash, so "M" and "P"
            // give "M-P". The serial number fields also reuse the BIOS serial.
            devicesData.AddHostPc(new DeviceInfoStateEntityData
            {
                DeviceId = hostPcDeviceId,
                VendorId = ValnenexVendorId,
                DeviceType = RoomPcDeviceType,
                HardwareModel = systemInformationData.SystemModel,
                Manufacturer = ValnenexManufacturer,
                ProductId = systemInformationData.BaseBoardManufacturer + "-" + systemInformationData.BaseBoardProduct,
                SoftwareVersion = systemInformationData.SoftwareVersion,
                ProductName = systemInformationData.SystemModel,
                DeviceName = systemInformationData.DeviceName,
                DeviceSpecificInfo = new DeviceSpecificInfo
                {
                    Ipv4Address = ipv4Address,
                    MacAddress = systemInformationData.MacAddress,
                    ComponentVersions = new ComponentVersions(),
                    GenesSerialNumber = hostPcDeviceId,
                    TattooSerialNumber = hostPcDeviceId,
                    HeadsetType = "0",
                    BuildCode = "0"
                }
            });
        }
    }

    private void HandleRoomSystemInitAsync()
    {
        // Sends INIT and blocks until a reply has been handled. If the room is not yet onboarded,
        // it then blocks until HandleOnboardedMessage sets mtrDeviceOnboarded, so the rest of
        // startup waits for onboarding.
        SendInitRequest();

        initResponseReceived.Wait(lensCommunicationTasksCancellationToken);
        if (!Onboarded())
        {
            mtrDeviceOnboarded.Wait(lensCommunicationTasksCancellationToken);
        }

        // Stops startup here if the token has been cancelled by the time both waits returned.
        lensCommunicationTasksCancellationToken.ThrowIfCancellationRequested();
    }

    private void StartReceivingLensMessages()
    {
        // The loop survives individual failures: other exceptions are logged, unless caused by
        // cancellation, and receiving continues. Only cancellation or a disposed IoT client ends
        // it.
        lensMessagesReceivingTask = tasksTracker.Add(Task.Run(async () =>
        {
            lensMessageTaskRunning = true;

            logger.LogDebug("Started receiving Lens Cloud messages");

            while (!lensCommunicationTasksCancellationToken.IsCancellationRequested)
            {
                try
                {
                    await ProcessLensCloudMessageAsync();
                }
                catch (ObjectDisposedException)
                {
                    logger.LogInformation("IoT client is disposed");
                    break;
                }
                catch (Exception ex)
                {
                    if (!lensCommunicationTasksCancellationToken.IsCancellationRequested)
                    {
                        logger.LogError(ex, "Error while receiving Lens Cloud messages");
                    }
                }
            }

            logger.LogDebug("Stopped receiving Lens Cloud messages");
        }));
    }

    private async Task ProcessLensCloudMessageAsync()
    {
        using var perfLogger = new PerformanceLogger(logger, nameof(ProcessLensCloudMessageAsync), LogLevel.Trace);
        logger.LogDebug("{Method}: cancellationRequested: {Cancel}",
            nameof(ProcessLensCloudMessageAsync), lensCommunicationTasksCancellationToken.IsCancellationRequested);
        // The received message is disposed at the end of this call.
        using var receivedMessage = await lensDeviceClient.ReceiveMessageAsync(lensCommunicationTasksCancellationToken);
        if (!lensCommunicationTasksCancellationToken.IsCancellationRequested)
        {
            logger.LogDebug("{Method}: completing message", nameof(ProcessLensCloudMessageAsync));
            // The message is completed before routing, so a handler failure does not leave it on
            // the IoT Hub queue. A message received after cancellation is neither completed nor
            // routed.
            await lensDeviceClient.CompleteAsync(receivedMessage, lensCommunicationTasksCancellationToken);
            logger.LogDebug("{Method}: routing message", nameof(ProcessLensCloudMessageAsync));
            await lensMessageRouter.Route(receivedMessage, lensCommunicationTasksCancellationToken);
        }
    }

    private void StartSendingLensDeviceMessages()
    {
        lensMessagesSendingTask = tasksTracker.Add(Task.Run(async () =>
        {
            logger.LogDebug("Started sending Lens Cloud messages");
            try
            {
                // Waits until device data is ready, sends the full device-info state once, and
                // starts policy registration for the application and connected devices. After
                // that, each interval sends only incremental updates.
                devicesData.Ready.Wait(lensCommunicationTasksCancellationToken);
                SendDeviceInfoStateMessage();
                devicePolicyRegistrationCoordinator.StartRegistration(lensDeviceIdToDeviceId,
                    devicesData.GetApplicationAndConnectedDevices());
                while (!lensCommunicationTasksCancellationToken.IsCancellationRequested)
                {
                    ProcessDeviceInfoUpdates();
                    // The interval comes from LensMessagingLoopIntervalInSeconds. Cancellation
                    // interrupts the delay and leaves through the catch without logging an error.
                    await Task.Delay(TimeSpan.FromSeconds(lensOptions.LensMessagingLoopIntervalInSeconds),
                        lensCommunicationTasksCancellationToken);
                }
            }
            catch (Exception ex)
            {
                if (!lensCommunicationTasksCancellationToken.IsCancellationRequested)
                {
                    logger.LogError(ex, "Error while sending Lens Cloud messages");
                }
            }

            logger.LogDebug("Stopped sending Lens Cloud messages");
        }));
    }

    private void ProcessDeviceInfoUpdates()
    {
        // Drains the device-info update queue and the cached settings together. Each pass sends
        // one queued update and starts policy registration for it, then flushes the cached
        // settings, until both are empty.
        using var perfLogger = new PerformanceLogger(logger, nameof(ProcessDeviceInfoUpdates), LogLevel.Trace);
        devicesData.Ready.Wait(lensCommunicationTasksCancellationToken);
        var deviceInfoUpdate = devicesData.NextDeviceInfoUpdate;
        // Settings for attached devices are requested only once. While no device is mapped yet,
        // the request is left for a later pass.
        if (!hasPublishedSettingsRequest)
        {
            PublishReadAllSettingsRequestForAttachedDevices();
        }

        while (deviceInfoUpdate != null || cachedDeviceSettings.Any())
        {
            if (deviceInfoUpdate != null)
            {
                lensMessageSender.SendDeviceInfoUpdateMessage(deviceInfoUpdate);
                devicePolicyRegistrationCoordinator.StartRegistration(lensDeviceIdToDeviceId, deviceInfoUpdate);
            }

            SendDeviceSettingsMessages();
            deviceInfoUpdate = devicesData.NextDeviceInfoUpdate;
        }
    }

    private void PublishReadAllSettingsRequestForAttachedDevices()
    {
        // With no mapped devices the flag stays false, so the request is tried again on the next
        // loop pass. Otherwise one DeviceSettingsRequested per mapped device and one
        // MtrSettingsRequested are published.
        if (lensDeviceIdToDeviceId.IsEmpty)
        {
            return;
        }

        foreach (var deviceId in lensDeviceIdToDeviceId.Values)
        {
            subscription.Publish(new DeviceSettingsRequested {DeviceId = deviceId});
        }

        subscription.Publish(new MtrSettingsRequested());
        hasPublishedSettingsRequest = true;
    }

    private void SendDeviceSettingsMessages()
    {
        if (!cachedDeviceSettings.Any())
        {
            return;
        }

        foreach (var lensDeviceId in cachedDeviceSettings.Keys)
        {
            // Each entry is removed before use, so a setting that arrives meanwhile is cached
            // again for the next pass. A null result means another thread removed it first.
            cachedDeviceSettings.Remove(lensDeviceId, out var cachedSetting);
            if (cachedSetting == null)
            {
                continue;
            }

            var deviceSettings = new DeviceSettingsRead
            {
                DeviceId = cachedSetting.DeviceId,
                Settings = cachedSetting.Settings,
                LensDeviceId = lensDeviceId
            };
            // The device-info entity is updated with the new settings before the settings
            // processor runs.
            devicesData.SendDeviceInfoUpdateMessageWithUpdatedSettings(deviceSettings, lensDeviceId);

            // If no entity exists for this lens id, the method ends. Keys not yet visited stay
            // cached, and the enclosing loop in ProcessDeviceInfoUpdates calls again because the
            // cache is not empty.
            var deviceData = devicesData.DeviceInfoStateData.Find(x => x.DeviceId.Equals(lensDeviceId, StringComparison.OrdinalIgnoreCase));
            if (deviceData == null)
            {
                return;
            }

            // Only full lists from DeviceSettingsRead count as a first read, and only once per
            // local device id.
            var firstTimeReadingDeviceSettings = cachedSetting.IsFullSettings &&
                                                 !syncedDevices.Contains(deviceSettings.DeviceId);
            if (firstTimeReadingDeviceSettings)
            {
                syncedDevices.Add(deviceSettings.DeviceId);
            }

            deviceSettingsProcessor.ProcessDeviceSettings(deviceSettings, deviceData, firstTimeReadingDeviceSettings);
        }
    }

    private void OnLensMessageSendingFailed(ILensMessage message, Exception ex)
    {
        // Send failures are reported only while the room is not onboarded; after onboarding they
        // end here.
        if (!Onboarded())
        {
            PublishErrorOccurred(ex.Message, ErrorCode.SendingLensMessageFailed);
        }
    }

    private void OnFailedToConnectToLensCloud(string reason, ErrorCode errorCode)
    {
        // Forwards the messager's failure reason and code unchanged as an ErrorOccurred event.
        logger.LogWarning("Failed to connect to Lens Cloud, code {ErrorCode}", errorCode);
        PublishErrorOccurred(reason, errorCode);
    }

    private void OnIotConnectionStateChange(ConnectionStatus status)
    {
        currentConnectionStatus = status;
        // Any status other than Connected or Disconnected maps to Trying.
        var state = status switch
        {
            ConnectionStatus.Connected => IotConnectionState.Connected,
            ConnectionStatus.Disconnected => IotConnectionState.Disconnected,
            _ => IotConnectionState.Trying
        };
        ChangeIotConnectionStatus(state);
        // A successful connection resets the retry counters. A disconnect publishes an error. If
        // registration arguments exist, it then either waits for cloud recovery, when the
        // availability service reports the cloud down, or lets the retry manager schedule a new
        // register-and-connect.
        if (state == IotConnectionState.Connected)
        {
            logger.LogDebug("Lens Cloud connection established (retryCount={RetryCount})",
                iotRetryManager.AttemptCount);
            iotRetryManager.Reset();
        }
        else if (status == ConnectionStatus.Disconnected)
        {
            var reason = "Connection has been lost";
            var errorCode = ErrorCode.DisconnectedFromLensCloud;
            logger.LogDebug(
                "Disconnected from Lens Cloud, reason: {Reason}, errorCode: {ErrorCode} retryCount: {RetryCount} args: {Args} windowHours: {WindowHours} cumulativeDelay: {CumulativeDelay}s",
                reason, errorCode, iotRetryManager.AttemptCount,
                lensRegisterAndConnectArgs, lensOptions?.IotRetryWindowInHours,
                Math.Round(iotRetryManager.CumulativeDelaySeconds, 2));
            PublishErrorOccurred(reason, errorCode);
            
            if (lensRegisterAndConnectArgs != null)
            {
                if (cloudNetworkService != null && !cloudNetworkService.IsCloudAvailable)
                {
                    logger.LogInformation(
                        "[NetworkResiliency] Cloud unavailable - deferring IoT reconnection until cloud recovers");
                    return;
                }

                iotRetryManager.HandleDisconnect(
                    gracefulShutdownToken,
                    () => RetryLensRegisterAndConnect(lensRegisterAndConnectArgs));
            }
        }
    }

    private void RetryLensRegisterAndConnect(LensRegisterAndConnectArgs retryArgs)
    {
        // The log shows the field, while retryArgs is what actually runs. The tracked task uses
        // CancellationToken.None, so a cancelled communication token cannot stop the retry from
        // starting; exceptions are logged.
        logger.LogDebug("Retrying Lens Cloud registration and connection with args: {Args}",
            JsonSerializer.Serialize(lensRegisterAndConnectArgs, DefaultJsonOptions.SerializeForLogs));
        tasksTracker.Add(Task.Run(() =>
        {
            try
            {
                LensRegisterAndConnect(retryArgs);
            }
            catch (Exception e)
            {
                logger.LogError(e, "Error reconnecting");
            }
        }, CancellationToken.None));
    }

    private void OnCloudAvailable(CloudAvailable evt)
    {
        logger.LogInformation("[NetworkResiliency] Cloud became available - checking if IoT reconnection needed");

        // Two recovery cases. A link known to be disconnected retries at once. Otherwise, if an
        // outage was flagged and the registration task is still running without the receive loop,
        // it counts as stuck and is restarted. The outage flag is cleared in both cases.
        if (lensRegisterAndConnectArgs != null && currentConnectionStatus == ConnectionStatus.Disconnected)
        {
            logger.LogInformation(
                "[NetworkResiliency] Retrying IoT connection after cloud recovery (disconnected state)");
            RetryLensRegisterAndConnect(lensRegisterAndConnectArgs);
        }
        else if (cloudUnavailable && lensRegisterAndConnectArgs != null && lensRegistrationTask != null &&
                 !lensRegistrationTask.IsCompleted && !lensMessageTaskRunning)
        {
            logger.LogInformation(
                "[NetworkResiliency] Registration task in progress but messaging not running - " +
                "this may indicate stuck registration during cloud outage. " +
                "Current connection status: {ConnectionStatus}, " +
                "Registration task status: {TaskStatus}",
                currentConnectionStatus, lensRegistrationTask.Status);

            logger.LogWarning("[NetworkResiliency] Restarting stuck registration");
            RetryLensRegisterAndConnect(lensRegisterAndConnectArgs);
        }

        cloudUnavailable = false;
    }

    private void OnCloudUnavailable(CloudUnavailable evt)
    {
        logger.LogWarning(
            "[NetworkResiliency] Cloud became unavailable - IoT reconnection attempts will be deferred");
        // Only sets the flag; OnIotConnectionStateChange checks the availability service directly
        // before scheduling a reconnect.
        cloudUnavailable = true;
    }

    private async Task SendStartupMessagesToLensAsync(string softwareVersion)
    {
        using var perfLogger = new PerformanceLogger(logger, nameof(SendStartupMessagesToLensAsync), LogLevel.Trace);
        try
        {
            // Describes this application instance as the primary device. mtrDeviceId fills both
            // the serial number and the proxy agent id, and softwareVersion fills both the release
            // and the proxy agent version.
            var primaryDeviceData = new PrimaryDeviceInfoData
            {
                HardwareRevision = systemInformationData.HardwareRevision,
                ProductFamily = clientContextProvider.Family,
                ProductId = clientContextProvider.Pid,
                HardwareModel = clientContextProvider.Pid,
                Manufacturer = ValnenexManufacturer,
                MacAddress = systemInformationData.MacAddress,
                OffsetGMT = systemInformationData.TimeZoneUtcOffset,
                SerialNumber = mtrDeviceId,
                SoftwareRelease = softwareVersion,
                ProxyAgent = clientContextProvider.ProxyAgent,
                ProxyAgentVersion = softwareVersion,
                ProxyAgentId = mtrDeviceId,
                HostOS = systemInformationData.Edition,
                HostOSVersion = systemInformationData.Version,
                HostOSBuild = systemInformationData.OsBuild,
                HostHardware = systemInformationData.HostHardware,
                HostName = systemInformationData.DeviceName
            };
            lensMessageSender.SendPrimaryDeviceInfoMessage(primaryDeviceData);

            // After the primary info, the order is network interfaces, the public IP twin property
            // (if already known), then the last call status. Any exception is logged and rethrown,
            // which fails the registration.
            SendNetworkInfoMessage();
            await UpdateDeviceTwinConnectivityAsync();
            SendCallConnectionUpdateAsync();
            logger.LogInformation("Registration to device endpoint succeeded for MTR device {MtrDeviceId}",
                mtrDeviceId);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Device client error");
            throw;
        }
    }

    private bool IsDeviceSupportedByCloud(Utilities.DeviceData device)
    {
        // A device is reported only if it has a lens id. In addition, an online device needs a
        // serial number, a detached device must have been active before detaching, and a disabled
        // device counts only when IncludeAllDevices is on.
        if (!string.IsNullOrWhiteSpace(device.LensDeviceId) &&
            (!string.IsNullOrWhiteSpace(device.SerialNumber) || device.State != DeviceState.Online) &&
            (device.State != DeviceState.Detached || device.WasActiveBeforeDetach) &&
            (device.State != DeviceState.Disabled || clientContextProvider.IncludeAllDevices))
        {
            return true;
        }

        return false;
    }

    private void SendCallConnectionUpdateAsync()
    {
        // Resends the last known call status at start-up; if no status has arrived yet, nothing is
        // sent.
        try
        {
            if (callStatusData != null)
            {
                lensMessageSender.SendDeviceCallConnectionUpdateMessage(callStatusData);
                logger.LogInformation("Sending Call Connection update to cloud. Call Status: {CallStatus}",
                    callStatusData.CallStatus);
            }
            else
            {
                logger.LogInformation("CallStatusData is empty.");
            }
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Device client error");
            throw;
        }
    }

    private void SendInitRequest()
    {
        // INIT uses the system-information software version for both release and proxy agent
        // version, while the startup messages use GetSoftwareVersion. Send errors are published,
        // not thrown.
        logger.LogDebug("Sending INIT request");

        try
        {
            lensMessageSender.SendInitMessage(new InitData
            {
                DeviceId = mtrDeviceId,
                SoftwareRelease = systemInformationData.SoftwareVersion,
                ProxyAgent = clientContextProvider.ProxyAgent,
                ProxyAgentVersion = systemInformationData.SoftwareVersion,
                ProxyAgentId = mtrDeviceId
            });
        }
        catch (Exception ex)
        {
            PublishErrorOccurred(ex.Message, ErrorCode.SendingInitMessageFailed);
        }
    }

    private void SendRebootResetResponse(UniversalLensMessage message, bool success, string error = null)
    {
        // Only DO_REBOOT and DO_RESET get a response; for any other name only the optional error
        // is logged.
        if (!success && !string.IsNullOrEmpty(error))
            logger.LogError("{MessageName} request failed with error: {Error}", message.Name, error);
        switch (message.Name)
        {
            case "DO_REBOOT":
                lensMessageSender.SendRebootResponseAsync(new RebootResponsePayload {Success = success, Error = error},
                    message.FrameId);
                break;
            case "DO_RESET":
                lensMessageSender.SendResetResponseAsync(new ResetResponsePayload {Success = success, Error = error},
                    message.FrameId);
                break;
        }
    }

    private void SendSnapshotDeviceBusyResponse(string frameId)
    {
        // Status 423 answers a snapshot request while the room is busy in a call; 501 below
        // answers snapshot requests from non-room clients.
        lensMessageSender.SendUploadSnapshotResponse(new UploadSnapshotData
        {
            StatusCode = 423,
            Data = "Intended device is in an active call."
        }, frameId);
    }

    private void SendSnapshotNotSupportedResponse(string frameId)
    {
        lensMessageSender.SendUploadSnapshotResponse(new UploadSnapshotData
        {
            StatusCode = 501,
            Data = "Snapshot not supported for Studio Desktop clients."
        }, frameId);
    }

    private bool LinkedDeviceIsLCS(UniversalLensMessage message)
    {
        // Side effect: the payload's linked device id is stored in linkedDeviceId, which
        // ValidateLinkedDeviceId and the handlers' logs read afterwards, so this check must run
        // before them. The comparison with the host PC id uses invariant culture and ignores case.
        linkedDeviceId = message.Payload.LinkedDeviceId;
        return string.Equals(linkedDeviceId, hostPcDeviceId, StringComparison.InvariantCultureIgnoreCase);
    }

    private string ValidateLinkedDeviceId(UniversalLensMessage message)
    {
        // Resolves the stored linkedDeviceId to a local id. For an unknown device it sends a
        // failure response and returns null.
        var deviceId = MapLensDeviceIdToDeviceId(linkedDeviceId);
        if (string.IsNullOrWhiteSpace(deviceId))
        {
            SendRebootResetResponse(message, false, "Device not present or detached");
            return null;
        }

        return deviceId;
    }

    private async Task HandleRebootMessageAsync(UniversalLensMessage message, CancellationToken cancellation)
    {
        // Checked in order: room busy, target is this host PC, otherwise an attached device. For
        // the host PC, the success response and the changed-device update are sent before the
        // shutdown command starts.
        if (!ValidateCallStatus())
        {
            SendRebootResetResponse(message, false, "Intended device is in an active call.");
        }
        else if (LinkedDeviceIsLCS(message))
        {
            logger.LogDebug("Rebooting LCS instance: {LinkedDeviceId}", linkedDeviceId);
            SendRebootResetResponse(message, true);
            SendDeviceRemovedUpdateToCloud(linkedDeviceId);
            StartShutdownProcess();
        }
        else
        {
            var deviceId = ValidateLinkedDeviceId(message);
            if (deviceId != null)
            {
                logger.LogDebug("Rebooting device: {LinkedDeviceId}", linkedDeviceId);
                subscription.Publish(new DeviceRebootRequested {DeviceId = deviceId});
                SendRebootResetResponse(message, true);
            }
        }

        await Task.CompletedTask;
    }

    private async Task HandleResetMessageAsync(UniversalLensMessage message, CancellationToken cancellation)
    {
        // Mirrors reboot, but a reset of the host PC itself always fails. Attached devices get a
        // DeviceResetRequested event and an immediate success response.
        if (!ValidateCallStatus())
        {
            SendRebootResetResponse(message, false, "Intended device is in an active call.");
        }
        else if (LinkedDeviceIsLCS(message))
        {
            SendRebootResetResponse(message, false,
                "Factory reset not implemented for LCS instances, only for attached devices.");
        }
        else
        {
            var deviceId = ValidateLinkedDeviceId(message);
            if (deviceId != null)
            {
                logger.LogDebug("Factory resetting device: {LinkedDeviceId}", linkedDeviceId);
                subscription.Publish(new DeviceResetRequested {DeviceId = deviceId});
                SendRebootResetResponse(message, true);
            }
        }

        await Task.CompletedTask;
    }

    private void SendDeviceRemovedUpdateToCloud(string linkedDeviceId)
    {
        // Re-sends the stored entity for this lens id as a CHANGED update; a blank id or an
        // unknown device does nothing.
        if (string.IsNullOrWhiteSpace(linkedDeviceId))
        {
            return;
        }

        var device = devicesData.GetDevice(linkedDeviceId);
        if (device == null)
        {
            return;
        }

        devicesData.UpdateDevice(device, "CHANGED");
    }

    private void StartShutdownProcess()
    {
        #pragma warning disable CA1416 //UseShellExecute is false
        // Runs the configured Shutdown command with its arguments directly, without a shell or a
        // window. The started process is neither awaited nor checked.
        Process.Start(new ProcessStartInfo
        {
            FileName = shutdownOptions.Command,
            Arguments = shutdownOptions.Arguments,
            CreateNoWindow = true,
            UseShellExecute = false
        });
    }

    private async Task HandleInitMessageAsync(UniversalLensMessage message, CancellationToken cancellation)
    {
        using var perfLogger = new PerformanceLogger(logger, nameof(HandleInitMessageAsync), LogLevel.Trace);
        // INIT is a room-only handshake; on other clients the exception goes back to the router.
        if (!isRoomSystem)
        {
            throw new Exception("INIT responses not supported in non room systems");
        }

        try
        {
            // Replies with a status other than 200 still release the waiting registration, so it
            // does not block for ever.
            if (message.Status.Code != 200)
            {
                logger.LogWarning("INIT response returned status code {StatusCode}", message.Status.Code);
                initResponseReceived.Set();
                return;
            }

            // While an unregistration is pending, a reply saying not onboarded completes the
            // reset, and a reply still saying onboarded triggers another INIT.
            // initResponseReceived is not set on this path.
            if (waitingOnUnregistration)
            {
                if (!message.Payload.IsOnboarded)
                {
                    waitingOnUnregistration = false;
                    ResetOnboardingStatus();
                }
                else
                {
                    SendInitRequest();
                }

                return;
            }

            // Outside the pin-code path, the reply only releases the gate.
            if (PinCodeOnboardingPath())
            {
                if (message.Payload.IsOnboarded)
                {
                    HandleOnboardedMessage(message);
                }
                else
                {
                    HandlePinCodeOnboarding(message);
                }
            }

            initResponseReceived.Set();
            await Task.CompletedTask;
        }
        catch (Exception ex)
        {
            // After an exception the gate stays unset, so a registration waiting on it keeps
            // waiting.
            logger.LogError(ex, "Error in handling Init message");
        }
    }

    private void HandlePinCodeOnboarding(UniversalLensMessage message)
    {
        // Coming from another status, it first clears the tenant, the old pin data and the
        // onboarded gate, and moves to PinCodeSelected. That status change rethrows on failure,
        // and HandleInitMessageAsync catches it.
        if (mtrOnboarding.Status != MtrOnboarding.PinCodeSelected)
        {
            database.Delete("TenantId");
            if (mtrDeviceOnboarded.IsSet)
            {
                mtrDeviceOnboarded.Reset();
            }

            mtrOnboarding = mtrOnboarding with
            {
                Pin = string.Empty,
                OnboardingQrUrl = string.Empty,
                OnboardingUrl = string.Empty,
                PinExpiration = DateTimeOffset.MinValue.ToUnixTimeMilliseconds(),
                PinExpiresAt = DateTimeOffset.MinValue.UtcDateTime
            };
            ChangeOnboardingStatus(MtrOnboarding.PinCodeSelected, false);
        }

        if (mtrOnboarding.Status == MtrOnboarding.PinCodeSelected)
        {
            // The expiry is relative to now: OnboardingCodeExpiration 600 gives now plus ten
            // minutes, stored both as Unix milliseconds and as a UTC time, before the status
            // becomes PinCodeReceived.
            var expiresAt = DateTimeOffset.Now.AddSeconds(message.Payload.OnboardingCodeExpiration);
            var expirationTimeInUnix = expiresAt.ToUnixTimeMilliseconds();
            mtrOnboarding = mtrOnboarding with
            {
                Pin = message.Payload.OnboardingCode,
                OnboardingQrUrl = message.Payload.OnboardingQrUrl,
                OnboardingUrl = message.Payload.OnboardingUrl,
                PinExpiration = expirationTimeInUnix,
                PinExpiresAt = expiresAt.UtcDateTime
            };
            ChangeOnboardingStatus(MtrOnboarding.PinCodeReceived, true);
        }
    }

    private void HandleOnboardedMessage(UniversalLensMessage message)
    {
        try
        {
            // Releases a registration waiting for onboarding, stores the tenant and maps the
            // current status to its onboarded form. Errors are published instead of thrown.
            mtrDeviceOnboarded.Set();
            mtrOnboarding = mtrOnboarding with
            {
                TenantId = message.Payload.TenantId,
                OnboardingUrl = message.Payload.OnboardingUrl
            };
            database.Save("TenantId", message.Payload.TenantId);
            ChangeOnboardingStatus(MapOnboardedStatus(mtrOnboarding.Status));
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "HandleOnboardedMessage failed");
            PublishErrorOccurred(ex.Message, ErrorCode.MtrOnboardedMessageHandlerFailed);
        }
    }

    private async Task HandleCloudMessageAsync(UniversalLensMessage message, CancellationToken cancellation)
    {
        try
        {
            // On rooms, provisioning records tenant and device id, marks the room onboarded,
            // publishes the record and sends INIT again. Deprovisioning cancels any pending
            // unregistration and resets onboarding. Non-room clients only log.
            if (message.Payload.Attr == DeviceProvisioned)
            {
                logger.LogInformation("Received Device Provisioned message from cloud, handling: {IsRoomSystem}",
                    isRoomSystem);
                if (isRoomSystem)
                {
                    mtrOnboarding = mtrOnboarding with
                    {
                        TenantId = message.Payload.TenantId,
                        MtrDeviceId = mtrDeviceId,
                        OnboardingUrl = message.Payload.OnboardingUrl
                    };
                    database.Save("TenantId", message.Payload.TenantId);
                    ChangeOnboardingStatus(MapOnboardedStatus(mtrOnboarding.Status));
                    subscription.Publish(mtrOnboarding);
                    SendInitRequest();
                }
            }
            else if (message.Payload.Attr == DeviceDeProvisioned)
            {
                logger.LogInformation("Received Device Deprovisioned message from cloud");
                if (isRoomSystem)
                {
                    waitingOnUnregistration = false;
                    ResetOnboardingStatus();
                }
            }

            await Task.CompletedTask;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error in handling cloud message");
        }
    }

    private async Task HandleClientLogFileReady(ClientLogFileReady clientLogsReady)
    {
        // Second half of a client UPLOAD_DIAGNOSTICS. The request id is looked up and removed, and
        // the matching frame gets either a 500 with the client's error or the upload result. An
        // unknown id is logged and dropped; an upload exception is logged and no response is sent.
        if (!idToFrameId.TryRemove(clientLogsReady.RequestId, out var frameId))
        {
            logger.LogError("Could not find frameId");
            return;
        }

        if (!string.IsNullOrEmpty(clientLogsReady.Error))
        {
            logger.LogError(clientLogsReady.Error);
            lensMessageSender.SendUploadArchiveMessage(new UploadDiagnosticsData
            {
                Data = clientLogsReady.Error,
                StatusCode = 500
            }, frameId);
        }
        else
        {
            try
            {
                var result = await logFilesUploader.UploadClientLogsAsync(
                    clientLogsReady.FilePath,
                    lensCommunicationTasksCancellationToken);
                lensMessageSender.SendUploadArchiveMessage(result, frameId);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Error uploading client logs for requestId {RequestId}",
                    clientLogsReady.RequestId);
            }
        }
    }

    private void HandleCloudDiagnosticComplete(CloudDiagnosticComplete message)
    {
        // Releases the diagnostics wait in HandleUploadDiagnosticsMessageAsync.
        cloudDiagnosticComplete.Set();
    }

    private async Task HandleUploadDiagnosticsMessageAsync(UniversalLensMessage message,
        CancellationToken cancellation)
    {
        // Reset before diagnostics are requested, so an earlier completion cannot satisfy this
        // wait.
        cloudDiagnosticComplete.Reset();
        var completionSource = new TaskCompletionSource();
        // The thread-pool wait fires once, when the event is set or when diagnosticTestWaitTimeout
        // passes, and completes the task source in both cases. A timeout therefore still goes on
        // to the upload.
        var registeredWait = ThreadPool.RegisterWaitForSingleObject(
            cloudDiagnosticComplete.WaitHandle,
            (state, timedOut) =>
            {
                if (timedOut && logger.IsEnabled(LogLevel.Information))
                {
                    logger.LogInformation(
                        "Timed out waiting for cloud diagnostics to complete after {Timeout} seconds.",
                        diagnosticTestWaitTimeout.TotalSeconds);
                }

                if (state is TaskCompletionSource tcs)
                {
                    tcs.TrySetResult();
                }
                else
                {
                    logger.LogError(
                        "Unexpected state type in cloud diagnostics wait callback: {StateType}",
                        state?.GetType().FullName ?? "null");
                    completionSource.TrySetResult();
                }
            },
            completionSource,
            diagnosticTestWaitTimeout,
            true);
        subscription.Publish(new CloudDiagnosticsRequested());
        try
        {
            // Cancelling the communication token abandons the wait and propagates the exception;
            // the finally block unregisters the pool wait in every case.
            await completionSource.Task.WaitAsync(lensCommunicationTasksCancellationToken);
        }
        finally
        {
            registeredWait.Unregister(null);
        }

        // Rooms upload their own logs and answer at once. Other clients are asked to collect logs
        // into a new temporary directory, and the answer follows in HandleClientLogFileReady.
        if (isRoomSystem)
        {
            var result = await logFilesUploader.UploadRoomLogsAsync(
                lensCommunicationTasksCancellationToken);
            lensMessageSender.SendUploadArchiveMessage(result!, message.FrameId);
        }
        else
        {
            // ask for the client logs
            var requestId = Guid.NewGuid();
            idToFrameId[requestId] = message.FrameId;
            subscription.Publish(new ClientLogFilesNeeded
            {
                RequestId = requestId,
                DirectoryPath = logFilesUploader.CreateTemporaryLogDirectory()
            });
        }
    }

    public async Task HandleUploadFileMessageAsync(UniversalLensMessage message, CancellationToken cancellation)
    {
        // deviceId keeps the payload id for the upload itself. The lensDeviceId variable holds the
        // local id mapped from that payload id, and it selects the log path.
        var deviceId = message.Payload.DeviceId;
        var lensDeviceId = MapLensDeviceIdToDeviceId(message.Payload.DeviceId);
        var productId = MapLensDeviceIdToProductId(message.Payload.DeviceId);
        var pathToDeviceLogs = deviceLoggingHelper.GetDeviceLogPath(lensDeviceId);

        var fileName = fileSystem.GetFileName(pathToDeviceLogs);
        try
        {
            if (string.IsNullOrEmpty(lensDeviceId))
            {
                throw new Exception("Cannot find lensDeviceId for given deviceId");
            }

            // Special case for Neckband
            if (productId == "TC10-pc")
            {
                // Products with this id upload through UploadTC10LogsAsync and skip the
                // set-setting-and-wait path.
                var result = await logFilesUploader.UploadTC10LogsAsync(
                    cancellationToken: lensCommunicationTasksCancellationToken, deviceId: deviceId);
                lensMessageSender.SendUploadArchiveResponse(new UploadFileData
                {
                    StatusCode = result.StatusCode,
                    Data = result.Data
                }, message.FrameId);
                return;
            }

            logger.LogInformation("Requesting logs for device [{LensDeviceId}] to be written to path {PathToDeviceLogs}",
                lensDeviceId, pathToDeviceLogs);
            // Setting the log setting to the path asks the device side to write logs there. A
            // timeout or cancellation of the file wait becomes FileNotFoundException and therefore
            // a 500 response.
            subscription.Publish(new DeviceSettingUpdateRequested
                {DeviceId = lensDeviceId, SettingName = DeviceLogsSetting, SettingValue = pathToDeviceLogs, AutoMode = false});

            if (!await deviceLoggingHelper.WaitForFileCreationAsync(pathToDeviceLogs, cancellation))
            {
                throw new FileNotFoundException("File creation timed out or cancelled");
            }

            var uploadFileData =
                await deviceLoggingHelper.UploadDeviceLogs(pathToDeviceLogs, fileName, deviceId, cancellation);
            lensMessageSender.SendUploadArchiveResponse(new UploadFileData
            {
                StatusCode = uploadFileData.StatusCode,
                Data = uploadFileData.Data
            }, message.FrameId);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error in handling UPLOAD_FILE message, for lensDeviceId [{LensDeviceId}]",
                lensDeviceId);

            // Cleanup removes the log directory only when it exists and is empty, so files already
            // written stay. Every failure is answered with 500 and the exception message.
            var directoryName = fileSystem.GetDirectoryName(pathToDeviceLogs);
            if (!string.IsNullOrEmpty(pathToDeviceLogs) &&
                !string.IsNullOrEmpty(lensDeviceId) &&
                fileSystem.DirectoryExists(directoryName) &&
                fileSystem.IsDirectoryEmpty(directoryName))
            {
                fileSystem.DeleteDirectory(directoryName);
            }

            lensMessageSender.SendUploadArchiveResponse(new UploadFileData {StatusCode = 500, Data = ex.Message},
                message.FrameId);
        }
    }

    public async Task HandleUploadSnapshotMessageAsync(UploadSnapshotMessage message, CancellationToken cancellation)
    {
        // Checks in order: non-room gives 501, disabled gives 503, busy gives 423, unknown device
        // gives 500. Then the request either uses the open consent window or starts a new consent
        // request.
        if (!isRoomSystem)
        {
            SendSnapshotNotSupportedResponse(message.FrameId);
            return;
        }

        if (!snapshotEnabled)
        {
            logger.LogInformation("Snapshot is disabled on this system, rejecting snapshot request for frameId {FrameId}",
                message.FrameId);
            lensMessageSender.SendUploadSnapshotResponse(new UploadSnapshotData
            {
                StatusCode = 503,
                Data = "Snapshot is disabled"
            }, message.FrameId);
            return;
        }

        if (!ValidateCallStatus())
        {
            SendSnapshotDeviceBusyResponse(message.FrameId);
            return;
        }

        var lensDeviceId = message.Payload.DeviceId;
        var deviceId = MapLensDeviceIdToDeviceId(lensDeviceId);

        if (string.IsNullOrWhiteSpace(deviceId))
        {
            logger.LogError("Cannot find local DeviceId for Lens DeviceId in snapshot request");
            lensMessageSender.SendUploadSnapshotResponse(new UploadSnapshotData
            {
                StatusCode = 500,
                Data = "Device not found"
            }, message.FrameId);
            return;
        }

        // Check if an existing consent window is still active - allow subsequent requests without a new dialog
        if (snapshotConsentWindowExpiry.HasValue && DateTimeOffset.UtcNow < snapshotConsentWindowExpiry.Value)
        {
            var timeRemaining = snapshotConsentWindowExpiry.Value - DateTimeOffset.UtcNow;
            logger.LogInformation(
                "Snapshot consent window is active (expires {Expiry}, {TimeRemaining} remaining), proceeding to snapshot for device [{DeviceId}]",
                snapshotConsentWindowExpiry.Value, timeRemaining, deviceId);

            // The window start is derived from the expiry: an expiry of 10:05 gives a start of
            // 10:00 in the info message.
            var windowStart = snapshotConsentWindowExpiry.Value - snapshotConsentWindowDuration;
            lensMessageSender.SendRemoteSnapshotInfoMessage(new RemoteSnapshotInfoData
            {
                DeviceId = deviceId,
                StartTime = windowStart.ToString("o"),
                EndTime = snapshotConsentWindowExpiry.Value.ToString("o"),
                SnapshotEvent = SnapshotEvent.ConsentRequested,
                RequestFrameId = message.FrameId
            });

            // With consent already given, the snapshot is requested at once; the image returns
            // through HandleDeviceSnapshotReceivedAsync.
            subscription.Publish(new DeviceSnapshotRequested
            {
                DeviceId = deviceId,
                FrameId = message.FrameId,
                PresenterTracking = message.Payload.PresenterTracking
            });
            return;
        }

        // Cull any existing pending snapshot request Just in case
        if (!pendingSnapshotRequests.IsEmpty)
        {
            // At least one request still in flight - reject the new one to avoid premature consent
            var hasStaleEntries = pendingSnapshotRequests.Values.All(r => DateTimeOffset.UtcNow - r.CreatedAt > snapshotConsentRequestTimeout);
            // Entries are evicted only when every pending one is older than 45 seconds. With
            // entries aged 50 s and 10 s not all are stale, so the new request gets 409.
            if(!hasStaleEntries)
            {
                logger.LogInformation("Snapshot consent request already in flight, rejecting request for frameId {FrameId}",
                    message.FrameId);
                lensMessageSender.SendUploadSnapshotResponse(new UploadSnapshotData
                {
                    StatusCode = 409,
                    Data = "Snapshot request already in progress"
                }, message.FrameId);
                return;
            }
            
            // All requests are stale - evict them and proceed.
            logger.LogWarning(
                "Evicting {Count} stale pending snapshot request(s) older than {Timeout}s",
                pendingSnapshotRequests.Count,
                snapshotConsentRequestTimeout.TotalSeconds);
            pendingSnapshotRequests.Clear();
        }

        // Stored with CreatedAt set to now; HandleSnapshotConsentResponse takes it out again by
        // frame id.
        pendingSnapshotRequests[message.FrameId] = new PendingSnapshotRequest
        {
            DeviceId = deviceId,
            PresenterTracking = message.Payload.PresenterTracking
        };

        // Notify cloud that consent is being requested (snapshot: "") before showing the dialog.
        lensMessageSender.SendRemoteSnapshotInfoMessage(new RemoteSnapshotInfoData
        {
            DeviceId = deviceId,
            StartTime = "",
            EndTime = "",
            SnapshotEvent = SnapshotEvent.Undefined,
            RequestFrameId = message.FrameId
        });
        // The dialog's answer returns as SnapshotConsentResponse with the same frame id.
        subscription.Publish(new SnapshotConsentRequested {FrameId = message.FrameId});
    }

    private async Task HandleSnapshotConsentResponse(SnapshotConsentResponse consentResult)
    {
        // Handle extension of existing window: Don't throw away the request if we are denying consent
        if (!consentResult.Consent && snapshotConsentWindowExpiry.HasValue &&
            DateTimeOffset.UtcNow < snapshotConsentWindowExpiry.Value)
        {
            logger.LogInformation("User closed active snapshot consent window (was expiring {Expiry})",
                snapshotConsentWindowExpiry.Value);
            lensMessageSender.SendRemoteSnapshotInfoMessage(new RemoteSnapshotInfoData
            {
                DeviceId = "",
                StartTime = "",
                EndTime = DateTimeOffset.UtcNow.ToString("o"),
                SnapshotEvent = SnapshotEvent.ConsentWindowClosed,
                RequestFrameId = consentResult.FrameId
            });
            snapshotConsentWindowExpiry = null;
            return;
        }

        // Answers for unknown frame ids are ignored, including answers that arrive after a reset
        // cleared the map.
        if (!pendingSnapshotRequests.TryRemove(consentResult.FrameId, out var pendingRequest))
        {
            logger.LogWarning("Received snapshot consent response for unknown or already-processed frameId {FrameId}",
                consentResult.FrameId);
            return;
        }

        // A denial answers the cloud request with 403 and reports the ConsentDenied event for the
        // device.
        if (!consentResult.Consent)
        {
            logger.LogInformation("User denied snapshot consent for frameId {FrameId}", consentResult.FrameId);
            lensMessageSender.SendUploadSnapshotResponse(new UploadSnapshotData
            {
                StatusCode = 403,
                Data = "Snapshot consent denied by user"
            }, consentResult.FrameId);
            lensMessageSender.SendRemoteSnapshotInfoMessage(new RemoteSnapshotInfoData
            {
                DeviceId = pendingRequest.DeviceId,
                StartTime = "",
                EndTime = "",
                SnapshotEvent = SnapshotEvent.ConsentDenied,
                RequestFrameId = consentResult.FrameId
            });
            return;
        }

        // Open a consent window so that subsequent requests do not prompt again.
        snapshotConsentWindowExpiry = DateTimeOffset.UtcNow.Add(snapshotConsentWindowDuration);
        var windowStartForEvent = snapshotConsentWindowExpiry.Value - snapshotConsentWindowDuration;
        logger.LogInformation(
            "Snapshot consent granted for frameId {FrameId}; consent window active until {Expiry}",
            consentResult.FrameId, snapshotConsentWindowExpiry.Value);
        lensMessageSender.SendRemoteSnapshotInfoMessage(new RemoteSnapshotInfoData
        {
            DeviceId = pendingRequest.DeviceId,
            StartTime = windowStartForEvent.ToString("o"),
            EndTime = snapshotConsentWindowExpiry.Value.ToString("o"),
            SnapshotEvent = SnapshotEvent.ConsentGranted,
            RequestFrameId = consentResult.FrameId
        });

        logger.LogInformation("Requesting screenshot from device [{DeviceId}]", pendingRequest.DeviceId);
        subscription.Publish(new DeviceSnapshotRequested
        {
            DeviceId = pendingRequest.DeviceId,
            FrameId = consentResult.FrameId,
            PresenterTracking = pendingRequest.PresenterTracking
        });
        await Task.CompletedTask;
    }

    private async Task HandleUpdateDeviceNameAsync(UpdateDeviceNameMessage message, CancellationToken cancellation)
    {
        // Needs both a mapped local id and a non-blank name. The rename is delegated through
        // DeviceNameUpdateRequested, and no response is sent to the cloud.
        var lensDeviceId = message.Payload.DeviceId;
        var deviceId = MapLensDeviceIdToDeviceId(lensDeviceId);
        var deviceName = message.Payload.DeviceName;

        if (string.IsNullOrWhiteSpace(deviceId))
        {
            logger.LogError("[HandleUpdateDeviceNameAsync] Cannot find local DeviceId for requested Lens DeviceId");
            return;
        }

        if (string.IsNullOrWhiteSpace(deviceName))
        {
            logger.LogError("[HandleUpdateDeviceNameAsync] No new name present for deviceId {deviceId}", deviceId);
            return;
        }

        logger.LogInformation("Requesting device name update for device [{deviceId}] to new name [{deviceName}]",
            deviceId, deviceName);
        subscription.Publish(new DeviceNameUpdateRequested {DeviceId = deviceId, NewName = deviceName});
        await Task.CompletedTask;
    }

    private async Task HandleDeviceSnapshotReceivedAsync(DeviceSnapshotReceived screenshotResult)
    {
        var lensDeviceId = MapDeviceIdToLensDeviceId(screenshotResult.DeviceId);

        // A missing setting or an empty value is answered with 500.
        if (screenshotResult.Setting == null || string.IsNullOrEmpty(screenshotResult.Setting.ValueString))
        {
            logger.LogError("Failed to retrieve snapshot for [{DeviceId}]", screenshotResult.DeviceId);
            lensMessageSender.SendUploadSnapshotResponse(new UploadSnapshotData
            {
                StatusCode = 500,
                Data = "Unable to retrieve Screenshot"
            }, screenshotResult.FrameId);
            return;
        }

        // The value must be Base64; invalid text makes Convert.FromBase64String throw
        // FormatException here.
        var screenshotBytes = Convert.FromBase64String(screenshotResult.Setting.ValueString);

        // The upper-cased lens id is the folder: lens id "ab12" gives
        // "AB12/ab12-deviceScreenshot.jpg". The response forwards the upload's status code and
        // data.
        var blobPath = lensDeviceId.ToUpper() + "/" + lensDeviceId + "-deviceScreenshot.jpg";
        logger.LogInformation("Uploading {screenshotLength} bytes of screenshot data for Lens Device [{lensDeviceId}]",
            screenshotBytes.Length, lensDeviceId);

        UploadDiagnosticsData result;
        using (var screenshotStream = new MemoryStream(screenshotBytes))
        {
            result = await lensDeviceClient.UploadLogFilesToBlobStorage(screenshotStream, blobPath,
                lensCommunicationTasksCancellationToken);
        }

        lensMessageSender.SendUploadSnapshotResponse(new UploadSnapshotData
        {
            StatusCode = result.StatusCode,
            Data = result.Data
        }, screenshotResult.FrameId);
    }

    private void HandleSystemInformationCollected(SystemInformationCollected
        systemInformationCollected)
    {
        // Caches system info for registration and device data. The application id becomes
        // roomDeviceId and the BIOS serial becomes the host PC id; then the first registration
        // gate is released.
        systemInformationData = systemInformationCollected
            .SystemInformation;
        logger.LogDebug("Received system information: {SystemInformation}",
            systemInformationData);
        roomDeviceId = systemInformationData.ApplicationId;
        hostPcDeviceId = systemInformationData.BiosSerialNumber;
        systemInformationReady.Set();
    }

    private void HandleNetworkInformationCollected(NetworkInformationCollected
        networkInformationCollected)
    {
        // Replaces the whole interface list and releases the second registration gate.
        networkInformationData = networkInformationCollected.Interfaces;
        networkInformationReady.Set();
    }

    private async Task HandlePublicIpAddressCollected(PublicIpAddressCollected collected)
    {
        devicePublicIp = collected.PublicIp;
        await UpdateDeviceTwinConnectivityAsync();
    }

    /// <summary>
    /// Called both when the public IP arrives and during the startup messages, so whichever happens
    /// last sends it. It does nothing until there is an IP and the sender is running; failures are
    /// only logged.
    /// </summary>
    private async Task UpdateDeviceTwinConnectivityAsync()
    {
        if (string.IsNullOrEmpty(devicePublicIp))
        {
            return;
        }

        if (!lensMessageSender.Running)
        {
            return;
        }

        try
        {
            var reportedProperties = new Microsoft.Azure.Devices.Shared.TwinCollection();
            // The reported property "pip" carries the public IP in the device twin.
            reportedProperties["pip"] = devicePublicIp;
            logger.LogInformation("Sending Public IP to device twin: {DevicePublicIp}", devicePublicIp);
            await lensMessageSender.UpdateDeviceTwinAsync(reportedProperties);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to send public IP to device twin");
        }
    }

    private void HandleSpeedTestInfo(SpeedTestInfo speedTestInfo)
    {
        // Speed test results go out tagged with roomDeviceId, mtrDeviceId and the product version
        // read from the system database.
        var productVersion = systemDatabase.GetProductVersion();
        lensMessageSender.SendSpeedTestInfo(new SpeedTestPayload
        {
            Value = new SpeedTestValue
            {
                EventTime = speedTestInfo.EndTime,
                EventData = new SpeedTestEventData
                {
                    DeviceId = roomDeviceId,
                    Metadata = new SpeedTestMetadata
                    {
                        Bandwidth = new SpeedTestBandwidth
                        {
                            EndTime = speedTestInfo.EndTime,
                            DownloadMbps = speedTestInfo.DownloadMbps,
                            UploadMbps = speedTestInfo.UploadMbps,
                            PingLatencyMs = speedTestInfo.PingLatencyMs,
                            PingLossPercent = speedTestInfo.PingLossPercent,
                            PingJitterMs = speedTestInfo.PingJitterMs
                        }
                    }
                },
                ProxyAgent = clientContextProvider.ProxyAgent,
                ProxyAgentVersion = productVersion,
                ProxyAgentId = mtrDeviceId
            }
        });
    }

    private void HandleDeviceAttached(DeviceAttached device)
    {
        using var perfLogger = new PerformanceLogger(logger, nameof(HandleDeviceAttached), LogLevel.Trace);
        // Attach is ignored for devices that are not online (or disabled with IncludeAllDevices)
        // or are not reportable.
        if (!DeviceStateIsOnline(device.Properties) || !IsDeviceSupportedByCloud(device.Properties))
        {
            return;
        }

        logger.LogTrace(
            "Received Device Attach/Updated event for device {SerialNumber} with DeviceState being {State}",
            device.Properties.SerialNumber, device.Properties.State.ToString());
        // The mappings are saved first, because parent recovery, parent linking and the entity
        // constructor all read lensDeviceIdToDeviceId.
        SaveMappingOfLensDeviceIdToDeviceId(device.Properties.LensDeviceId, device.Properties.DeviceId);
        SaveMappingOfLensDeviceIdToProductId(device.Properties.LensDeviceId, device.Properties.LensProductId);
        // If an earlier child named this device as its parent, that child is linked now; then this
        // device's own parent link is set or cached.
        RecoverOrphanedChildIfNeeded(device.Properties.DeviceId);
        UpdateParentDevice(device.Properties);

        var deviceInfoStateEntityData = new DeviceInfoStateEntityData(device.Properties, lensDeviceIdToDeviceId);
        devicesData.UpdateDevice(deviceInfoStateEntityData, "ADDED");

        HandlePeerDevices(device.Properties, deviceInfoStateEntityData, "CHANGED");

        // Room systems also request this device's settings, which come back through
        // DeviceSettingsRead.
        if (isRoomSystem && device.Properties != null)
        {
            subscription.Publish(new DeviceSettingsRequested {DeviceId = device.Properties.DeviceId});
        }
    }

    private void HandlePeerDevices(Utilities.DeviceData device, DeviceInfoStateEntityData deviceInfoStateEntityData, string updateType)
    {
        // Adds or updates a separate entity for a peer earbud. It copies the main device entity
        // under the earbud's lowercased serial, connects the earbud to the main device (connected
        // unless detached), copies any charge-case connection and sets the earbud state.
        if (device.PeerDevices?.Earbud == null)
        {
            return;
        }

        var connections = new List<Connection>
        {
            new Connection
            {
                From = device.PeerDevices.Earbud.GenesSerialNumber.ToLower(),
                To = deviceInfoStateEntityData.DeviceId,
                TargetEntityType = "device",
                Connected = device.PeerDevices.Earbud.DeviceState != DeviceState.Detached,
                Type = "peer"
            }
        };
            
        AddChargeCaseConnectionIfPresent(device, deviceInfoStateEntityData, connections);

        var earbudState = DetermineEarbudState(device);
        var earbudInfo = CreatePeerEarbudDeviceInfo(device, deviceInfoStateEntityData, connections, earbudState);
        devicesData.UpdateDevice(earbudInfo, updateType);
    }
    
    private static void AddChargeCaseConnectionIfPresent(Utilities.DeviceData device,
        DeviceInfoStateEntityData deviceInfoStateEntityData, List<Connection> connections)
    {
        // Reuses the main device's connection whose target matches the charge case serial ignoring
        // case, with its source switched to the earbud.
        if (device.PeerDevices?.ChargeCase == null)
        {
            return;
        }

        var parentChargeCaseConnection = deviceInfoStateEntityData.Connections.FirstOrDefault(c =>
            string.Equals(c.To, device.PeerDevices.ChargeCase.GenesSerialNumber,
                StringComparison.OrdinalIgnoreCase));

        if (parentChargeCaseConnection != null)
        {
            connections.Add(parentChargeCaseConnection with {
                From = device.PeerDevices?.Earbud?.GenesSerialNumber.ToLower()});
        }
    }

    private DeviceState DetermineEarbudState(Utilities.DeviceData device)
    {
        // Picks the left or right component state by the peer's side; missing data or any other
        // side gives Detached.
        if (device.MultiComponentState == null || device.PeerDevices?.Earbud == null)
        {
            return DeviceState.Detached;
        }

        return device.PeerDevices.EarbudSide switch
        {
            EarbudSide.Left => device.MultiComponentState.LeftEarbud,
            EarbudSide.Right => device.MultiComponentState.RightEarbud,
            _ => DeviceState.Detached
        };
    }

    private static DeviceInfoStateEntityData CreatePeerEarbudDeviceInfo(Utilities.DeviceData device,
        DeviceInfoStateEntityData deviceInfoStateEntityData, List<Connection> connections,
        DeviceState earbudState)
    {
        return deviceInfoStateEntityData with
        {
            DeviceId = device.PeerDevices?.Earbud?.GenesSerialNumber.ToLower(),
            DeviceSpecificInfo = deviceInfoStateEntityData.DeviceSpecificInfo with
            {
                GenesSerialNumber = device.PeerDevices?.Earbud?.GenesSerialNumber,
                TattooSerialNumber = device.PeerDevices?.Earbud?.TattooSerialNumber,
                FormFactor = GetPeerEarbudFormFactor(device)
            },
            State = earbudState,
            Connections = connections
        };
    }

    private static string GetPeerEarbudFormFactor(Utilities.DeviceData device)
    {
        // Uses the peer's side name. When that is empty it uses the side opposite the primary
        // earbud: primary Left gives Right, any other primary gives Left, and no primary gives an
        // empty string.
        var formFactor = device.PeerDevices?.EarbudSide.ToString() ?? string.Empty;
        if (!string.IsNullOrEmpty(formFactor))
        {
            return formFactor;
        }

        if (device.PrimaryEarbudSide.HasValue)
        {
            return device.PrimaryEarbudSide == EarbudSide.Left
                ? EarbudSide.Right.ToString()
                : EarbudSide.Left.ToString();
        }

        return string.Empty;
    }

    private void HandleDeviceUpdated(DeviceUpdated device)
    {
        if (!IsDeviceSupportedByCloud(device.Properties))
        {
            return;
        }

        // An online device first seen through an update, with neither mapping direction known,
        // gets its mapping saved here.
        if (DeviceStateIsOnline(device.Properties) &&
            string.IsNullOrEmpty(MapDeviceIdToLensDeviceId(device.Properties.DeviceId)) &&
            string.IsNullOrEmpty(MapLensDeviceIdToDeviceId(device.Properties.LensDeviceId)))
        {
            SaveMappingOfLensDeviceIdToDeviceId(device.Properties.LensDeviceId, device.Properties.DeviceId);
        }

        // Headset is in DFU mode, do not report it online.
        if (device.Properties.DfuMode)
        {
            // Entering DFU re-sends the stored entity once and marks the device. Further updates
            // are ignored until DfuMode clears, which removes the mark.
            if (!ongoingDfuDevicesMap.ContainsKey(device.Properties.LensDeviceId))
            {
                SendDeviceRemovedUpdateToCloud(device.Properties.LensDeviceId);
                ongoingDfuDevicesMap[device.Properties.LensDeviceId] = true;
            }

            return;
        }

        ongoingDfuDevicesMap.TryRemove(device.Properties.LensDeviceId, out _);
        
        RecoverOrphanedChildIfNeeded(device.Properties.DeviceId);
        UpdateParentDevice(device.Properties);

        var deviceInfoStateEntityData = new DeviceInfoStateEntityData(device.Properties, lensDeviceIdToDeviceId);
        devicesData.UpdateDevice(deviceInfoStateEntityData, "CHANGED");
        HandlePeerDevices(device.Properties, deviceInfoStateEntityData, "CHANGED");
    }

    private void RecoverOrphanedChildIfNeeded(string parentDeviceId)
    {
        // Consumes the cached orphan entry for this parent and links the child to it when both
        // have lens ids; the entry is removed even when the link cannot be made.
        if (string.IsNullOrWhiteSpace(parentDeviceId))
        {
            return;
        }

        var orphanedChildDeviceId = MapParentToOrphanedDeviceId(parentDeviceId);
        if (!string.IsNullOrWhiteSpace(orphanedChildDeviceId))
        {
            var orphanedChildLensDeviceId = MapDeviceIdToLensDeviceId(orphanedChildDeviceId);
            var parentLensDeviceId = MapDeviceIdToLensDeviceId(parentDeviceId);
            if (!string.IsNullOrWhiteSpace(orphanedChildLensDeviceId) &&
                !string.IsNullOrWhiteSpace(parentLensDeviceId))
            {
                logger.LogDebug("Fix orphaned Lens device {OrphanedDeviceId}, linking to parent {ParentDeviceId}",
                    orphanedChildLensDeviceId, parentLensDeviceId);
                devicesData.AddParent(orphanedChildLensDeviceId, parentLensDeviceId);
            }
        }
    }

    private void UpdateParentDevice(Utilities.DeviceData childProperties)
    {
        // With a known parent lens id and an existing parent entity, it links the child and any
        // peer earbud to the parent and re-sends the parent as CHANGED. An unknown parent id is
        // cached for RecoverOrphanedChildIfNeeded, and the child's parent link is removed.
        string childDeviceId = childProperties.LensDeviceId.ToLower();
        var parentDeviceId = MapDeviceIdToLensDeviceId(childProperties.ParentDeviceId);
        if (string.IsNullOrWhiteSpace(parentDeviceId))
        {
            if (!string.IsNullOrWhiteSpace(childProperties.ParentDeviceId))
            {
                logger.LogDebug(
                    "Orphaned lens device detected, caching ParentDeviceId {ParentDeviceId} and orphaned DeviceId {DeviceId}",
                    childProperties.ParentDeviceId, childProperties.DeviceId);
                SaveMappingOfParentToOrhpanedDeviceId(childProperties.ParentDeviceId, childProperties.DeviceId);
            }

            devicesData.RemoveParent(childDeviceId);
        }
        else if (devicesData.GetDevice(parentDeviceId) is { } parentDeviceInfoStateEntityData)
        {
            devicesData.AddParent(childProperties.LensDeviceId, parentDeviceId);

            if (childProperties.PeerDevices?.Earbud?.GenesSerialNumber.ToLower() is { } earbud)
            {
                devicesData.AddParent(earbud,parentDeviceId);
            }
            
            devicesData.UpdateDevice(parentDeviceInfoStateEntityData, "CHANGED");
        }
    }

    private void HandleDeviceDetached(DeviceDetached device)
    {
        // Detach sends the changed state but keeps the id mapping; only DeviceDeleted removes it.
        if (!IsDeviceSupportedByCloud(device.Properties))
        {
            return;
        }

        var deviceInfoStateEntityData = new DeviceInfoStateEntityData(device.Properties, lensDeviceIdToDeviceId);
        devicesData.UpdateDevice(deviceInfoStateEntityData, "CHANGED");

        HandlePeerDevices(device.Properties, deviceInfoStateEntityData, "CHANGED");
    }

    private void HandleDeviceDeleted(DeviceDeleted device)
    {
        // Deletion drops the lens id mapping and sends REMOVED; unmapped or unknown devices are
        // ignored.
        if (string.IsNullOrWhiteSpace(device.DeviceId))
        {
            return;
        }

        var lensDeviceId = MapDeviceIdToLensDeviceId(device.DeviceId);
        if (devicesData.GetDevice(lensDeviceId) is not { } deviceInfoStateEntityData)
        {
            return;
        }

        RemoveMappingOfLensDeviceIdToDeviceId(lensDeviceId);
        devicesData.UpdateDevice(deviceInfoStateEntityData, "REMOVED");
    }

    private void HandleOnboardingMethodSelected(
        MtrOnboardingMethodSelected incomingEvent)
    {
        // Stores and persists the chosen method, releases its gate and sends INIT so the reply can
        // start that method. Errors are published.
        try
        {
            mtrOnboarding = mtrOnboarding with {Status = incomingEvent.SelectedOnboardingMethod};
            database.Save("OnboardingStatus", mtrOnboarding.Status);
            onboardingMethodSelected.Set();
            SendInitRequest();
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Handle onboarding method selected failed");
            PublishErrorOccurred(ex.Message, ErrorCode.MtrOnboardedMethodSelectedHandlerFailed);
        }
    }

    private async Task HandleMtrOnboardingResetAsync(MtrOnboardingResetRequested incomingEvent)
    {
        logger.LogDebug(
            "HandleMtrOnboardingReset: RoomSystem: {IsRoomSystem} SkipUnregisterDevice: {SkipUnregisterDevice} lens message task running: {LensMessageTaskRunning}",
            isRoomSystem, incomingEvent.SkipUnregisterDevice, lensMessageTaskRunning);
        // Unregistration is tried only while the receive loop runs and the event does not skip it.
        // The 10-second token limits only the unregister send; errors are logged and the reset
        // goes on.
        if (lensMessageTaskRunning && !incomingEvent.SkipUnregisterDevice)
        {
            try
            {
                using var cancellation = new CancellationTokenSource();
                cancellation.CancelAfter(TimeSpan.FromSeconds(10));
                await devicePolicyRegistrationCoordinator.StopAsync();
                await lensMessageSender.SendUnregisterDeviceRequestAsync(roomDeviceId, cancellation.Token);
            }
            catch (Exception e)
            {
                logger.LogError(e, "Error sending device unregister message");
            }
        }

        // A room onboarded by pin waits for the cloud: it marks the pending unregistration and
        // sends INIT, and HandleInitMessageAsync resets once a reply says not onboarded. Every
        // other case resets right away.
        if (!isRoomSystem ||
            mtrOnboarding.Status != MtrOnboarding.OnboardedWithPinCode)
        {
            ResetOnboardingStatus();
        }
        else
        {
            waitingOnUnregistration = true;
            SendInitRequest();
        }
    }

    private void ResetLensMessaging()
    {
        tasksTracker.Add(Task.Run(async () =>
        {
            try
            {
                // Triggered by the sender's ReRegisterNeeded. With a tenant token it defers during
                // a cloud outage; otherwise it first tries a forced JWT refresh and stops there on
                // success.
                var hasValidTenantToken = lensRegisterAndConnectArgs != null &&
                                          !string.IsNullOrEmpty(lensRegisterAndConnectArgs.TenantToken);

                if (hasValidTenantToken && lensRegisterAndConnectArgs != null)
                {
                    if (cloudNetworkService != null && !cloudNetworkService.IsCloudAvailable)
                    {
                        logger.LogInformation(
                            "[NetworkResiliency] Loginless mode reset deferred during cloud outage - will auto-retry when cloud available");
                        return;
                    }

                    try
                    {
                        logger.LogWarning(
                            "[NetworkResiliency] Unauthorized error detected - attempting JWT refresh via GetJWT before full re-registration...");
                        await lensAuthLoginless.GetJWTForTenantTokenAsync(
                            lensRegisterAndConnectArgs.TenantToken,
                            lensCommunicationTasksCancellationToken,
                            forceRefresh: true);

                        logger.LogInformation(
                            "[NetworkResiliency] JWT token refreshed successfully. Skipping full re-registration.");
                        return;
                    }
                    catch (Exception ex)
                    {
                        logger.LogError(ex,
                            "[NetworkResiliency] Failed to refresh JWT token with cloud available. Proceeding with full re-registration.");
                    }
                }

                // Without a tenant token during an outage, it waits up to
                // ManualLoginResetCloudRecoveryTimeoutMinutes (5 when options are missing).
                // Recovery within that time skips the reset.
                if (!hasValidTenantToken && cloudNetworkService != null && !cloudNetworkService.IsCloudAvailable)
                {
                    logger.LogInformation(
                        "[NetworkResiliency] Manual login mode reset triggered during cloud outage - deferring reset until cloud recovers");
                    var maxWait = TimeSpan.FromMinutes(lensOptions?.ManualLoginResetCloudRecoveryTimeoutMinutes ?? 5);
                    var cloudRecovered = await cloudNetworkService.WaitForAvailabilityAsync(
                        maxWait,
                        lensCommunicationTasksCancellationToken);

                    if (cloudRecovered)
                    {
                        logger.LogInformation(
                            "[NetworkResiliency] Cloud recovered - skipping full reset to allow Lens Desktop token refresh");
                        return;
                    }

                    logger.LogWarning(
                        "[NetworkResiliency] Cloud still unavailable after timeout - proceeding with reset");
                }

                // Full reset. The arguments are cleared first so no retry path reconnects with
                // them; then tasks and sender stop, device data, assigned hub and gates are reset,
                // the IoT link is disconnected, and rooms register again from the stored token.
                lensRegisterAndConnectArgs = null;
                await CancelLensCommunicationTasksAsync();
                await lensMessageSender.StopAsync();
                subscription.Publish(new LensCloudRegistrationTerminated());
                devicesData.Reset();
                database.Delete("AssignedHub");
                onboardingMethodSelected.Reset();
                mtrDeviceOnboarded.Reset();
                initResponseReceived.Reset();
                ChangeIotConnectionStatus(IotConnectionState.Disconnected);
                await lensMessager.DisconnectIoTAsync(true);
                if (isRoomSystem)
                {
                    RoomSystemLensRegisterAndConnect();
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Lens messaging reset failed");
                PublishErrorOccurred("Lens messaging reset failed: " + ex.Message, ErrorCode.MtrOnboardingResetFailed);
            }
        }));
    }

    private void ResetOnboardingStatus()
    {
        logger.LogDebug("ResetOnboardingStatus: roomSystem: {IsRoomSystem}", isRoomSystem);
        tasksTracker.Add(Task.Run(async () =>
        {
            // A zero timeout means that a reset requested while another runs is dropped, not
            // queued.
            if (await resetInProgressSemaphore.WaitAsync(0))
            {
                try
                {
                    // Like ResetLensMessaging, but it also resets the device client, forgets the
                    // tenant and restarts onboarding from Unselected. The status change rethrows
                    // on failure, so the catch publishes it.
                    await CancelLensCommunicationTasksAsync();
                    await lensMessageSender.StopAsync();
                    subscription.Publish(new LensCloudRegistrationTerminated());
                    devicesData.Reset();
                    await lensDeviceClient.ResetAsync();
                    database.Delete("TenantId");
                    database.Delete("AssignedHub");
                    onboardingMethodSelected.Reset();
                    mtrDeviceOnboarded.Reset();
                    initResponseReceived.Reset();
                    mtrOnboarding = new MtrOnboardingStatusChanged();
                    ChangeOnboardingStatus(MtrOnboarding.Unselected, false);
                    if (isRoomSystem)
                    {
                        RoomSystemLensRegisterAndConnect();
                    }
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, "Onboarding reset failed");
                    PublishErrorOccurred("Onboarding reset failed: " + ex.Message, ErrorCode.MtrOnboardingResetFailed);
                }
                finally
                {
                    resetInProgressSemaphore.Release();
                }
            }
        }));
    }

    private bool DeviceStateIsOnline(Utilities.DeviceData deviceProperties)
    {
        // Operator precedence makes this (not in DFU and Online) or (IncludeAllDevices and
        // Disabled).
        return !deviceProperties.DfuMode && deviceProperties.State == DeviceState.Online ||
               clientContextProvider.IncludeAllDevices && deviceProperties.State == DeviceState.Disabled;
    }

    private void HandleOnboardingVerification(MtrOnboardingVerificationRequested incomingEvent)
    {
        SendInitRequest();
    }

    private void CancelLensCommunicationTasks(bool withoutRegistration = false)
    {
        // The synchronous variant is used inside LensRegisterAndConnect, whose caller already
        // holds lensCommunicationTasksSemaphore; the async variant takes the semaphore itself. The
        // waits block, and task exceptions are logged at trace level only.
        lensCommunicationTasksCancellation.Cancel();
        if (!withoutRegistration)
        {
            WaitTaskSafely(lensRegistrationTask, "Lens registration task");
        }

        WaitTaskSafely(lensMessagesSendingTask, "Lens device messages task");
        WaitTaskSafely(lensMessagesReceivingTask, "Lens incoming messages task");
        // Pending consent requests and the consent window do not survive a restart of messaging.
        DrainPendingSnapshotRequests();
        lensCommunicationTasksCancellation.Dispose();

        // The new source is linked to graceful shutdown, and the token field is replaced so that
        // tasks started later observe it.
        lensCommunicationTasksCancellation =
            CancellationTokenSource.CreateLinkedTokenSource(gracefulShutdownToken);
        lensCommunicationTasksCancellationToken = lensCommunicationTasksCancellation.Token;
        lensMessageTaskRunning = false;
    }

    private async Task CancelLensCommunicationTasksAsync(bool withoutRegistration = false)
    {
        // Waits for any restart in LensRegisterAndConnect to finish before cancelling, and
        // releases the semaphore only after the new token is in place.
        await lensCommunicationTasksSemaphore.WaitAsync();
        lensCommunicationTasksCancellation.Cancel();
        if (!withoutRegistration)
        {
            await WaitTaskSafelyAsync(lensRegistrationTask, "Lens registration task");
        }

        await WaitTaskSafelyAsync(lensMessagesSendingTask, "Lens device messages task");
        await WaitTaskSafelyAsync(lensMessagesReceivingTask, "Lens incoming messages task");
        DrainPendingSnapshotRequests();
        lensCommunicationTasksCancellation.Dispose();

        lensCommunicationTasksCancellation =
            CancellationTokenSource.CreateLinkedTokenSource(gracefulShutdownToken);
        lensCommunicationTasksCancellationToken = lensCommunicationTasksCancellation.Token;
        lensMessageTaskRunning = false;
        lensCommunicationTasksSemaphore.Release();
    }

    private void DrainPendingSnapshotRequests()
    {
        pendingSnapshotRequests.Clear();
        snapshotConsentWindowExpiry = null;
    }

    private void WaitTaskSafely(Task task, string taskDescription)
    {
        // Exceptions from the waited task, cancellations included, are logged at trace level and
        // not rethrown.
        try
        {
            task.Wait();
        }
        catch (Exception e)
        {
            logger.LogTrace(e, "Exception when waiting for {TaskDescription}", taskDescription);
        }
    }
    
    private async Task WaitTaskSafelyAsync(Task task, string taskDescription)
    {
        try
        {
            await task;
        }
        catch (Exception e)
        {
            logger.LogTrace(e, "Exception when waiting for {TaskDescription}", taskDescription);
        }
    }

    private void SendDeviceInfoStateMessage()
    {
        // Full list of all known entities, sent once when the sending loop starts.
        lensMessageSender.SendDeviceInfoStateMessage(new DeviceInfoStateData
        {
            Entities = devicesData.DeviceInfoStateData
        });
    }

    private void SendNetworkInfoMessage()
    {
        // Copies each collected interface field by field. Select is lazy, so the projection runs
        // wherever Interfaces is enumerated.
        var interfaces = networkInformationData.Select(d =>
            new NetworkInfoInterfaceData
            {
                ConnectionMode = d.ConnectionMode,
                ConnectionSpeed = d.ConnectionSpeed,
                ConnectionType = d.ConnectionType,
                DnsPrimaryAddress = d.DnsPrimaryAddress,
                DnsAlternativeAddress = d.DnsAlternativeAddress,
                DnsDomain = d.DnsDomain,
                Ipv4AddressSource = d.Ipv4AddressSource,
                Ipv4Address = d.Ipv4Address,
                Ipv4Gateway = d.Ipv4Gateway,
                Ipv4Subnet = d.Ipv4Subnet,
                Ipv4Vlan = d.Ipv4Vlan,
                Ipv6AddressSource = d.Ipv6AddressSource,
                Ipv6GlobalAddress = d.Ipv6GlobalAddress,
                Ipv6LinkLocalAddress = d.Ipv6LinkLocalAddress,
                Ipv6ULA = d.Ipv6ULA,
                Status802 = d.Status802,
                EapMethod = d.EapMethod,
                NtpServer = d.NtpServer
            });

        lensMessageSender.SendNetworkInfoMessage(new NetworkInfoData {Interfaces = interfaces});
    }

    private void ReadMtrOnboardingStatusFromDatabase()
    {
        try
        {
            // A stored Unselected is read back as PinCodeSelected. If reading fails, Unselected is
            // saved, and a failure of that save is published. Any status other than Unselected
            // then releases onboardingMethodSelected.
            var status = database.Read<MtrOnboarding>("OnboardingStatus");
            mtrOnboarding = mtrOnboarding with
            {
                Status = status == MtrOnboarding.Unselected ? MtrOnboarding.PinCodeSelected : status,
                TenantId = database.Read("TenantId")
            };
        }
        catch
        {
            try
            {
                mtrOnboarding = mtrOnboarding with {Status = MtrOnboarding.Unselected};
                database.Save("OnboardingStatus", MtrOnboarding.Unselected);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Change Onboarding Status failed");
                PublishErrorOccurred(ex.Message, ErrorCode.MtrOnboardingStatusReadingFailed);
            }
        }

        if (mtrOnboarding.Status != MtrOnboarding.Unselected)
        {
            onboardingMethodSelected.Set();
        }
    }

    private void ChangeOnboardingStatus(MtrOnboarding newStatus, bool publishErrorOccurredOnError = true)
    {
        // With publishErrorOccurredOnError false, the exception is rethrown to the caller instead
        // of being published.
        try
        {
            mtrOnboarding = mtrOnboarding with {Status = newStatus};
            database.Save("OnboardingStatus", newStatus);
            subscription.Publish(mtrOnboarding);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Change Onboarding Status failed");
            if (publishErrorOccurredOnError)
            {
                PublishErrorOccurred(ex.Message, ErrorCode.MtrOnboardingStatusChangingFailed);
            }
            else
            {
                throw;
            }
        }
    }

    private void ChangeIotConnectionStatus(IotConnectionState connectionStatus)
    {
        try
        {
            // Publishes the whole onboarding record with the new IoT state; failures are only
            // logged.
            mtrOnboarding = mtrOnboarding with {IotConnectionState = connectionStatus};
            subscription.Publish(mtrOnboarding);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Change Iot Connection Status failed, connected {Connected}", connectionStatus);
        }
    }

    private void PublishErrorOccurred(string message, ErrorCode code)
    {
        subscription.Publish(new ErrorOccurred
        {
            Source = ErrorSource.LensMessaging,
            Message = message,
            Code = code
        });
    }

    private MtrOnboarding MapOnboardedStatus(MtrOnboarding lastStatus)
    {
        // Any pin-code step, or already onboarded, maps to OnboardedWithPinCode; every other
        // status maps to Unselected.
        return lastStatus switch
        {
            MtrOnboarding.PinCodeSelected => MtrOnboarding.OnboardedWithPinCode,
            MtrOnboarding.PinCodeReceived => MtrOnboarding.OnboardedWithPinCode,
            MtrOnboarding.OnboardedWithPinCode => MtrOnboarding.OnboardedWithPinCode,
            _ => MtrOnboarding.Unselected
        };
    }

    private void HandleDeviceSettingsRead(DeviceSettingsRead settingList)
    {
        // A full list replaces whatever is cached for the lens id and is flagged as full. Empty
        // lists and lists without a lens id are ignored.
        if (!settingList.Settings.Any() || string.IsNullOrEmpty(settingList.LensDeviceId))
        {
            return;
        }

        logger.LogTrace("Settings list received for device with lens device ID: {LensDeviceId}",
            settingList.LensDeviceId);
        cachedDeviceSettings[settingList.LensDeviceId] = new CachedSetting
        {
            DeviceId = settingList.DeviceId, Settings = settingList.Settings, IsFullSettings = true
        };
    }

    private void HandleSettingValueUpdated(DeviceSettingValueRead settingRead)
    {
        var lensDeviceId = MapDeviceIdToLensDeviceId(settingRead.DeviceId);
        if (string.IsNullOrWhiteSpace(lensDeviceId) || settingRead.Setting.Meta == null)
        {
            return;
        }

        logger.LogTrace(
            "Setting {SettingName} updated for device with lens device ID: {LensDeviceId}. Sending Zoo Entity Update",
            settingRead.Setting.Name, lensDeviceId);
        // Single-setting updates merge into the cached entry: the new setting first, then the old
        // settings with other names. Cached [A, B] plus a new B' gives [B', A], flagged as not
        // full even if the old entry was full.
        cachedDeviceSettings.AddOrUpdate(lensDeviceId,
            new CachedSetting
            {
                DeviceId = settingRead.DeviceId,
                Settings = new List<Setting> {settingRead.Setting}.ToImmutableList(),
                IsFullSettings = false
            },
            (oldDeviceId, oldValue) =>
            {
                var newDeviceSettings = new CachedSetting
                {
                    DeviceId = settingRead.DeviceId
                };
                var newSettings = new List<Setting>() {settingRead.Setting};
                newSettings.AddRange(
                    oldValue.Settings.Where(s => s.Name != settingRead.Setting.Name));
                newDeviceSettings = newDeviceSettings with {Settings = [..newSettings], IsFullSettings = false};
                return newDeviceSettings;
            });
    }

    private void SaveMappingOfLensDeviceIdToDeviceId(string lensDeviceId, string deviceId)
    {
        // Keys are lowercased on write, matching the lowercasing in the lookup helpers.
        lensDeviceIdToDeviceId[lensDeviceId.ToLower()] = deviceId;
    }

    private void SaveMappingOfLensDeviceIdToProductId(string lensDeviceId, string lensProductId)
    {
        lensDeviceIdToProductId[lensDeviceId.ToLower()] = lensProductId;
    }

    private void SaveMappingOfParentToOrhpanedDeviceId(string parentdDeviceId, string childDeviceId)
    {
        // Keyed by the parent's local id, with the child's local id as value. A later child naming
        // the same unmapped parent overwrites the earlier entry.
        orphanedChildToParentDeviceId[parentdDeviceId] = childDeviceId;
    }

    private bool RemoveMappingOfLensDeviceIdToDeviceId(string lensDeviceId)
    {
        return lensDeviceIdToDeviceId.TryRemove(lensDeviceId.ToLower(), out _);
    }

    private string MapLensDeviceIdToDeviceId(string lensDeviceId)
    {
        // Unknown ids give an empty string instead of null.
        return !lensDeviceIdToDeviceId.TryGetValue(lensDeviceId.ToLower(), out var deviceId)
            ? string.Empty
            : deviceId;
    }

    private string MapLensDeviceIdToProductId(string lensDeviceId)
    {
        return !lensDeviceIdToProductId.TryGetValue(lensDeviceId.ToLower(), out var productId)
            ? string.Empty
            : productId;
    }

    private string MapDeviceIdToLensDeviceId(string deviceId)
    {
        // Reverse lookup by scanning every pair. It returns the first lowercased lens id whose
        // local id matches exactly, or an empty string.
        return lensDeviceIdToDeviceId
            .FirstOrDefault(mapping => mapping.Value == deviceId, new KeyValuePair<string, string>(string.Empty, string.Empty))
            .Key;
    }

    private string MapParentToOrphanedDeviceId(string parentDeviceId)
    {
        // Removes the entry while reading it, so each orphan is recovered at most once.
        return orphanedChildToParentDeviceId.TryRemove(parentDeviceId, out var orphanedDeviceId)
            ? orphanedDeviceId
            : string.Empty;
    }

    private async Task HandleUnregisterDeviceResponseAsync(UniversalLensMessage message, CancellationToken cancellation)
    {
        // The unregister reply is only logged.
        logger.LogInformation("HandleUnregisterDeviceResponseAsync: frameId: {FrameId}",
            message.FrameId);
        await Task.CompletedTask;
    }

    private async Task HandleC10CommandAsync(LensDeviceC10PolicyMessage policyMessage,
        CancellationToken cancellation)
    {
        try
        {
            // Applies the policy's telemetry settings, forwards the policy on the bus, then
            // acknowledges the frame. Any failure is logged, and no acknowledgement is sent.
            logger.LogDebug("Processing C10 policy command: {Policy}", policyMessage.Payload);

            var devicePolicyUpdateReceived = new DevicePolicyUpdateReceived
            {
                Policy = policyMessage.Payload
            };
            deviceSettingsProcessor.ProcessTelemetrySettings(devicePolicyUpdateReceived);
            subscription.Publish(devicePolicyUpdateReceived);
            lensMessageSender.SendC10MessageResponse(policyMessage);
            logger.LogDebug("C10 policy command response sent for frame: {FrameId}", policyMessage.FrameId);
            await Task.CompletedTask;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to process C10 policy message");
        }
    }

    private async Task HandlePushDevicePolicyCapabilitiesResponseAsync(
        IncomingLensMessage pushDevicePolicyResponse, CancellationToken cancellation)
    {
        // A frame id that is not a GUID makes Guid.Parse throw before the coordinator sees the
        // status code.
        var frameId = Guid.Parse(pushDevicePolicyResponse.FrameId);
        var responseCode = pushDevicePolicyResponse.Status.Code;
        devicePolicyRegistrationCoordinator.HandleLensCloudResponse(frameId, responseCode);
        await Task.CompletedTask;
    }

    private void HandleAvailableNewerDfuResponse(
        DeviceDFUStatusResponse deviceDfuStatusResponse)
    {
        // && binds tighter than ||, so a newer version counts as available when NewestConcurrent
        // is present, or when VersionTooOld and VersionNotAvailable are both present. Only that
        // case updates device data.
        var isNewerDfuAvailable = deviceDfuStatusResponse.Statuses.Contains(DFUWarning.NewestConcurrent) ||
                                  deviceDfuStatusResponse.Statuses.Contains(DFUWarning.VersionTooOld) &&
                                  deviceDfuStatusResponse.Statuses.Contains(DFUWarning.VersionNotAvailable);

        if (!isNewerDfuAvailable)
        {
            return;
        }

        var lensDeviceId =
            MapDeviceIdToLensDeviceId(deviceDfuStatusResponse.DeviceId);

        devicesData.TryUpdateConnectedDeviceDfuInformation(lensDeviceId, isNewerDfuAvailable,
            deviceDfuStatusResponse.Version);
    }

    private void HandleDfuStatusReceivedEvent(DfuStatusChanged incomingDfuMsg)
    {
        // Only the Executed state is forwarded. The failure reason is the failed-to-start status
        // if set, else the in-process failure, else null.
        if (incomingDfuMsg.ScheduleStatus != LensServiceApi.Messages.DfuStatus.Executed)
        {
            return; //Status update only evaluate final state
        }

        var lensDeviceId = incomingDfuMsg.LensDeviceId;
        if (string.IsNullOrEmpty(lensDeviceId))
        {
            return;
        }

        var dfuFailedReason = incomingDfuMsg.FailedToStartStatus?.ToString() ??
                              incomingDfuMsg.DfuFailedInProcessStatus?.ToString();
        var dfuMessage = new DfuStatusUpdateMessage
        {
            Pid = incomingDfuMsg.LensProductId,
            DeviceId = lensDeviceId,
            ArchiveFile = incomingDfuMsg.ArchiveFile,
            SubFile = string.Empty,
            FailureReason = dfuFailedReason,
            PercentageComplete = incomingDfuMsg.Progress
        };
        lensMessageSender.SendDfuStatusUpdateMessage(dfuMessage);
    }

    private async Task HandleGetJWTForTenantTokenAsync(GetJWTForTenantTokenRequested request)
    {
        logger.LogDebug("HandleGetJWTForTenantToken {Request}", request);
        // Always answers on the bus, with the JWT on success or the exception message on failure;
        // the refresh is not forced on this path.
        try
        {
            var jwt = await lensAuthLoginless.GetJWTForTenantTokenAsync(request.TenantToken,
                lensCommunicationTasksCancellationToken, false);

            subscription.Publish(new GetJWTForTenantTokenResponse
            {
                TenantToken = request.TenantToken, JWT = jwt
            });
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error while handling GetJWTForTenantToken {Request}", request);
            subscription.Publish(new GetJWTForTenantTokenResponse
            {
                TenantToken = request.TenantToken, ErrorMessage = ex.Message
            });
        }
    }

    private void HandleRegisterEndUserApplicationRequested(RegisterEndUserApplicationRequested request)
    {
        logger.LogDebug("HandleRegisterEndUserApplicationRequested {Request}", request);
        // End-user JWT registration forces a new registration under the requested application id.
        var message = new LensRegisterAndConnectArgs()
        {
            UserJWT = request.JWT,
            ClientVersion = request.ProxyAgentVersion,
            UserSubject = request.UserSubject,
            ForceLensRegister = true,
            ApplicationId = request.ApplicationId
        };
        LensRegisterAndConnect(message);
    }

    private void HandleRegisterEndUserApplicationWithTenantTokenRequested(
        RegisterEndUserApplicationWithTenantTokenRequested request)
    {
        logger.LogDebug("HandleRegisterEndUserApplicationWithTenantTokenRequested {Request}", request);
        // Desktop loginless registration with a tenant token, also forced; the user details feed
        // the user info lookup.
        var message = new LensRegisterAndConnectArgs()
        {
            UserJWT = null,
            TenantToken = request.TenantToken,
            ClientVersion = request.ProxyAgentVersion,
            UserSubject = null,
            Mail = request.Mail,
            UserName = request.UserName,
            FullName = request.FullName,
            ForceLensRegister = true,
            ApplicationId = request.ApplicationId
        };
        LensRegisterAndConnect(message);
    }

    private void PublishingLoggedInUser(string tenantId, string jwtToken, string tenantToken)
    {
        // Publishes only with a tenant and at least one of the JWT or the tenant token.
        if (string.IsNullOrEmpty(tenantId))
        {
            return;
        }

        if (string.IsNullOrEmpty(jwtToken) && string.IsNullOrEmpty(tenantToken))
        {
            return;
        }

        subscription.Publish(new UserLoggedIn(){TenantId = tenantId, JwtToken = jwtToken, TenantToken = tenantToken});
    }

    private void HandleDevicesEnumerated(DevicesEnumerated devicesEnumerated)
    {
        using var perfLogger = new PerformanceLogger(logger, nameof(HandleDevicesEnumerated), LogLevel.Trace);
        // Devices without a lens id are dropped. Attached ones are mapped; all remaining ones go
        // to device data.
        var allDevices = devicesEnumerated with
        {
            DevicesProperties = devicesEnumerated.DevicesProperties
                .Where(x => !string.IsNullOrEmpty(x.LensDeviceId))
                .ToImmutableList()
        };

        foreach (var device in allDevices.DevicesProperties.Where(x => x.Attached))
        {
            lensDeviceIdToDeviceId[device.LensDeviceId.ToLower()] = device.DeviceId;
        }

        devicesData.AddEnumeratedDevices(allDevices);
    }

    private bool PinCodeOnboardingPath()
    {
        return MtrOnboardingUtilities.IsPinCodeOnboardingPath(mtrOnboarding.Status);
    }

    private bool Onboarded()
    {
        return mtrOnboarding.Status == MtrOnboarding.OnboardedWithPinCode;
    }

    public void PublishDfuScheduleWhenNoPolicyInPlace(string lensDeviceId)
    {
        // Coordinator callback for a device with no policy. It schedules a software-update DFU
        // that rechecks daily and is not due yet; removed or offline devices are logged and
        // skipped.
        lensDeviceIdToDeviceId.TryGetValue(lensDeviceId.ToLower(), out var deviceId);
        if (string.IsNullOrWhiteSpace(deviceId))
        {
            logger.LogDebug(
                "Device with lensDeviceId {LensDeviceId} is removed or not online at this moment. Failed to handle 204 policy response. Aborting.",
                lensDeviceId);
            return;
        }

        subscription.Publish(new ScheduleDfuRequested
        {
            Id = Guid.NewGuid(),
            DfuType = LensServiceApi.Messages.DfuExecutionType.SoftwareUpdate,
            DeviceId = deviceId,
            PolicyRequested = true,
            RecheckEveryDay = true,
            IsTimeToExecuteDfu = false
        });
    }

    private void HandleSystemResumed(MachineHasResumedFromSleep resumed)
    {
        logger.LogInformation("System resumed from sleep");
        // Sleep and resume only flip the connection state in device data.
        devicesData.ChangeConnectionState(true);
    }

    private void HandleSystemSleeper(MachineIsAboutToGoToSleep sleeper)
    {
        logger.LogInformation("System is going to sleep {ServiceName}", ServiceName);
        devicesData.ChangeConnectionState(false);
    }

    private void HandleDfuAutomaticUpdateSettingsChanged(DfuAutomaticUpdateSettingsChanged incomingEvent)
    {
        logger.LogInformation("{Method}: {Event}", nameof(HandleDfuAutomaticUpdateSettingsChanged), incomingEvent);
        TimeSpan timeConfigured;
        try
        {
            // The start time must parse as a TimeSpan such as "02:00"; anything else falls back to
            // 1 AM.
            timeConfigured = TimeSpan.Parse(incomingEvent.StartTime);
        }
        catch (Exception)
        {
            logger.LogError("Invalid start time format. Defaulting to 1 AM.");
            timeConfigured = TimeSpan.FromHours(1);
        }

        TimeSpan policyCheckSchedule =
            timeConfigured - TimeSpan.FromMinutes(5); // Check policy 5 minutes before the scheduled time

        TimeSpan now = DateTime.Now.TimeOfDay;
        TimeSpan period = TimeSpan.FromHours(4);
        TimeSpan checkTimespan = policyCheckSchedule;

        // Steps forward in four-hour periods from five minutes before the start until reaching
        // now. With start 02:00 and now 10:30 the steps are 01:55, 05:55, 09:55, 13:55, so the
        // first check is in 3h25m and then every four hours. A step past midnight is logged as the
        // next day.
        while (checkTimespan < now)
        {
            checkTimespan += period;
        }

        TimeSpan delay = checkTimespan - now;

        // Disposing the old timer drops its schedule before the new one is created.
        policyCheckTimer?.Dispose();
        logger.LogInformation("{Method}: Scheduling device policy check at: {CheckTimeInUTC}",
            nameof(HandleDfuAutomaticUpdateSettingsChanged),
            (DateTime.Today.Add(checkTimespan).ToUniversalTime()).ToString("O"));
        policyCheckTimer = new Timer(AskForPoliciesWhenUpdateWindowIsClose, null,
            delay, period);
    }

    private void AskForPoliciesWhenUpdateWindowIsClose(object _)
    {
        // Runs as a timer callback on a pool thread, so every exception is caught here. Policies
        // are requested only while registered.
        try
        {
            var connectedDevices = devicesData.GetApplicationAndConnectedDevices();
            logger.LogTrace("Registered: {IsRegistered} devices: {Devices}", lensMessager.IsLensRegistered,
                string.Join(",", connectedDevices.Select(d => d.DeviceId)));

            if (!lensMessager.IsLensRegistered)
            {
                return;
            }

            logger.LogInformation("Update window is close, asking for policies for connected devices");
            devicePolicyRegistrationCoordinator.StartRegistration(lensDeviceIdToDeviceId, connectedDevices);
        }
        catch (Exception e)
        {
            logger.LogError(e, "Error while asking for policies");
        }
    }

    private void HandleCallConnectionProcessed(CallConnectionProcessed callConnectionProcessed)
    {
        // This and the following telemetry handlers pass bus events unchanged to the sender.
        lensMessageSender.SendCallConnectionMessage(callConnectionProcessed);
    }

    private void HandleCallCdrInfoProcessed(CallCdrInfoProcessed callCdrInfoProcessed)
    {
        lensMessageSender.SendCallCdrInfoMessage(callCdrInfoProcessed);
    }

    private void HandleAcousticIncidentEventBatch(AcousticIncidentEventBatch acousticIncidentEventBatch)
    {
        lensMessageSender.SendAcousticIncidentBatchMessage(acousticIncidentEventBatch);
    }

    private void HandleConversationAnalyticsEventBatch(ConversationAnalyticsEventBatch conversationAnalyticsEventBatch)
    {
        lensMessageSender.SendConversationAnalyticsBatchMessage(conversationAnalyticsEventBatch);
    }

    private void HandleLinkQualityEventBatch(LinkQualityEventBatch linkQualityEventBatch)
    {
        lensMessageSender.SendLinkQualityBatchMessage(linkQualityEventBatch);
    }

    private void HandleTwaEventBatch(TwaEventBatch twaEventBatch)
    {
        lensMessageSender.SendTwaBatchMessage(twaEventBatch);
    }

    private void HandleApplicationSettingsUpdated(ApplicationSettingsUpdated updated)
    {
        // Merges by reflection: each public property of the update with a matching name is copied
        // into the cache unless its value is null or an empty string. With cached StartTime
        // "01:00" and an update whose StartTime is "", "01:00" is kept. Processing waits until
        // mtrDeviceId is known.
        logger.LogDebug("Handling application settings updated for {MtrDeviceId}: {Updated}", mtrDeviceId, updated);
        var cachedProps = cachedApplicationSettings.GetType().GetProperties();
        var updatedProps = updated.GetType().GetProperties();
        for (int i = 0; i < cachedProps.Length; i++)
        {
            var cachedProp = cachedProps[i];
            var updatedProp = updatedProps.FirstOrDefault(p => p.Name == cachedProp.Name);
            if (updatedProp != null)
            {
                var updatedValue = updatedProp.GetValue(updated);
                var cachedValue = cachedProp.GetValue(cachedApplicationSettings);
                if(updatedValue != null && (updatedValue is not string str || !string.IsNullOrEmpty(str)))
                    cachedProp.SetValue(cachedApplicationSettings, updatedValue);
            }
        }

        if (!string.IsNullOrEmpty(mtrDeviceId))
        {
            deviceSettingsProcessor.ProcessAppSettings(mtrDeviceId, cachedApplicationSettings);
        }
    }

    private void HandleDeviceSoftwareSettingsUpdated(DeviceSoftwareSettingsUpdated updated)
    {
        deviceSettingsProcessor.ProcessDeviceSoftwareSettings(mtrDeviceId, updated);
    }

    private void HandleUncachedAppSettingsUpdated(AppSettingsUpdatedEvent updated)
    {
        // Unlike ApplicationSettingsUpdated, this event bypasses the merge cache.
        deviceSettingsProcessor.ProcessAppSettings(mtrDeviceId, updated);
    }

    private void HandleDeviceFaceTrackingUpdated(DeviceFaceTrackingUpdated updated)
    {
        lensMessageSender.SendFaceTrackingInfoMessage(updated);
    }

    private void HandleMtrUserDisplayNameSetting(Setting setting)
    {
        // Releases WaitForMtrDisplayName. A null value stores an empty name but still releases the
        // gate.
        if (setting?.Name == "MTRUserDisplayName")
        {
            mtrUserDisplayName = setting.ValueString ?? string.Empty;
            mtrUserDisplayReceived.Set();
        }
    }

    private void HandleSnapshotEnabledSetting(Setting setting)
    {
        // A missing bool value turns snapshots off.
        if (setting?.Name == "SnapshotEnabled")
            snapshotEnabled = setting.ValueBool ?? false;
    }

    private void HandleMtrSettingValueRead(MtrSettingValueRead mtrSettingValueRead)
    {
        // The display name and snapshot flag are captured even before mtrDeviceId exists; only the
        // processing below needs the id. Single values never count as a first full read.
        HandleMtrUserDisplayNameSetting(mtrSettingValueRead.Setting);
        HandleSnapshotEnabledSetting(mtrSettingValueRead.Setting);

        if (string.IsNullOrWhiteSpace(mtrDeviceId))
        {
            return;
        }

        deviceSettingsProcessor.ProcessMtrSettings(mtrDeviceId,
            new MtrSettingsRead
            {
                Settings = ImmutableList.Create(mtrSettingValueRead.Setting)
            }, false);
    }

    private void HandleMtrSettingsRead(MtrSettingsRead mtrSettingsRead)
    {
        foreach (var setting in mtrSettingsRead.Settings)
        {
            HandleMtrUserDisplayNameSetting(setting);
            HandleSnapshotEnabledSetting(setting);
        }

        if (string.IsNullOrWhiteSpace(mtrDeviceId))
        {
            return;
        }

        // The first full MTR settings list per device id is flagged as the initial sync.
        var firstTimeReadingDeviceSettings = !syncedMtrDevices.Contains(mtrDeviceId);
        if (firstTimeReadingDeviceSettings)
        {
            syncedMtrDevices.Add(mtrDeviceId);
        }

        deviceSettingsProcessor.ProcessMtrSettings(mtrDeviceId, mtrSettingsRead, firstTimeReadingDeviceSettings);
    }

    private void HandleDeviceAttachedPeripheralsChanged(DeviceAttachedPeripheralsChanged devicePeripherals)
    {
        // New peripherals are updated as present; old ones whose MAC address is missing from the
        // new list are updated as removed. Old [X, Y] and new [Y, Z] update Y and Z and remove X.
        foreach (var newPeripheral in devicePeripherals.NewDevices)
        {
            logger.LogTrace("[{DeviceId:l}] Updating peripheral device {PeripheralDeviceId} with status: {Status}",
                devicePeripherals.DeviceId, newPeripheral.DeviceInfo.MacAddress, newPeripheral.Status);
            devicesData.UpdatePeripheral(newPeripheral, devicePeripherals.DeviceId, false);
        }

        foreach (var oldPeripheral in devicePeripherals.OldDevices.FindAll(oldDevice =>
                     !devicePeripherals.NewDevices.Any(newDevice =>
                         oldDevice.DeviceInfo.MacAddress == newDevice.DeviceInfo.MacAddress)))
        {
            devicesData.UpdatePeripheral(oldPeripheral, devicePeripherals.DeviceId, true);
        }
    }

    private void NetworkAvailabilityChanged(object sender, EventArgs e)
    {
        // Each network-available event retries registration with the last arguments; before any
        // registration it does nothing.
        logger.LogDebug("Reconnecting to IoT Hub after network availability change with args: {Args}",
            JsonSerializer.Serialize(lensRegisterAndConnectArgs, DefaultJsonOptions.SerializeForLogs));
        if (lensRegisterAndConnectArgs != null)
        {
            RetryLensRegisterAndConnect(lensRegisterAndConnectArgs);
        }
    }

    private void HandleLensAnalyticsReport(LensAnalyticsReport report)
    {
        lensMessageSender.SendLensAnalyticsMessage(report);
    }

    /// <summary>
    /// Input of one registration. A tenant token or user JWT selects the path, ForceLensRegister
    /// registers again even when already registered, and ApplicationId overrides the system's
    /// application id.
    /// </summary>
    internal class LensRegisterAndConnectArgs
    {
        public string UserJWT { get; set; }
        public string TenantToken { get; set; }
        public string ClientVersion { get; set; }
        public string UserSubject { get; set; }
        public string Mail { get; set; }
        public string UserName { get; set; }
        public string FullName { get; set; }
        public bool ForceLensRegister { get; set; }
        public string ApplicationId { get; set; }
    }

    /// <summary>
    /// IsFullSettings marks a complete list from DeviceSettingsRead, as opposed to merged single
    /// values.
    /// </summary>
    private record CachedSetting
    {
        public string DeviceId { get; init; } = string.Empty;
        public IImmutableList<Setting> Settings { get; init; } = ImmutableList<Setting>.Empty;
        public bool IsFullSettings { get; init; }
    }

    private record PendingSnapshotRequest
    {
        public string DeviceId { get; init; } = string.Empty;
        public bool PresenterTracking { get; init; }

        /// <summary>
        /// Set when the entry is created; the 45-second staleness check compares against it.
        /// </summary>
        public DateTimeOffset CreatedAt { get; init; } = DateTimeOffset.UtcNow;
    }
}
