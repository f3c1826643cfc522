/*
 * Runs a local socket server that bridges the internal event bus to connected API clients. A
 * background loop binds a loopback TCP listener on a port the OS picks, saves that port under
 * "SocketPortNumber" in the key-value database, and gives each accepted connection its own
 * ClientHandler, which receives this service as its message provider. Bus events are registered in
 * the constructor; each handler turns its event into an API message, often stores it in a shared
 * ResponseCache under that cache's lock, and raises the matching C# event. The public
 * Get...FromCache methods replay cached messages to one sender. DFU execution statuses are read
 * from the object database at construction and saved on status changes and at shutdown.
 */
#pragma warning disable S112

using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using LensControlService.Events;
using LensControlService.JsonMessageClient;
using LensControlService.Interfaces.Database;
using LensControlService.Interfaces.Version;
using LensControlService.LensServiceApi.Messages;
using LensControlService.Utilities.Networking;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using LensControlService.CallControl.Softphone.Registry;
using Microsoft.Extensions.Options;
using LensControlService.Interfaces.Configuration;
using LensControlService.BraroRa;
using LensControlService.LensServiceApi.Messages.Dfu;
using DfuStatus = LensControlService.LensServiceApi.Messages.DfuStatus;
using SettingStatus = LensControlService.Utilities.SettingStatus;
using DFUWarning = LensControlService.Utilities.DFUWarning;
using MultiComponentState = LensControlService.Utilities.MultiComponentState;
using DeviceState = LensControlService.Utilities.DeviceState;
using EventsDeviceSettingUpdated = LensControlService.Events.Devices.Settings.DeviceSettingUpdated;
using EventsUpdateAppSettings = LensControlService.Events.UpdateAppSettings;
using UpdateAppSettings = LensControlService.LensServiceApi.Messages.UpdateAppSettings;
using System.Linq;
using LensControlService.Events.Events;
using LensControlService.Events.Events.CallControl;

namespace LensControlService.LensServiceApi.SocketServer;

using SystemInformation = LensControlService.LensServiceApi.Messages.SystemInformation;

/// <summary>
/// Each public event is raised synchronously on the thread that runs the bus handler. For cached
/// messages it is raised while responseCache.Lock is held, so subscribers run inside that lock.
/// </summary>
public sealed class SocketServerBackgroundService :
    EventHandlingBackgroundService,
    IMessageProvider
{
    /// <summary>
    /// Handlers are keyed by their own Id. A concurrent dictionary is needed because the accept
    /// loop adds entries, Closed callbacks remove them from thread-pool tasks, and
    /// StopClientHandlers empties it at shutdown, all possibly at the same time.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, ClientHandler> clientHandlers = new ConcurrentDictionary<Guid, ClientHandler>();

    /// <summary>
    /// Holds the latest message of each cached kind. Every read or write of its fields in this
    /// class happens while its Lock is held, either directly or, for HandleDeviceAttachedOrUpdated,
    /// through the calling handler.
    /// </summary>
    private readonly ResponseCache responseCache = new ResponseCache();

    /// <summary>
    /// Makes Dispose idempotent, so the listener is stopped and disposed at most once even if
    /// Dispose runs again.
    /// </summary>
    private bool isDisposed;

    /// <summary>
    /// The events from here to the end of the list are the outgoing side of the bridge. A
    /// subscriber added to one of them receives every matching message from then on, but no earlier
    /// one; earlier state comes only from the Get...FromCache methods.
    /// </summary>
    public event Action<MtrOnboardingStatus>? MtrOnboardingStatusUpdated;
    public event Action<DfuAutomaticUpdateSettings>? DfuAutomaticUpdateUpdated;
    public event Action<DfuExecutionStatus>? DfuExecutionStatusUpdated;
    public event Action<MtrSetting>? MtrSettingUpdated;
    public event Action<MtrSettingsList>? MtrSettingsUpdated;
    public event Action<DeviceSettings>? DeviceSettingsUpdated;
    public event Action<DeviceSetting>? DeviceSettingUpdated;
    public event Action<DeviceSettingsMetadata>? DeviceSettingMetadataUpdated;
    public event Action<DeviceLibraryLogConfiguration>? DeviceLibraryLogUpdated;
    public event Action<LensServiceApi.Messages.DeviceAttached>? DeviceAttachedUpdate;
    public event Action<LensServiceApi.Messages.DeviceUpdated>? DeviceUpdatedUpdate;
    public event Action<LensServiceApi.Messages.DeviceDetached>? DeviceDetachedUpdate;
    public event Action<AvailableDeviceFirmware>? FirmwareListUpdated;
    public event Action<DeviceList>? DeviceListUpdated;
    public event Action<NetworkInformation>? NetworkInformationUpdated;
    public event Action<SystemInformation>? SystemInformationUpdated;
    public event Action<DeviceLibraryVersion>? DeviceLibraryVersionUpdated;
    public event Action<SoftphonesRegistered>? SoftphonesRegisteredUpdated;
    public event Action<SoftphonesList>? SoftphonesListUpdated;
    public event Action<SoftphoneStatus>? SoftphoneStatusUpdated;
    public event Action<SoftphoneControl>? SoftphoneControlReceived;
    public event Action<LensServiceApi.Messages.NewPrimaryDeviceSet>? CallControlPrimaryDeviceSetUpdate;
    public event Action<LensServiceApi.Messages.SetPrimaryDevice>? CallControlSetPrimaryDevice;
    public event Action<LensServiceApi.Messages.GetPrimaryDevice>? CallControlGetPrimaryDevice;
    public event Action<Error>? Error;
    public event Action<DeviceDFUStatus>? AvailableNewerDFUUpdated;
    public event Action<ReplugDevice>? ReplugDeviceReceived;
    public event Action<LensServiceApi.Messages.Devices.Password.DevicePasswordChanged>? DevicePasswordChangedReceived;
    public event Action<AvailableSoftwareUpdate>? AvailableSoftwareUpdateReceived;
    public event Action<SoftwareUpdateExecutionStatus>? SoftwareUpdateExecutionStatusReceived;
    public event Action<TenantTokenJWT>? GetJWTForTenantTokenResponseReceived;
    public event Action<LensServiceApi.Messages.DeviceSettingUpdated>? DeviceSettingUpdatedAfterSet;
    public event Action<LensServiceApi.Messages.MtrSettingUpdated>? MtrSettingUpdatedAfterSet;
    public event Action<TargetSoftphone>? TargetSoftphoneReceived;
    public event Action<CallUsage>? CallUsageReceived;
    public event Action<SetAERSSettings>? AERSSettingsReceived;
    public event Action<UpdateAppSettings>? UpdateAppSettingsReceived;
    public event Action<CallsStateUpdated>? CallsStateUpdatedReceived;
    public event Action<TenantAccessorPendingInvitationsResponse>? TenantAccessorPendingInvitationsReceived;
    public event Action<TenantAccessorInvitationUserResponse>? TenantAccessorInvitationUserReceived;
    public event Action<DeviceSettingSlewUpdated>? DeviceSettingSlewUpdated;
    public event Action<PrepareLogs>? CallsClientLogsPrepare;
    public event Action<GAnalyticsSent>? GoogleAnalyticsSentReceived;
    public event Action<CloudDiagnosticEnd>? CloudDiagnosticEnded;
    public event Action<RequestSnapshotConsent>? SendRequestSnapshotConsent;
    public event Action<MIRIVOLogsCollected>? MIRIVOLogsCollectedReceived;

     //0 (equivalent to IPEndPoint.MinPort) is sent when we want the port chosen automatically.
    public const int AllocatePortAutomatically = 0;
    /// <summary>
    /// Pause before binding a new listener after the previous one failed or its accept loop ended.
    /// </summary>
    private const int ServerRetryInterval = 1000; //Milliseconds

    private readonly IConfiguration configuration;
    private readonly ILoggerFactory loggerFactory;
    private readonly IBus eventBus;
    private readonly IKeyValueDatabase database;
    private readonly IObjectDatabase objects;
    private readonly ILensControlServiceVersion version;
    private readonly ISoftphoneRegistry softphoneRegistry;
    /// <summary>
    /// Replaced with a new listener on every pass of ListenForClientConnections. The finally block
    /// there, Shutdown and Dispose all stop it.
    /// </summary>
    private TcpListener? server;
    /// <summary>
    /// Decides which settings are locked by policy. Settings it reports as locked are sent with
    /// Enabled false and an extra DeviceSettingsPolicy status.
    /// </summary>
    private readonly LockedSettings lockedSettings;

    /// <summary>
    /// Folder given to objects.Read and objects.Save for the persisted "dfuExecutionStatuses"
    /// dictionary.
    /// </summary>
    private readonly string dfuProgramDataPath;

    /// <summary>
    /// Null until the first SystemInformationCollected event arrives. Until then
    /// HandleUpdateAppSettings treats no app setting as locked.
    /// </summary>
    private string? applicationId;

    /// <summary>
    /// Only wires dependencies, event registrations and the persisted DFU state. No socket is
    /// opened until InitializeAsync starts the accept loop.
    /// </summary>
    public SocketServerBackgroundService(IConfiguration configuration, IOptions<ConstantsOptions> constantsOptions, ILogger<SocketServerBackgroundService> logger, ILoggerFactory loggerFactory, IBus eventBus, IKeyValueDatabase database, IObjectDatabase objects, ILensControlServiceVersion version, ISoftphoneRegistry softphoneRegistry)
        : base(logger, nameof(SocketServerBackgroundService), eventBus, LensControlService.Interfaces.ShutdownTimeouts.SocketServerBackgroundService)
    {
        this.configuration = configuration;
        this.logger = logger;
        this.loggerFactory = loggerFactory;
        this.eventBus = eventBus;
        this.database = database;
        this.objects = objects;
        this.version = version;
        this.softphoneRegistry = softphoneRegistry;

        // The options value is read once here; later changes to the options do not move the
        // storage folder.
        dfuProgramDataPath = constantsOptions.Value.DfuProgramDataPath;

        // The lambda reads applicationId each time it is called, so LockedSettings sees the value
        // set later by HandleSystemInformationCollected, not the null present during construction.
        lockedSettings = new LockedSettings(loggerFactory.CreateLogger<LockedSettings>(), subscription, () => applicationId);
        // Locked app settings produced by LockedSettings go out through the same event as settings
        // built from bus events, so clients handle both alike.
        lockedSettings.SendLockedAppSettings += (settings) =>
            UpdateAppSettingsReceived?.Invoke(settings);

        // Binds every bus event type this service reacts to. A new outgoing message needs both a
        // registration here and a handler method, otherwise the event never reaches clients.
        subscription.RegisterBlocking<DeviceLibraryLoaded>(HandleDeviceLibraryLoadedEvent)
            .RegisterBlocking<DevicesEnumerated>(HandleDevicesEnumerated)
            .RegisterBlocking<SystemInformationCollected>(HandleSystemInformationCollected)
            .RegisterBlocking<NetworkInformationCollected>(HandleNetworkInformationCollected)
            .RegisterBlocking<MtrOnboardingStatusChanged>(HandleMtrOnboardingStatusChanged)
            .RegisterBlocking<DfuStatusChanged>(HandleDfuStatusChanged)
            .RegisterBlocking<DfuAutomaticUpdateSettingsChanged>(HandleDfuAutomaticUpdateSettingsChanged)
            .RegisterBlocking<LensControlService.Events.DeviceDetached>(HandleDeviceDetached)
            .RegisterBlocking<LensControlService.Events.DeviceAttached>(HandleDeviceAttached)
            .RegisterBlocking<LensControlService.Events.DeviceUpdated>(HandleDeviceUpdated)
            .RegisterBlocking<DeviceSettingValueRead>(HandleDeviceSetting)
            .RegisterBlocking<DeviceSettingsRead>(HandleDeviceSettingsRead)
            .RegisterBlocking<MtrSettingValueRead>(HandleMtrSettingValueRead)
            .RegisterBlocking<MtrSettingsRead>(HandleMtrSettingsRead)
            .RegisterBlocking<LensControlService.Events.MtrSettingUpdated>(HandleMtrSettingUpdated)
            .RegisterBlocking<DeviceSettingsMetadataRead>(HandleDeviceSettingsMetadataRead)
            .RegisterBlocking<DeviceLibraryLogRetrieved>(HandleLibraryLog)
            .RegisterBlocking<GetAvailableDeviceFirmwareResponse>(HandleGetFirmwareListResponse)
            .RegisterBlocking<RegisteredSoftphonesChanged>(HandleRegisteredSoftphonesChanged)
            .RegisterBlocking<SoftphoneStatusChangeApplied>(HandleSoftphoneStatusChangeApplied)
            .RegisterBlocking<LensControlService.Events.NewPrimaryDeviceSet>(HandleNewPrimaryDeviceSet)
            .RegisterBlocking<LensControlService.Events.SetPrimaryDevice>(HandleSetPrimaryDevice)
            .RegisterBlocking<LensControlService.Events.GetPrimaryDevice>(HandleGetPrimaryDevice)
            .RegisterBlocking<ErrorOccurred>(HandleErrorOccurred)
            .RegisterBlocking<DeviceDFUStatusResponse>(HandleAvailableNewerDFUResponse)
            .RegisterBlocking<DeviceListCleaned>(HandleDeviceListCleanup)
            .RegisterBlocking<DeviceRequestedToBeReplugged>(HandleDeviceRequestedToBeReplugged)
            .RegisterBlocking<DevicePasswordChangedReceived>(HandleDevicePasswordChangedResponse)
            .RegisterBlocking<NewestSoftwareVersionRetrieved>(HandleAvailableSoftwareUpdate)
            .RegisterBlocking<SoftwareUpdateExecutionStatusChanged>(HandleSoftwareUpdateStatusChanged)
            .RegisterBlocking<GetJWTForTenantTokenResponse>(HandleGetJWTForTenantTokenResponse)
            .RegisterBlocking<EventsDeviceSettingUpdated>(HandleDeviceSettingUpdatedAfterSet)
            .RegisterBlocking<CallUsageRetrieved>(HandleCallUsage)
            .RegisterBlocking<InCallUpdated>(HandleInCallUpdated)
            .RegisterBlocking<AERSSettingsReceived>(HandleSetAERSSettings)
            .RegisterBlocking<TenantAccessorPendingInvitationsReceived>(HandleTenantAccessorPendingInvitationsReceived)
            .RegisterBlocking<TenantAccessorInvitationUserReceived>(HandleTenantAccessorInvitationUserReceived)
            .RegisterBlocking<HistoricalDeviceRemoved>(HandleHistoricalDeviceRemoved)
            .RegisterBlocking<PublicIpAddressCollected>(HandlePublicIpAddressCollected)
            .RegisterBlocking<ClientLogFilesNeeded>(HandleClientLogsPrepare)
            .RegisterBlocking<SilentDfuModeChanged>(HandleSilentDfuUpdate)
            .RegisterBlocking<SilentApplicationUpdateChanged>(HandleSilentSoftwareUpdate)
            .RegisterBlocking<DeviceSettingSlewStatus>(HandleDeviceSettingSlewStatus)
            .RegisterBlocking<GoogleAnalyticsEventSent>(HandleGoogleAnalyticsEventSent)
            .RegisterBlocking<CloudDiagnosticComplete>(HandleCloudDiagnosticComplete)
            .RegisterBlocking<SnapshotConsentRequested>(HandleSnapshotConsentRequested)
            .RegisterBlocking<EventsUpdateAppSettings>(HandleUpdateAppSettings)
            .RegisterBlocking<MIRIVOLogsReady>(HandleMIRIVOLogsReady);

        //Get needed values from objects that were saved when the execution was completed/canceled or the application was reset previously.
        //These objects will be kept on the socket server cache until the user updates.
        this.responseCache.dfuExecutionStatuses = objects.Read<Dictionary<string, DfuExecutionStatus>>("dfuExecutionStatuses", this.dfuProgramDataPath);
    }

    /// <summary>
    /// Stops and disposes the listener only on the first call with disposing set. base.Dispose runs
    /// on every call, including repeated ones.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (!isDisposed)
        {
            isDisposed = true;
            if (disposing)
            {
                server?.Stop();
                server?.Dispose();
            }
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// The endless accept loop runs on the thread pool and is added to tasksTracker so the base
    /// class can track it. The method returns at once, so startup does not wait for the loop.
    /// </summary>
    protected override async Task InitializeAsync(CancellationToken gracefulShutdownToken)
    {
        tasksTracker.Add(Task.Run(async () => await ListenForClientConnections(gracefulShutdownToken)));
        await Task.CompletedTask;
    }

    /// <summary>
    /// Removing the port key first means clients reading the database do not find a port that is
    /// about to close. Stopping the listener makes a pending accept fail, which ends
    /// AcceptConnections once the token is cancelled.
    /// </summary>
    protected override void Shutdown(CancellationToken ungracefulShutdownToken)
    {
        database.Delete("SocketPortNumber");
        server?.Stop();
        StopClientHandlers();

        // Saving here keeps unfinished DFU executions across a restart; the constructor reads this
        // same key and folder back.
        objects.Save(this.responseCache.dfuExecutionStatuses, "dfuExecutionStatuses", this.dfuProgramDataPath);
    }

    /// <summary>
    /// Only PublicIp changes. The record `with` copy keeps all other cached system fields. If no
    /// system information is cached yet, a record holding just PublicIp is stored, and
    /// HandleSystemInformationCollected later keeps that PublicIp.
    /// </summary>
    private void HandlePublicIpAddressCollected(PublicIpAddressCollected collected)
    {
        lock (responseCache.Lock)
        {
            // Copy the existing system information
            responseCache.systemInformation = responseCache.systemInformation != null
                ? responseCache.systemInformation with { PublicIp = collected.PublicIp }
                : new SystemInformation { PublicIp = collected.PublicIp };

            SystemInformationUpdated?.Invoke(responseCache.systemInformation);
        }
    }

    /// <summary>
    /// A null event gives a response whose PendingInvitations is null, not an empty list. Each
    /// invitation's InvitationId is sent as Id.
    /// </summary>
    private void HandleTenantAccessorPendingInvitationsReceived(TenantAccessorPendingInvitationsReceived pendingInvitations)
    {
        var invitationsList = pendingInvitations != null
            ? pendingInvitations.PendingInvitations.Select(invitation =>
                new TenantAccessorPendingInvitationResponse
                {
                    Id = invitation.InvitationId,
                    ResourceId = invitation.ResourceId,
                    TenantName = invitation.TenantName,
                    InvitedByEmail = invitation.InvitedByEmail
                }).ToList()
            : null;

        TenantAccessorPendingInvitationsReceived?.Invoke(new TenantAccessorPendingInvitationsResponse
        {
            PendingInvitations = invitationsList?.ToImmutableList()
        });
    }

    /// <summary>
    /// Forwarded as is and not cached, so a client that connects later does not see it.
    /// </summary>
    private void HandleTenantAccessorInvitationUserReceived(TenantAccessorInvitationUserReceived invitation)
    {
        TenantAccessorInvitationUserReceived?.Invoke(new TenantAccessorInvitationUserResponse
        {
            Id = invitation.Id,
            ResponseType = invitation.ResponseType,
            Error = invitation.Error
        });
    }

    /// <summary>
    /// Copies Name, Value and Value2 of each setting into a new array. Nothing is cached.
    /// </summary>
    private void HandleSetAERSSettings(AERSSettingsReceived settingsReceived)
    {
        AERSSettingsReceived?.Invoke(new SetAERSSettings
        {
            DevicePath = settingsReceived.DevicePath,
            Settings = settingsReceived.Settings.Select(x =>
                new AERSSetting
                {
                    Name = x.Name,
                    Value = x.Value,
                    Value2 = x.Value2
                }).ToArray()
        });
    }

    /// <summary>
    /// Builds one AppSetting per key. A key counts as locked only when applicationId is known and
    /// LockedSettings reports it locked for that id. Example: applicationId "A" with key "k" locked
    /// gives Enabled false and the key's statuses plus DeviceSettingsPolicy. Before system
    /// information arrives, every key is Enabled and its statuses are left unchanged. Null Statuses
    /// become an empty list in both branches.
    /// </summary>
    private void HandleUpdateAppSettings(LensControlService.Events.UpdateAppSettings updateAppSettings)
    {
        UpdateAppSettingsReceived?.Invoke(new UpdateAppSettings
        {
            Settings = updateAppSettings.Settings.ToDictionary(
                kvp => kvp.Key,
                kvp => new AppSetting
                {
                    Value = kvp.Value.Value,
                    Enabled = this.applicationId == null || !lockedSettings.CheckIfSettingIsLocked(this.applicationId, kvp.Key),
                    Statuses = this.applicationId != null && lockedSettings.CheckIfSettingIsLocked(this.applicationId, kvp.Key)
                        ? (kvp.Value.Statuses ?? Array.Empty<LensControlService.Utilities.SettingStatus>()).Append(LensControlService.Utilities.SettingStatus.DeviceSettingsPolicy).ToList()
                        : (kvp.Value.Statuses ?? Array.Empty<LensControlService.Utilities.SettingStatus>()).ToList()
                })
        });
    }

    /// <summary>
    /// Converts the nested per-app time series into immutable lists. IsSuccess is copied so clients
    /// can tell a failed retrieval from an empty result.
    /// </summary>
    private void HandleCallUsage(CallUsageRetrieved callUsage)
    {
        CallUsageReceived?.Invoke(new CallUsage
        {
            CallDurationByApp = callUsage.CallDurationByApp.Select(x =>
                new LensServiceApi.Messages.Api.CallDurationForApp
                {
                    AppName = x.AppName,
                    TimeSeries = x.TimeSeries.Select(y =>
                        new LensServiceApi.Messages.Api.CallDurationOnDay
                        {
                            TotalSeconds = y.TotalSeconds,
                            DateTime = y.DateTime
                        }).ToImmutableList(),
                    TotalSeconds = x.TotalSeconds
                }).ToImmutableList(),
            IsSuccess = callUsage.IsSuccess
        });
    }

    /// <summary>
    /// Reduces the event to one flag, IsInCall, sent as CallInProgress.
    /// </summary>
    private void HandleInCallUpdated(InCallUpdated inCall)
    {
        CallsStateUpdatedReceived?.Invoke(new CallsStateUpdated
        {
            CallInProgress = inCall.IsInCall
        });
    }

    /// <summary>
    /// Reports the outcome of a setting write on a device. It is not cached, unlike the values read
    /// by HandleDeviceSetting.
    /// </summary>
    private void HandleDeviceSettingUpdatedAfterSet(LensControlService.Events.Devices.Settings.DeviceSettingUpdated set)
    {
        DeviceSettingUpdatedAfterSet?.Invoke(new LensServiceApi.Messages.DeviceSettingUpdated
        {
            DeviceId = set.DeviceId,
            ErrorDesc = set.ErrorDesc,
            SettingName = set.SettingName,
            Status = set.Status
        });
    }

    /// <summary>
    /// The null check on CurrentVersion runs before the cache is touched, so a throw leaves the
    /// earlier cached update in place. CurrentVersion is only checked; the message does not carry
    /// it.
    /// </summary>
    private void HandleAvailableSoftwareUpdate(NewestSoftwareVersionRetrieved availableSoftware)
    {
        lock (responseCache.Lock)
        {
            if (availableSoftware.CurrentVersion == null)
            {
                throw new Exception("Version value not found.");
            }

            this.responseCache.availableSoftwareUpdate = new AvailableSoftwareUpdate
            {
                AvailableVersion = availableSoftware.AvailableVersion,
                Component = availableSoftware.Component,
                Statuses = availableSoftware.Statuses,
            };
            this.AvailableSoftwareUpdateReceived?.Invoke(this.responseCache.availableSoftwareUpdate);
        }
    }

    /// <summary>
    /// Updates only the device flag and keeps the app flag from the cache, or false if nothing is
    /// cached. Example: devices true arrives first and gives app false, devices true; a later app
    /// true gives both true. No event is raised; clients read the value through
    /// GetSilentUpdateModeFromCache.
    /// </summary>
    private void HandleSilentDfuUpdate(SilentDfuModeChanged silentDfuMode)
    {
        lock (responseCache.Lock)
        {
            this.responseCache.silentUpdateMode = new LensServiceApi.Messages.Dfu.SilentUpdateMode
            {
                SilentAppUpdate = this.responseCache.silentUpdateMode?.SilentAppUpdate ?? false,
                SilentDevicesUpdate = silentDfuMode.SilentDevicesUpdate
            };
        }
    }

    /// <summary>
    /// Mirror of HandleSilentDfuUpdate: replaces the app flag and keeps the cached device flag,
    /// defaulting to false.
    /// </summary>
    private void HandleSilentSoftwareUpdate(SilentApplicationUpdateChanged silentAppUpdateMode)
    {
        lock (responseCache.Lock)
        {
            this.responseCache.silentUpdateMode = new LensServiceApi.Messages.Dfu.SilentUpdateMode
            {
                SilentAppUpdate = silentAppUpdateMode.SilentApplicationSoftwareUpdate,
                SilentDevicesUpdate = this.responseCache.silentUpdateMode?.SilentDevicesUpdate ?? false
            };
        }
    }

    /// <summary>
    /// Field names differ between the event and the message: DownloadTotalSize becomes
    /// SoftwareTotalSize and DownloadProgress becomes SoftwareDownloadedSize.
    /// </summary>
    private void HandleSoftwareUpdateStatusChanged(SoftwareUpdateExecutionStatusChanged softwareUpdateStatusChanged)
    {
        SoftwareUpdateExecutionStatusReceived?.Invoke(new SoftwareUpdateExecutionStatus
        {
            Component = softwareUpdateStatusChanged.Component,
            Status = softwareUpdateStatusChanged.Status,
            SoftwareUpdateErrorReason = softwareUpdateStatusChanged.SoftwareUpdateErrorReason,
            SoftwareTotalSize = softwareUpdateStatusChanged.DownloadTotalSize,
            SoftwareDownloadedSize = softwareUpdateStatusChanged.DownloadProgress
        });
    }

    /// <summary>
    /// RequestId is passed through so the client's reply can be matched to this request.
    /// </summary>
    private void HandleDeviceRequestedToBeReplugged(DeviceRequestedToBeReplugged replugDeviceEvent)
    {
        ReplugDeviceReceived?.Invoke(new ReplugDevice
        {
            RequestId = replugDeviceEvent.RequestId,
            DeviceId = replugDeviceEvent.DeviceId
        });
    }

    /// <summary>
    /// Replaces the whole cached list with the cleaned set, as HandleDevicesEnumerated does, and
    /// sends the full list.
    /// </summary>
    private void HandleDeviceListCleanup(DeviceListCleaned cleanup)
    {
        lock (responseCache.Lock)
        {
            responseCache.deviceList = new DeviceList()
            {
                Devices = cleanup.DevicesProperties.Select(deviceData => new Device(deviceData)).ToList()
            };

            DeviceListUpdated?.Invoke(responseCache.deviceList);
        }
    }

    /// <summary>
    /// Does nothing and raises no event when no list is cached or the id is not in it. Otherwise it
    /// stores a new DeviceList without that device instead of editing Devices in place.
    /// </summary>
    private void HandleHistoricalDeviceRemoved(HistoricalDeviceRemoved removed)
    {
        lock (responseCache.Lock)
        {
            if (responseCache.deviceList == null)
            { return; }

            if (!responseCache.deviceList.Devices.Any(d => d.DeviceId == removed.DeviceId))
            { return; }

            responseCache.deviceList = new DeviceList()
            {
                Devices = responseCache
                    .deviceList
                    .Devices
                    .Where(d => d.DeviceId != removed.DeviceId)
                    .ToList()
            };

            DeviceListUpdated?.Invoke(responseCache.deviceList);
        }
    }

    /// <summary>
    /// Forwarded without caching; Status and ErrorDesc carry the result of the password change.
    /// </summary>
    private void HandleDevicePasswordChangedResponse(DevicePasswordChangedReceived response)
    {
        DevicePasswordChangedReceived?.Invoke(new LensServiceApi.Messages.Devices.Password.DevicePasswordChanged
        {
            DeviceId = response.DeviceId,
            Status = response.Status,
            ErrorDesc = response.ErrorDesc
        });
    }

    /// <summary>
    /// Forwarded without caching; ErrorMessage is passed through alongside TenantToken and JWT,
    /// whatever they hold.
    /// </summary>
    private void HandleGetJWTForTenantTokenResponse(GetJWTForTenantTokenResponse response)
    {
        GetJWTForTenantTokenResponseReceived?.Invoke(new TenantTokenJWT
        {
            TenantToken = response.TenantToken,
            JWT = response.JWT,
            ErrorMessage = response.ErrorMessage
        });
    }

    /// <summary>
    /// Keeps at most one entry per DeviceId. A null or empty Version, or a DeviceIncorrectState
    /// warning, removes that device's entry and raises nothing, so clients see the removal only
    /// when they next read the cache. Example: device D first reports version V, which is cached
    /// and sent; a later report with empty Version drops D's entry silently.
    /// </summary>
    private void HandleAvailableNewerDFUResponse(DeviceDFUStatusResponse response)
    {
        lock (responseCache.Lock)
        {
            var message = new DeviceDFUStatus
            {
                Version = response.Version,
                DeviceId = response.DeviceId,
                ReleaseNoteUrl = response.ReleaseNoteUrl,
                Statuses = response.Statuses,
            };

            if (string.IsNullOrEmpty(response.Version))
            {
                responseCache.dfuAvailability.Remove(response.DeviceId);
                return;
            }

            if (response.Statuses.Contains(DFUWarning.DeviceIncorrectState))
            {
                responseCache.dfuAvailability.Remove(response.DeviceId);
                return;
            }

            responseCache.dfuAvailability[response.DeviceId] = message;
            AvailableNewerDFUUpdated?.Invoke(message);
        }
    }

    /// <summary>
    /// Each pass binds a fresh listener and saves its port. When the accept loop throws or returns,
    /// the error is logged, the listener is stopped and, after one second, a new listener is bound,
    /// usually on a different port, which then replaces the saved value.
    /// </summary>
    private async Task ListenForClientConnections(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                // Port 0 lets the OS choose a free port, and the loopback address accepts
                // connections from this machine only.
                server = new TcpListener(IPAddress.Loopback, AllocatePortAutomatically);
                server.Start();

                var port = server.GetPort();

                logger.LogInformation("Allocated port {Port} for socket", port);

                // The port is stored as text, so readers of "SocketPortNumber" must parse it.
                database.Save("SocketPortNumber", $"{port}");

                await AcceptConnections(cancellationToken);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Error while listening for connections");
            }
            finally
            {
                // Releases the socket in both the normal and the error case before the next pass
                // binds again.
                server?.Stop();
            }

            // Checked before the delay so a shutdown does not wait the extra second.
            if (cancellationToken.IsCancellationRequested)
                break;

            // CancellationToken.None means a cancellation during the delay does not cut it short;
            // the while check ends the loop once the delay has finished.
            await Task.Delay(ServerRetryInterval, CancellationToken.None);
        }
    }

    /// <summary>
    /// Each accepted client is handed off at once and not awaited, so one slow client cannot block
    /// further accepts. A cancellation exception, or a SocketException with error code 995, is
    /// swallowed only when the token is cancelled; otherwise it is rethrown so the outer loop logs
    /// it and rebinds.
    /// </summary>
    private async Task AcceptConnections(CancellationToken cancellationToken)
    {
        try
        {
            while (!cancellationToken.IsCancellationRequested && server != null)
            {
                var tcpClient = await server.AcceptTcpClientAsync(cancellationToken);
                StartClientHandler(tcpClient);
            }
        }
        catch (OperationCanceledException)
        {
            if (!cancellationToken.IsCancellationRequested)
            {
                throw;
            }
        }
        catch (SocketException ex) when (ex.ErrorCode == 995)
        {
            if (!cancellationToken.IsCancellationRequested)
            {
                throw;
            }
        }
    }

    /// <summary>
    /// Every handler shares the configuration, logger factory, bus and version objects, and
    /// receives this service as its message provider.
    /// </summary>
    private void StartClientHandler(TcpClient client)
    {
        var clientHandler = new ClientHandler(client, configuration, loggerFactory, eventBus, version, this);

        // The handler is registered before Closed is subscribed, so the removal in the callback
        // always finds an entry to remove.
        clientHandlers[clientHandler.Id] = clientHandler;

        clientHandler.Closed += () =>
        {
            // Removal runs on the thread pool instead of inside the Closed callback, so the
            // handler is not disposed from its own callback.
            Task.Run(() =>
            {
                // TryRemove lets only one of this callback and StopClientHandlers win a given
                // handler, so each handler is disposed once.
                if (clientHandlers.TryRemove(clientHandler.Id, out var ch))
                {
                    ch.Dispose();
                }
            });
        };
    }

    /// <summary>
    /// ConcurrentDictionary.Keys returns a snapshot, so handlers added during shutdown are not
    /// visited. TryRemove before Dispose prevents a concurrent Closed task from disposing the same
    /// handler twice.
    /// </summary>
    private void StopClientHandlers()
    {
        foreach (var i in clientHandlers.Keys)
        {
            if (clientHandlers.TryRemove(i, out var clientHandler))
            {
                clientHandler.Dispose();
            }
        }
    }

    /// <summary>
    /// Sends one metadata message per cached device. Locks are applied at send time to the raw
    /// cached copies, so any change to locked settings since caching shows up in the reply.
    /// </summary>
    public void GetDevicesSettingsMetadataFromCache(IMessageSender sender)
    {
        lock (responseCache.Lock)
        {
            sender.SendMultiple(responseCache.deviceSettingsMetadata.Values.Select(ApplyLockedSettingToMetadata));
        }
    }

    public void GetDeviceSettingsMetadataFromCache(IMessageSender sender, string deviceId)
    {
        lock (responseCache.Lock)
        {
            // An unknown deviceId leaves metadata null and nothing is sent.
            responseCache.deviceSettingsMetadata.TryGetValue(deviceId, out var metadata);

            if (metadata == null)
            { return; }

            sender.Send(ApplyLockedSettingToMetadata(metadata));
        }
    }

    /// <summary>
    /// The cache keeps the metadata without locks and only the outgoing copy is changed, so
    /// ApplyLockedSettingToMetadata can apply the current locks again on each later fetch.
    /// </summary>
    internal void HandleDeviceSettingsMetadataRead(DeviceSettingsMetadataRead metadata)
    {
        lock (responseCache.Lock)
        {
            var response = new DeviceSettingsMetadata
            {
                DeviceId = metadata.DeviceId,
                Settings = metadata.SettingsMetadata
                    .Select(x => new SettingMetadata
                    {
                        Name = x.Name,
                        Meta = x.Meta
                    })
                    .ToList(),
            };

            // Cache the raw metadata
            responseCache.deviceSettingsMetadata[metadata.DeviceId] = response;

            // Send the metadata with locked settings applied
            DeviceSettingMetadataUpdated?.Invoke(ApplyLockedSettingToMetadata(response));
        }
    }

    /// <summary>
    /// Record `with` expressions return copies, so the metadata passed in is left unchanged.
    /// Example: if setting "s" is locked for device D, its copy gets Enabled false and its statuses
    /// plus DeviceSettingsPolicy; unlocked settings keep the same instances inside a new list.
    /// </summary>
    private DeviceSettingsMetadata ApplyLockedSettingToMetadata(DeviceSettingsMetadata metadata)
    {
        return metadata with
        {
            Settings = metadata.Settings
                .Select(s => lockedSettings.CheckIfSettingIsLocked(metadata.DeviceId, s.Name)
                    ? s with
                    {
                        Meta = s.Meta with
                        {
                            Enabled = false,
                            Statuses = (s.Meta.Statuses ?? Enumerable.Empty<SettingStatus>()).Append(SettingStatus.DeviceSettingsPolicy)
                        }
                    }
                    : s)
                .ToList()
        };
    }

    /// <summary>
    /// Sends the cached list as one message while holding the lock.
    /// </summary>
    public void GetSoftphonesListFromCache(IMessageSender sender)
    {
        lock (responseCache.Lock)
        {
            sender.Send(responseCache.softphonesList);
        }
    }

    /// <summary>
    /// Sends one SoftphoneStatus per softphone; HandleSoftphoneStatusChangeApplied keeps at most
    /// one entry per Id.
    /// </summary>
    public void GetSoftphoneStatusesFromCache(IMessageSender sender)
    {
        lock (responseCache.Lock)
        {
            sender.SendMultiple(responseCache.softphoneStatuses);
        }
    }

    /// <summary>
    /// Sends one event per id that the registry returns for message.Id, each a copy with Id
    /// replaced. If the registry returns no ids, no event is raised.
    /// </summary>
    public void RouteSoftphoneControlMessage(SoftphoneControl message)
    {
        foreach (var siblingId in softphoneRegistry.GetSiblingIds(message.Id))
        {
            SoftphoneControlReceived?.Invoke(message with { Id = siblingId });
        }
    }

    /// <summary>
    /// Passed on unchanged without caching.
    /// </summary>
    public void RouteTargetSoftphoneMessage(TargetSoftphone message)
    {
        TargetSoftphoneReceived?.Invoke(message);
    }

    /// <summary>
    /// Returns without sending until a DeviceLibraryLoaded event has filled the cache.
    /// </summary>
    public void GetDeviceLibraryVersionFromCache(IMessageSender sender)
    {
        lock (responseCache.Lock)
        {
            if (responseCache.deviceLibraryVersion == null)
            { return; }

            sender.Send(responseCache.deviceLibraryVersion);
        }
    }

    /// <summary>
    /// Caches only the version so clients that connect later can request it.
    /// </summary>
    private void HandleDeviceLibraryLoadedEvent(DeviceLibraryLoaded incomingEvent)
    {
        lock (responseCache.Lock)
        {
            responseCache.deviceLibraryVersion = new DeviceLibraryVersion { Version = incomingEvent.Version };
            DeviceLibraryVersionUpdated?.Invoke(responseCache.deviceLibraryVersion);
        }
    }

    /// <summary>
    /// Nothing is sent until either system information or a public IP has been cached.
    /// </summary>
    public void GetSystemInformationFromCache(IMessageSender sender)
    {
        lock (responseCache.Lock)
        {
            if (responseCache.systemInformation == null)
            { return; }

            sender.Send(responseCache.systemInformation);
        }
    }

    /// <summary>
    /// applicationId is set here and then drives the lock checks in HandleUpdateAppSettings and
    /// LockedSettings. The cached SoftwareVersion is also stored separately on the cache.
    /// </summary>
    private void HandleSystemInformationCollected(SystemInformationCollected systemInformationCollected)
    {
        lock (responseCache.Lock)
        {
            var systemInformation = systemInformationCollected.SystemInformation;

            applicationId = systemInformation.ApplicationId;
            responseCache.SoftwareVersion = systemInformation.SoftwareVersion;

            responseCache.systemInformation = new SystemInformation
            {
                Edition = systemInformation.Edition,
                Version = systemInformation.Version,
                InstalledOn = systemInformation.InstalledOn,
                OsBuild = systemInformation.OsBuild,
                DeviceName = systemInformation.DeviceName,
                Processor = systemInformation.Processor,
                InstalledRam = systemInformation.InstalledRam,
                UsableRam = systemInformation.UsableRam,
                BiosSerialNumber = systemInformation.BiosSerialNumber,
                OperatingSystemSerialNumber = systemInformation.ApplicationId,
                ProductId = systemInformation.ProductId,
                SystemType = systemInformation.SystemType,
                SystemName = systemInformation.SystemName,
                ProcessorType = systemInformation.ProcessorType,
                PenAndTouch = systemInformation.PenAndTouch,
                SystemManufacturer = systemInformation.SystemManufacturer,
                SystemModel = systemInformation.SystemModel,
                TimeZoneUtcOffset = systemInformation.TimeZoneUtcOffset,
                MacAddress = systemInformation.MacAddress,
                SoftwareVersion = systemInformation.SoftwareVersion,
                SoftwareBuild = systemInformation.SoftwareBuild,
                BaseBoardManufacturer = systemInformation.BaseBoardManufacturer,
                BaseBoardProduct = systemInformation.BaseBoardProduct,
                PublicIp = this.responseCache.systemInformation != null ? this.responseCache.systemInformation.PublicIp : systemInformation.PublicIp,
                HostHardware = systemInformation.HostHardware,
                HardwareRevision = systemInformation.HardwareRevision
            };

            SystemInformationUpdated?.Invoke(responseCache.systemInformation);
        }
    }

    /// <summary>
    /// Nothing is sent until at least one interface has been collected.
    /// </summary>
    public void GetNetworkInformationFromCache(IMessageSender sender)
    {
        lock (responseCache.Lock)
        {
            if (responseCache.networkInformation == null)
            { return; }

            sender.Send(responseCache.networkInformation);
        }
    }

    private void HandleNetworkInformationCollected(NetworkInformationCollected networkInformationCollected)
    {
        // Only the first interface is used; the rest are ignored. The list is read before taking
        // the lock.
        var networkInterface = networkInformationCollected.Interfaces.FirstOrDefault();

        // An empty interface list leaves the cached information unchanged and raises no event.
        if (networkInterface == null)
        { return; }

        lock (responseCache.Lock)
        {
            responseCache.networkInformation = new NetworkInformation
            {
                Status802 = networkInterface.Status802,
                ConnectionMode = networkInterface.ConnectionMode,
                ConnectionSpeed = networkInterface.ConnectionSpeed,
                ConnectionType = networkInterface.ConnectionType,
                DnsAlternativeAddress = networkInterface.DnsAlternativeAddress,
                DnsDomain = networkInterface.DnsDomain,
                DnsPrimaryAddress = networkInterface.DnsPrimaryAddress,
                EapMethod = networkInterface.EapMethod,
                Ipv4Address = networkInterface.Ipv4Address,
                Ipv4AddressSource = networkInterface.Ipv4AddressSource,
                Ipv4Gateway = networkInterface.Ipv4Gateway,
                Ipv4Subnet = networkInterface.Ipv4Subnet,
                Ipv4Vlan = networkInterface.Ipv4Vlan,
                Ipv6AddressSource = networkInterface.Ipv6AddressSource,
                Ipv6GlobalAddress = networkInterface.Ipv6GlobalAddress,
                Ipv6LinkLocalAddress = networkInterface.Ipv6LinkLocalAddress,
                Ipv6ULA = networkInterface.Ipv6ULA,
                NtpServer = networkInterface.NtpServer
            };

            NetworkInformationUpdated?.Invoke(responseCache.networkInformation);
        }
    }

    /// <summary>
    /// Nothing is sent until an onboarding status event has arrived.
    /// </summary>
    public void GetMtrOnboardingStatusFromCache(IMessageSender sender)
    {
        lock (responseCache.Lock)
        {
            if (responseCache.mtrOnboardingStatus == null)
            { return; }

            sender.Send(responseCache.mtrOnboardingStatus);
        }
    }

    /// <summary>
    /// Nothing is sent until an MTR settings list has been read.
    /// </summary>
    public void GetMtrSettingsFromCache(IMessageSender sender)
    {
        lock (responseCache.Lock)
        {
            if (responseCache.mtrSettingsList == null)
            { return; }

            sender.Send(responseCache.mtrSettingsList);
        }
    }

    /// <summary>
    /// Null OnboardingUrl and UserSubject become empty strings. SoftwareVersion comes from this
    /// service's version object, not from the event.
    /// </summary>
    private void HandleMtrOnboardingStatusChanged(MtrOnboardingStatusChanged onboardingStatus)
    {
        lock (responseCache.Lock)
        {
            responseCache.mtrOnboardingStatus = new MtrOnboardingStatus
            {
                Status = onboardingStatus.Status,
                Pin = onboardingStatus.Pin,
                OnboardingQrUrl = onboardingStatus.OnboardingQrUrl,
                OnboardingUrl = onboardingStatus.OnboardingUrl ?? string.Empty,
                PinExpiration = onboardingStatus.PinExpiration,
                TenantId = onboardingStatus.TenantId,
                MtrDeviceId = onboardingStatus.MtrDeviceId,
                SoftwareVersion = version.Version,
                PinExpiresAt = onboardingStatus.PinExpiresAt,
                UserSubject = onboardingStatus.UserSubject ?? string.Empty,
                IotConnectionState = onboardingStatus.IotConnectionState,
            };

            MtrOnboardingStatusUpdated?.Invoke(responseCache.mtrOnboardingStatus);
        }
    }

    /// <summary>
    /// Forwarded without caching; RequestId lets the reply be matched to this request.
    /// </summary>
    private void HandleClientLogsPrepare(ClientLogFilesNeeded clientLogFilesNeeded)
    {
        CallsClientLogsPrepare?.Invoke(new PrepareLogs
        {
            RequestId = clientLogFilesNeeded.RequestId,
            DirectoryPath = clientLogFilesNeeded.DirectoryPath
        });
    }

    /// <summary>
    /// Also includes entries loaded from disk by the constructor, so clients see executions that
    /// were still running before a restart.
    /// </summary>
    public void GetDfuExecutionStatusesFromCache(IMessageSender sender)
    {
        lock (responseCache.Lock)
        {
            sender.SendMultiple(responseCache.dfuExecutionStatuses.Values);
        }
    }

    /// <summary>
    /// One message per device that has a cached newer firmware entry.
    /// </summary>
    public void GetAvailableNewerDFUFromCache(IMessageSender sender)
    {
        lock (responseCache.Lock)
        {
            sender.SendMultiple(responseCache.dfuAvailability.Values);
        }
    }

    /// <summary>
    /// Nothing is sent until one of the silent-mode events has arrived.
    /// </summary>
    public void GetSilentUpdateModeFromCache(IMessageSender sender)
    {
        lock (responseCache.Lock)
        {
            if (responseCache.silentUpdateMode == null)
            {
                return;
            }

            sender.Send(responseCache.silentUpdateMode);
        }
    }

    /// <summary>
    /// Keeps one status per DFU request. Terminal states are reported but not kept; other states
    /// are stored, and the disk copy is rewritten only when the status value changes, so
    /// progress-only updates do not write to disk.
    /// </summary>
    internal void HandleDfuStatusChanged(DfuStatusChanged incomingEvent)
    {
        lock (responseCache.Lock)
        {
            // The request id is used as a string key, matching the persisted Dictionary<string,
            // DfuExecutionStatus>.
            var id = incomingEvent.DfuRequestId.ToString();
            responseCache.dfuExecutionStatuses.TryGetValue(id, out var originalStatus);
            var oldStatus = originalStatus?.Status;

            // Succeeded, Failed and Canceled are the terminal states; they remove the request from
            // the cache.
            if (incomingEvent.ScheduleStatus is (DfuStatus.Succeeded or DfuStatus.Failed or DfuStatus.Canceled))
            {
                // If the id was cached, Remove succeeds; if not, oldStatus is null and differs
                // from the terminal status. The save therefore runs for every terminal event.
                if (responseCache.dfuExecutionStatuses.Remove(id) || oldStatus != incomingEvent.ScheduleStatus)
                { this.objects.Save(responseCache.dfuExecutionStatuses, "dfuExecutionStatuses", this.dfuProgramDataPath); }

                // Built separately because the entry has just been removed; clients get the final
                // state once, and later cache reads no longer include it.
                var message = new DfuExecutionStatus
                {
                    DfuRequestId = incomingEvent.DfuRequestId,
                    DeviceId = incomingEvent.DeviceId,
                    Status = incomingEvent.ScheduleStatus,
                    FirmwareDownloadStatus = incomingEvent.DfuFileDownloadStatus,
                    FirmwareSize = incomingEvent.DfuFileDownloadProgressTotal,
                    FirmwareDownloadedSize = incomingEvent.DfuFileDownloadProgressReceived,
                    Progress = incomingEvent.Progress,
                    ErrorCode = incomingEvent.ExecutorReturn,
                    FirmwareVersion = incomingEvent.FirmwareVersion,
                };
                this.DfuExecutionStatusUpdated?.Invoke(message);

                return;
            }

            responseCache.dfuExecutionStatuses[id] = new DfuExecutionStatus
            {
                DfuRequestId = incomingEvent.DfuRequestId,
                DeviceId = incomingEvent.DeviceId,
                Status = incomingEvent.ScheduleStatus,
                FirmwareDownloadStatus = incomingEvent.DfuFileDownloadStatus,
                FirmwareSize = incomingEvent.DfuFileDownloadProgressTotal,
                FirmwareDownloadedSize = incomingEvent.DfuFileDownloadProgressReceived,
                Progress = incomingEvent.Progress,
                ErrorCode = incomingEvent.ExecutorReturn,
                FirmwareVersion = incomingEvent.FirmwareVersion,
            };

            // Example: request R reported twice in the same status with progress 40 then 60 is
            // overwritten both times, but only the first event, which changed the status, triggers
            // a Save.
            if (oldStatus != incomingEvent.ScheduleStatus)
            { this.objects.Save(responseCache.dfuExecutionStatuses, "dfuExecutionStatuses", this.dfuProgramDataPath); }

            this.DfuExecutionStatusUpdated?.Invoke(responseCache.dfuExecutionStatuses[id]);
        }
    }

    /// <summary>
    /// Nothing is sent until automatic update settings have been received.
    /// </summary>
    public void GetDfuAutomaticUpdateFromCache(IMessageSender sender)
    {
        lock (responseCache.Lock)
        {
            if (responseCache.dfuAutomaticUpdate == null)
            { return; }

            sender.Send(responseCache.dfuAutomaticUpdate);
        }
    }

    /// <summary>
    /// Replaces the cached settings as a whole: StartTime, EndTime and CheckInterval.
    /// </summary>
    private void HandleDfuAutomaticUpdateSettingsChanged(DfuAutomaticUpdateSettingsChanged incomingEvent)
    {
        lock (responseCache.Lock)
        {
            responseCache.dfuAutomaticUpdate = new DfuAutomaticUpdateSettings
            {
                StartTime = incomingEvent.StartTime,
                EndTime = incomingEvent.EndTime,
                CheckInterval = incomingEvent.CheckInterval
            };

            DfuAutomaticUpdateUpdated?.Invoke(responseCache.dfuAutomaticUpdate);
        }
    }

    /// <summary>
    /// Nothing is sent until the devices have been enumerated or a device has attached.
    /// </summary>
    public void GetDeviceListFromCache(IMessageSender sender)
    {
        lock (responseCache.Lock)
        {
            if (responseCache.deviceList == null)
            { return; }

            sender.Send(responseCache.deviceList);
        }
    }

    /// <summary>
    /// Enumeration replaces the whole cached list, dropping devices that are not in the new result.
    /// </summary>
    private void HandleDevicesEnumerated(DevicesEnumerated devicesEnumerated)
    {
        lock (responseCache.Lock)
        {
            responseCache.deviceList = new DeviceList
            {
                Devices = devicesEnumerated.DevicesProperties.Select(deviceData => new Device(deviceData)).ToList()
            };

            DeviceListUpdated?.Invoke(responseCache.deviceList);
        }
    }

    /// <summary>
    /// The detached device stays in the list marked Attached false. If it has no
    /// MultiComponentState, both earbuds are set Offline; an existing state is kept. The
    /// DeviceDetached message is cached and raised even when the device was never in the list.
    /// </summary>
    public void HandleDeviceDetached(LensControlService.Events.DeviceDetached deviceDetached)
    {
        lock (responseCache.Lock)
        {
            if (responseCache.deviceList != null && responseCache.deviceList.Devices.Any(d => d.DeviceId == deviceDetached.Properties.DeviceId))
            {
                responseCache.deviceList = new DeviceList
                {
                    Devices = responseCache.deviceList.Devices.Select(d => d.DeviceId == deviceDetached.Properties.DeviceId ?
                        (d with { Attached = false, MultiComponentState = d.MultiComponentState ?? new MultiComponentState { LeftEarbud = DeviceState.Offline, RightEarbud = DeviceState.Offline } }) : d).ToList()
                };
            }

            responseCache.deviceDetached = new LensServiceApi.Messages.DeviceDetached
            {
                DeviceId = deviceDetached.Properties.DeviceId
            };

            DeviceDetachedUpdate?.Invoke(responseCache.deviceDetached);
        }
    }

    /// <summary>
    /// HandleDeviceAttachedOrUpdated needs the lock held here. The list is updated but
    /// DeviceListUpdated is not raised; clients get only the DeviceAttached message.
    /// </summary>
    private void HandleDeviceAttached(LensControlService.Events.DeviceAttached deviceAttached)
    {
        lock (responseCache.Lock)
        {
            this.HandleDeviceAttachedOrUpdated(deviceAttached.Properties);

            responseCache.deviceAttached = new LensServiceApi.Messages.DeviceAttached
            {
                Device = new Device(deviceAttached.Properties)
            };

            DeviceAttachedUpdate?.Invoke(responseCache.deviceAttached);
        }
    }

    /// <summary>
    /// Same flow as HandleDeviceAttached, reported as a DeviceUpdated message.
    /// </summary>
    private void HandleDeviceUpdated(LensControlService.Events.DeviceUpdated deviceUpdated)
    {
        lock (responseCache.Lock)
        {
            this.HandleDeviceAttachedOrUpdated(deviceUpdated.Properties);

            responseCache.deviceUpdated = new LensServiceApi.Messages.DeviceUpdated
            {
                Device = new Device(deviceUpdated.Properties)
            };

            DeviceUpdatedUpdate?.Invoke(responseCache.deviceUpdated);
        }
    }

    /// <summary>
    /// Takes no lock itself, so callers must hold responseCache.Lock, as both in-class callers do.
    /// A matching entry is replaced by a Device built fresh from the data in a new list; otherwise
    /// the device is appended to the existing list in place. If several entries share the id, all
    /// of them are replaced.
    /// </summary>
    public void HandleDeviceAttachedOrUpdated(LensControlService.Utilities.DeviceData device)
    {
        if (responseCache.deviceList == null)
        {
            responseCache.deviceList = new DeviceList();
        }

        if (responseCache.deviceList.Devices.Any(d => d.DeviceId == device.DeviceId))
        {
            responseCache.deviceList = new DeviceList
            {
                Devices = responseCache.deviceList.Devices.Select(d => d.DeviceId == device.DeviceId ? new Device(device) : d).ToList()
            };
        }
        else
        {
            responseCache.deviceList.Devices.Add(new Device(device));
        }
    }

    /// <summary>
    /// Only the latest single setting read is cached, whatever its device. Locks are applied before
    /// caching, so the cached value already includes the policy status.
    /// </summary>
    private void HandleDeviceSetting(DeviceSettingValueRead incomingEvent)
    {
        lock (responseCache.Lock)
        {
            var setting = ApplyLockedSettingToDeviceSetting(incomingEvent);

            responseCache.deviceSetting = new DeviceSetting
            {
                DeviceId = incomingEvent.DeviceId,
                Setting = setting
            };
            this.DeviceSettingUpdated?.Invoke(responseCache.deviceSetting);
        }
    }

    /// <summary>
    /// Returns the setting unchanged when it is not locked; otherwise a copy with Enabled false and
    /// DeviceSettingsPolicy appended to its statuses, null statuses being treated as empty.
    /// </summary>
    private BraroRa.Setting ApplyLockedSettingToDeviceSetting(DeviceSettingValueRead incomingEvent)
    {
        var setting = incomingEvent.Setting;
        if (lockedSettings.CheckIfSettingIsLocked(incomingEvent.DeviceId, setting.Name))
        {
            setting = setting with
            {
                Meta = setting.Meta with
                {
                    Enabled = false,
                    Statuses = (setting.Meta.Statuses ?? Enumerable.Empty<SettingStatus>()).Append(SettingStatus.DeviceSettingsPolicy)
                }
            };
        }
        return setting;
    }

    /// <summary>
    /// Applies the same lock rule as ApplyLockedSettingToDeviceSetting to each setting. Unlike the
    /// metadata cache, this cache stores the locked form, so later lock changes do not alter it.
    /// </summary>
    private void HandleDeviceSettingsRead(DeviceSettingsRead incomingEvent)
    {
        lock (responseCache.Lock)
        {
            // Apply locked setting status to each setting
            var settings = incomingEvent.Settings.Select(s =>
            {
                if (lockedSettings.CheckIfSettingIsLocked(incomingEvent.DeviceId, s.Name))
                {
                    return s with
                    {
                        Meta = s.Meta with
                        {
                            Enabled = false,
                            Statuses = (s.Meta.Statuses ?? Enumerable.Empty<SettingStatus>()).Append(SettingStatus.DeviceSettingsPolicy)
                        }
                    };
                }
                return s;
            })
            .ToImmutableList();

            responseCache.deviceSettingsList = new DeviceSettings
            {
                DeviceId = incomingEvent.DeviceId,
                Settings = settings
            };

            this.DeviceSettingsUpdated?.Invoke(responseCache.deviceSettingsList);
        }
    }

    /// <summary>
    /// Only the most recent single MTR setting is kept.
    /// </summary>
    private void HandleMtrSettingValueRead(MtrSettingValueRead incomingEvent)
    {
        lock (responseCache.Lock)
        {
            responseCache.mtrSetting = new MtrSetting
            {
                Setting = incomingEvent.Setting
            };
            MtrSettingUpdated?.Invoke(responseCache.mtrSetting);
        }
    }

    /// <summary>
    /// Replaces the cached MTR settings list that GetMtrSettingsFromCache sends.
    /// </summary>
    private void HandleMtrSettingsRead(MtrSettingsRead incomingEvent)
    {
        lock (responseCache.Lock)
        {
            responseCache.mtrSettingsList = new MtrSettingsList
            {
                Settings = incomingEvent.Settings
            };

            MtrSettingsUpdated?.Invoke(responseCache.mtrSettingsList);
        }
    }

    /// <summary>
    /// Reports the result of a setting write; nothing is cached even though the lock is taken.
    /// </summary>
    private void HandleMtrSettingUpdated(LensControlService.Events.MtrSettingUpdated incomingEvent)
    {
        lock (responseCache.Lock)
        {
            MtrSettingUpdatedAfterSet?.Invoke(new LensServiceApi.Messages.MtrSettingUpdated
            {
                Name = incomingEvent.Name,
                Status = incomingEvent.Status,
                ErrorDesc = incomingEvent.ErrorDesc
            });
        }
    }

    /// <summary>
    /// Caches the current library log path and level and sends them.
    /// </summary>
    private void HandleLibraryLog(DeviceLibraryLogRetrieved incomingEvent)
    {
        lock (responseCache.Lock)
        {
            responseCache.deviceLibraryLog = new DeviceLibraryLogConfiguration
            {
                Path = incomingEvent.Path,
                LogLevel = incomingEvent.LogLevel
            };

            DeviceLibraryLogUpdated?.Invoke(responseCache.deviceLibraryLog);
        }
    }

    /// <summary>
    /// Only the most recently requested device's firmware list is cached; a request for another
    /// device overwrites it.
    /// </summary>
    private void HandleGetFirmwareListResponse(GetAvailableDeviceFirmwareResponse incomingEvent)
    {
        lock (responseCache.Lock)
        {
            responseCache.firmwareListForDevice = new AvailableDeviceFirmware
            {
                DeviceId = incomingEvent.Response.DeviceId,
                FirmwareList = incomingEvent.Response.FirmwareList,
                NewestFirmwareVersion = incomingEvent.Response.NewestFirmwareVersion
            };

            FirmwareListUpdated?.Invoke(responseCache.firmwareListForDevice);
        }
    }

    /// <summary>
    /// The cache keeps DisplayName, while the SoftphonesRegistered message built from it carries
    /// only Id and Enabled. The registered message is raised before the full list.
    /// </summary>
    private void HandleRegisteredSoftphonesChanged(RegisteredSoftphonesChanged incomingEvent)
    {
        lock (responseCache.Lock)
        {
            responseCache.softphonesList = new SoftphonesList()
            {
                Softphones = incomingEvent.Softphones.Select(s =>
                    new SoftphonesListEntry()
                    {
                        Id = s.Id,
                        DisplayName = s.DisplayName,
                        Enabled = s.Enabled,
                    }
                ).ToList()
            };

            SoftphonesRegisteredUpdated?.Invoke(new SoftphonesRegistered
            {
                Softphones = responseCache.softphonesList.Softphones.Select(s =>
                    new SoftphonesRegisteredEntry()
                    {
                        Id = s.Id,
                        Enabled = s.Enabled,
                    }
                ).ToList()
            });

            SoftphonesListUpdated?.Invoke(responseCache.softphonesList);
        }
    }

    /// <summary>
    /// Keeps at most one status per softphone Id. An existing list entry is removed and re-added
    /// with the new Enabled value, which moves it to the end of the list. Both the list and the
    /// single status are raised.
    /// </summary>
    private void HandleSoftphoneStatusChangeApplied(SoftphoneStatusChangeApplied incomingEvent)
    {
        lock (responseCache.Lock)
        {
            var softphone = incomingEvent.Softphone;

            var status = new SoftphoneStatus()
            {
                Id = softphone.Id,
                Enabled = softphone.Enabled,
                Connected = softphone.Connected,
            };

            var existingEntry = responseCache.softphonesList.Softphones.FirstOrDefault(s => s.Id == softphone.Id);
            if (existingEntry != null)
            {
                responseCache.softphonesList.Softphones.Remove(existingEntry);
                responseCache.softphonesList.Softphones.Add(existingEntry with { Enabled = softphone.Enabled });
            }

            responseCache.softphoneStatuses.RemoveAll(s => s.Id == softphone.Id);
            responseCache.softphoneStatuses.Add(status);

            SoftphonesListUpdated?.Invoke(responseCache.softphonesList);
            SoftphoneStatusUpdated?.Invoke(status);
        }
    }

    /// <summary>
    /// Only the device Id from the event data is forwarded.
    /// </summary>
    private void HandleNewPrimaryDeviceSet(LensControlService.Events.NewPrimaryDeviceSet primaryDevice)
    {
        CallControlPrimaryDeviceSetUpdate?.Invoke(new LensControlService.LensServiceApi.Messages.NewPrimaryDeviceSet
        {
            DeviceId = primaryDevice.Data.Id
        });
    }

    /// <summary>
    /// Only the device path from the event data is forwarded.
    /// </summary>
    private void HandleSetPrimaryDevice(LensControlService.Events.SetPrimaryDevice primaryDevice)
    {
        CallControlSetPrimaryDevice?.Invoke(new LensControlService.LensServiceApi.Messages.SetPrimaryDevice
        {
            DevicePath = primaryDevice.Data.Path
        });
    }

    /// <summary>
    /// The message has no fields; its arrival is the whole signal.
    /// </summary>
    private void HandleGetPrimaryDevice(LensControlService.Events.GetPrimaryDevice d)
    {
        CallControlGetPrimaryDevice?.Invoke(new LensControlService.LensServiceApi.Messages.GetPrimaryDevice
        {
        });
    }

    /// <summary>
    /// Message, Source and Code are forwarded as is, without caching.
    /// </summary>
    private void HandleErrorOccurred(ErrorOccurred incomingEvent)
    {
        this.Error?.Invoke(new Error
        {
            Message = incomingEvent.Message,
            Source = incomingEvent.Source,
            Code = incomingEvent.Code,
        });
    }

    /// <summary>
    /// Reports a setting's slew state per device; nothing is cached.
    /// </summary>
    private void HandleDeviceSettingSlewStatus(DeviceSettingSlewStatus slewStatus)
    {
        DeviceSettingSlewUpdated?.Invoke(new DeviceSettingSlewUpdated()
        {
            DeviceId = slewStatus.DeviceId,
            SettingName = slewStatus.SettingName,
            Value = slewStatus.Value,
            Active = slewStatus.Active,
            Status = slewStatus.Status,
            ErrorDesc = slewStatus.ErrorDesc
        });
    }

    /// <summary>
    /// The cast requires Parameters to be an ImmutableDictionary&lt;string, object&gt; at runtime;
    /// any other dictionary type throws InvalidCastException.
    /// </summary>
    private void HandleGoogleAnalyticsEventSent(GoogleAnalyticsEventSent googleAnalyticsEventSent)
    {
        GoogleAnalyticsSentReceived?.Invoke(new GAnalyticsSent
        {
            Name = googleAnalyticsEventSent.Name,
            Parameters = (ImmutableDictionary<string, object>)googleAnalyticsEventSent.Parameters
        });
    }

    /// <summary>
    /// The message has no fields; the event only marks completion.
    /// </summary>
    private void HandleCloudDiagnosticComplete(CloudDiagnosticComplete d)
    {
        CloudDiagnosticEnded?.Invoke(new CloudDiagnosticEnd());
    }

    /// <summary>
    /// Only FrameId is forwarded to the client.
    /// </summary>
    private void HandleSnapshotConsentRequested(SnapshotConsentRequested consentRequest)
    {
        SendRequestSnapshotConsent?.Invoke(new RequestSnapshotConsent
        {
            FrameId = consentRequest.FrameId
        });
    }

    /// <summary>
    /// The log archive is passed on as a Base64 string together with RequestId, Status and Error,
    /// without caching.
    /// </summary>
    private void HandleMIRIVOLogsReady(MIRIVOLogsReady mirivoLogsReady)
    {
        MIRIVOLogsCollectedReceived?.Invoke(new MIRIVOLogsCollected
        {
            RequestId = mirivoLogsReady.RequestId,
            LogArchiveBase64 = mirivoLogsReady.LogArchiveBase64,
            Status = mirivoLogsReady.Status,
            Error = mirivoLogsReady.Error,
        });
    }
}
