/*
 * Connects one TCP client to the service's internal event bus. JSON messages read from the socket
 * are dispatched by type to handler methods. Most handlers republish the request as a bus event
 * through a per-connection subscription, and a few answer straight from the message provider's
 * cache. After the client sends RegisterClient, the handler attaches to message provider events
 * for only the message types the client listed, and forwards each one back over the socket.
 * Registration also settles optional encryption and pushes current cached state, and teardown on
 * disconnect or Dispose publishes ClientUnregistered at most once.
 */
namespace LensControlService.LensServiceApi.SocketServer;

using LensControlService.Events;
using LensControlService.Interfaces;
using LensControlService.JsonMessageClient;
using LensControlService.LensServiceApi.Messages;
using LensControlService.LensServiceApi.Messages.Dfu;
using LensControlService.LensServiceApi.Messages.Devices.Password;
using LensControlService.LensServiceApi.Messages.Miscellaneous;
using LensControlService.BraroRa;
using DeviceAttached = LensControlService.LensServiceApi.Messages.DeviceAttached;
using DeviceUpdated = LensControlService.LensServiceApi.Messages.DeviceUpdated;
using DeviceDetached = LensControlService.LensServiceApi.Messages.DeviceDetached;
using SetPrimaryDevice = LensControlService.LensServiceApi.Messages.SetPrimaryDevice;
using GetPrimaryDevice = LensControlService.LensServiceApi.Messages.GetPrimaryDevice;
using NewPrimaryDeviceSet = LensControlService.LensServiceApi.Messages.NewPrimaryDeviceSet;
using MtrSettingUpdated = LensControlService.LensServiceApi.Messages.MtrSettingUpdated;
using ClientRegistered = LensControlService.LensServiceApi.Messages.ClientRegistered;
using UpdateAppSettings = LensControlService.LensServiceApi.Messages.UpdateAppSettings;
using LensControlService.Interfaces.Version;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System.Net.Sockets;
using System.Threading;

/// <summary>
/// One instance serves each connection. It owns the JsonSocketClient and the bus subscription
/// created in its constructor and releases both in Dispose. It also implements IMessageSender, so
/// message provider cache methods can be handed this instance and write their replies back through
/// Send.
/// </summary>
internal class ClientHandler : IDisposable, IMessageSender
{
    /// <summary>
    /// Cancelled when the socket reports a disconnect and disposed in Dispose.
    /// </summary>
    private readonly CancellationTokenSource cancellation = new();
    private readonly IMessageProvider messageProvider;
    private readonly ILogger logger;
    /// <summary>
    /// Holds the simple type names of the outbound message types the client listed in
    /// RegisterClient. SubscribedTo compares them with typeof(T).Name, so the match is exact and
    /// case-sensitive: "DeviceList" matches and "devicelist" does not. The set is ignored while
    /// subscribedToAllMessageTypes is true.
    /// </summary>
    private readonly HashSet<string> subscribedMessageTypes = [];
    /// <summary>
    /// Bus subscription named after this handler's Id. Every inbound request that becomes an event
    /// is published through it, and it is disposed with the handler.
    /// </summary>
    private readonly ISubscription subscription;
    private readonly IConfiguration configuration;
    private readonly ILensControlServiceVersion version;
    private readonly JsonSocketClient client;
    /// <summary>
    /// True when the latest RegisterClient carried an empty subscription list, which means every
    /// outbound type is forwarded. Before any registration this flag is false and the set is empty,
    /// so SubscribedTo returns false for every type and no provider events are attached.
    /// </summary>
    private bool subscribedToAllMessageTypes;
    /// <summary>
    /// Set after the first RegisterClient, so the bus ClientRegistered event is published once per
    /// connection even if the client registers again with a different list.
    /// </summary>
    private bool registered;
    /// <summary>
    /// Set at the start of Dispose. The Disconnected callback checks it, so a disconnect reported
    /// after disposal does not publish, does not cancel the disposed token source and does not
    /// raise Closed.
    /// </summary>
    private bool isDisposed;
    /// <summary>
    /// An int instead of a bool so that Interlocked.CompareExchange can switch it from 0 to 1
    /// atomically; 1 means ClientUnregistered has been published.
    /// </summary>
    private int clientUnregisteredPublished;
    /// <summary>
    /// Name from the latest RegisterClient. It stays empty if the client never registers, and
    /// ClientUnregistered then carries that empty name.
    /// </summary>
    private string clientName = string.Empty;

    /// <summary>
    /// Socket buffer size used when Socket:TcpBufferSize is missing or is not an integer.
    /// </summary>
    private const int DefaultBufferSize = 4096;
    /// <summary>
    /// Per-connection identity, used in every log line and in the bus subscription name.
    /// </summary>
    public Guid Id { get; } = Guid.NewGuid();

    /// <summary>
    /// Raised only from the socket's Disconnected callback, after ClientUnregistered is published
    /// and the token is cancelled. Dispose does not raise it.
    /// </summary>
    public event Action? Closed;

    internal ClientHandler(TcpClient tcpClient,
        IConfiguration configuration,
        ILoggerFactory loggerFactory,
        IBus eventBus,
        ILensControlServiceVersion version,
        IMessageProvider messageProvider)
    {
        this.messageProvider = messageProvider;
        this.configuration = configuration;
        this.version = version;
        logger = loggerFactory.CreateLogger<ClientHandler>();
        logger.LogInformation("{NameofResult}[{Id}] Creating", nameof(ClientHandler), Id);

        // A configured value of "8192" gives an 8192-byte buffer. A missing key makes the lookup
        // null, TryParse returns false and the 4096 default is used; any non-numeric text gives
        // the same result.
        if (int.TryParse(this.configuration["Socket:TcpBufferSize"], out var tcpBufferSize))
        {
            client = new JsonSocketClient(loggerFactory.CreateLogger<JsonSocketClient>(), tcpClient, tcpBufferSize);
        }
        else
        {
            client = new JsonSocketClient(loggerFactory.CreateLogger<JsonSocketClient>(), tcpClient, DefaultBufferSize);
        }

        // Each inbound handler is registered before client.Start, so a handler is in place before
        // any message can arrive. The type of the incoming message selects the method, and method
        // names do not always echo the type: GetDeviceLibraryVersion goes to
        // HandleGetApiVersionMessage and RestoreDefaults goes to HandleDeviceListCleanup.
        client.RegisterMessageHandler<RegisterClient>(HandleRegisterAppMessage);
        client.RegisterMessageHandler<GetDeviceLibraryVersion>(HandleGetApiVersionMessage);
        client.RegisterMessageHandler<GetDeviceList>(HandleGetDeviceListMessage);
        client.RegisterMessageHandler<Messages.MtrOnboardingReset>(HandleMtrOnboardingReset);
        client.RegisterMessageHandler<Messages.MtrOnboardingVerification>(HandleMtrOnboardingVerification);
        client.RegisterMessageHandler<Messages.MtrOnboardingMethod>(HandleMtrOnboardingMethod);
        client.RegisterMessageHandler<GetMtrSetting>(HandleGetMtrSetting);
        client.RegisterMessageHandler<GetMtrSettings>(HandleGetMtrSettings);
        client.RegisterMessageHandler<SetMtrSetting>(HandleSetMtrSettings);

        client.RegisterMessageHandler<GetDeviceSettings>(HandleGetCurrentSettings);
        client.RegisterMessageHandler<GetDeviceSettingsMetadata>(HandleGetDeviceSettingsMetadata);
        client.RegisterMessageHandler<SetDeviceSetting>(HandleSetSettings);
        client.RegisterMessageHandler<SlewDeviceSetting>(HandleSlewDeviceSetting);
        client.RegisterMessageHandler<GetDeviceSetting>(HandleGetSetting);
        client.RegisterMessageHandler<PostponeDFU>(HandlePostponeDFU);
        client.RegisterMessageHandler<ScheduleDfuExecution>(HandleExecuteDfu);
        client.RegisterMessageHandler<RebootDevice>(HandleResetDevice);
        client.RegisterMessageHandler<GetAvailableDeviceFirmware>(HandleGetAvailableDeviceFirmware);
        client.RegisterMessageHandler<CancelDfu>(HandleCancelDfu);
        client.RegisterMessageHandler<GetDeviceLibraryLogConfiguration>(HandleGetLog);
        client.RegisterMessageHandler<SetDeviceLibraryLogConfiguration>(HandleSaveLog);
        client.RegisterMessageHandler<DfuAutomaticUpdateSettings>(HandleDfuAutomaticUpdate);
        client.RegisterMessageHandler<RegisterSoftphones>(HandleRegisterSoftphones);
        client.RegisterMessageHandler<GetSoftphonesList>(HandleGetSoftphoneList);
        client.RegisterMessageHandler<SoftphoneStatus>(HandleSoftphoneStatus);
        client.RegisterMessageHandler<SoftphoneControl>(HandleSoftphoneControl);
        client.RegisterMessageHandler<GetDeviceDFUStatus>(HandleAvailableNewerDfu);
        client.RegisterMessageHandler<RestoreDefaults>(HandleDeviceListCleanup);
        client.RegisterMessageHandler<RemoveDevice>(HandleRemoveDevice);
        client.RegisterMessageHandler<PrimaryDevice>(HandlePrimaryDevice);
        client.RegisterMessageHandler<SetPrimaryDeviceRequest>(HandleSetPrimaryDeviceRequest);
        client.RegisterMessageHandler<GetPrimaryDeviceRequest>(HandleGetPrimaryDeviceRequest);
        client.RegisterMessageHandler<CallEvent>(HandleCallEvent);
        client.RegisterMessageHandler<InCall>(HandleInCall);
        client.RegisterMessageHandler<AcousticIncident>(HandleAcousticIncident);
        client.RegisterMessageHandler<ConversationAnalyticsEvent>(HandleConversationAnalyticsEvent);
        client.RegisterMessageHandler<LinkQualityEvent>(HandleLinkQualityEvent);
        client.RegisterMessageHandler<TwaEvent>(HandleTwaEvent);
        client.RegisterMessageHandler<GetAvailableSoftwareUpdate>(HandleGetAvailableNewerSoftwareVersion);
        client.RegisterMessageHandler<ExecuteSoftwareUpdate>(HandleExecuteSoftwareUpdate);
        client.RegisterMessageHandler<GetJWTForTenantToken>(HandleGetJWTForTenantToken);
        client.RegisterMessageHandler<RegisterEndUserApplication>(HandleRegisterEndUserApplication);
        client.RegisterMessageHandler<RegisterEndUserApplicationWithTenantToken>(HandleRegisterEndUserApplicationWithTenantToken);
        client.RegisterMessageHandler<TargetSoftphone>(HandleTargetSoftphone);
        client.RegisterMessageHandler<CloudSpeedTestResult>(HandleSpeedTest);
        client.RegisterMessageHandler<PostponeSoftwareUpdate>(HandlePostponeSoftwareUpdate);
        client.RegisterMessageHandler<GetCallUsage>(HandleGetCallUsage);
        client.RegisterMessageHandler<SetCurrentUserCredentials>(HandleCurrentUserCredentials);
        client.RegisterMessageHandler<LogCurrentUserOut>(HandleUserLoggedOut);
        client.RegisterMessageHandler<GetTenantAccessorPendingInvitations>(HandleGetTenantAccessorPendingInvitations);
        client.RegisterMessageHandler<TenantAccesorUserAcceptInvitation>(HandleTenantAccesorUserAcceptInvitation);
        client.RegisterMessageHandler<TenantAccesorUserDeclineInvitation>(HandleTenantAccesorUserDeclineInvitation);
        client.RegisterMessageHandler<SetSilentUpdateMode>(HandleSetSilentUpdateMode);
        client.RegisterMessageHandler<LogsPrepared>(HandleClientLogsConfirmed);
        client.RegisterMessageHandler<GAnalyticsSent>(HandleGoogleAnalyticsSent);
        client.RegisterMessageHandler<CloudDiagnosticStart>(HandleCloudDiagnosticStart);
        client.RegisterMessageHandler<SimulateSnapshotConsentRequest>(HandleSimulateSnapshotConsentRequest);
        client.RegisterMessageHandler<SnapshotConsentResult>(HandleSnapshotConsentResult);
        client.RegisterMessageHandler<AppSettingsUpdated>(HandleAppSettingsUpdated);
        client.RegisterMessageHandler<CollectMIRIVOLogs>(HandleCollectMIRIVOLogs);

        // The subscription must exist before Start, because the handlers and the Disconnected
        // callback publish through it as soon as traffic begins. Putting the Id in the name keeps
        // the subscriptions of concurrent connections apart.
        subscription = eventBus.Subscribe($"{nameof(ClientHandler)}[{Id}]");
        // On disconnect the steps run in a fixed order: publish that the client is gone, cancel
        // the token, then notify the owner through Closed.
        client.Disconnected += () =>
        {
            if (isDisposed)
            {
                return;
            }
            logger.LogInformation("{NameofClientHandler}[{Id}] disconnected", nameof(ClientHandler), Id);
            // Shares the once-only guard with Dispose, so whichever of disconnect and Dispose runs
            // first publishes ClientUnregistered and the other publishes nothing.
            TryPublishClientUnregistered();
            cancellation.Cancel();
            this.Closed?.Invoke();
        };
        // Starting last means the socket delivers messages only after all handlers, the
        // subscription and the disconnect callback are in place.
        client.Start();
    }

    /// <summary>
    /// Only the tenant id is carried over into the bus event.
    /// </summary>
    private void HandleUserLoggedOut(LogCurrentUserOut userLoggedOutEventReceived)
    {
        subscription.Publish(new UserLoggedOutInClient { TenantId = userLoggedOutEventReceived.TenantId });
    }

    /// <summary>
    /// The tenant id, JWT and tenant token travel together in one bus event. Nothing is checked or
    /// transformed here.
    /// </summary>
    private void HandleCurrentUserCredentials(SetCurrentUserCredentials currentUserCredentials)
    {
        subscription.Publish(new CurrentUserCredentialsReceivedFromClient { TenantId = currentUserCredentials.TenantId, JwtToken = currentUserCredentials.JwtToken, TenantToken = currentUserCredentials.TenantToken });
    }

    /// <summary>
    /// Only the component name is forwarded with the postpone request.
    /// </summary>
    private void HandlePostponeSoftwareUpdate(PostponeSoftwareUpdate update)
    {
        subscription.Publish(new PostponeSoftwareUpdateRequested { Component = update.Component });
    }

    private void HandleGetCallUsage(GetCallUsage request)
    {
        subscription.Publish(new GetCallUsageRequested() { TenantId = request.TenantId, JwtToken = request.JwtToken, TenantToken = request.TenantToken });
    }

    /// <summary>
    /// Copies each speed-test measurement field one to one into SpeedTestInfo for the bus.
    /// </summary>
    private void HandleSpeedTest(CloudSpeedTestResult request)
    {
        subscription.Publish(new SpeedTestInfo
        {
            DownloadMbps = request.DownloadMbps,
            EndTime = request.EndTime,
            PingLatencyMs = request.PingLatencyMs,
            PingLossPercent = request.PingLossPercent,
            PingJitterMs = request.PingJitterMs,
            UploadMbps = request.UploadMbps
        });
    }

    private void HandlePostponeDFU(PostponeDFU dFU)
    {
        subscription.Publish(new PostponeDFURequested { DeviceId = dFU.DeviceId });
    }

    /// <summary>
    /// The check request and the execution request below both name a component; execution also
    /// names the target version.
    /// </summary>
    private void HandleGetAvailableNewerSoftwareVersion(GetAvailableSoftwareUpdate request)
    {
        subscription.Publish(new AvailableSoftwareUpdateCheckRequested { Component = request.Component });
    }
    private void HandleExecuteSoftwareUpdate(ExecuteSoftwareUpdate request)
    {
        subscription.Publish(new SoftwareUpdateExecutionRequested { Component = request.Component, TargetVersion = request.TargetVersion });
    }

    /// <summary>
    /// No fields are read from the RestoreDefaults message; its arrival alone publishes
    /// DeviceListCleanupRequested.
    /// </summary>
    private void HandleDeviceListCleanup(RestoreDefaults cleanup)
    {
        subscription.Publish(new DeviceListCleanupRequested());
    }


    /// <summary>
    /// Public send path. The provider event forwarders use it, and so do messageProvider cache
    /// methods when they are handed this instance. Unlike the registration reply, it does not ask
    /// the socket client to bypass encryption, so these messages go out under the UseEncryption
    /// setting chosen during registration.
    /// </summary>
    public void Send<T>(T message) where T : LensClientApiMessage
    {
        client.Send(message, bypassEncryption: false);
    }

    /// <summary>
    /// Sends the messages in enumeration order, one Send per element. An empty sequence sends
    /// nothing.
    /// </summary>
    public void SendMultiple<T>(IEnumerable<T> messages) where T : LensClientApiMessage
    {
        foreach (var message in messages)
        {
            Send(message);
        }
    }

    /// <summary>
    /// This handles the GetDeviceDFUStatus request; it publishes a newer-firmware check for the one
    /// device named by DeviceId.
    /// </summary>
    private void HandleAvailableNewerDfu(GetDeviceDFUStatus dFU)
    {
        subscription.Publish(new GetAvailableNewerDFURequest { DeviceId = dFU.DeviceId });
    }

    /// <summary>
    /// Cancellation is keyed by DfuRequestId, not by device id.
    /// </summary>
    private void HandleCancelDfu(CancelDfu obj)
    {
        subscription.Publish(new DfuCancellationRequested { DfuRequestId = obj.DfuRequestId });
    }

    /// <summary>
    /// Both silent-update flags are passed to the event constructor by position: the app flag
    /// first, then the devices flag.
    /// </summary>
    private void HandleSetSilentUpdateMode(SetSilentUpdateMode silentUpdateMode)
    {
        subscription.Publish(new SilentUpdateModeChangeRequested(silentUpdateMode.SilentAppUpdate, silentUpdateMode.SilentDevicesUpdate));
    }

    /// <summary>
    /// Logs the analytics event name and the parameter count, then publishes the name and
    /// parameters unchanged.
    /// </summary>
    private void HandleGoogleAnalyticsSent(GAnalyticsSent request)
    {
        logger.LogInformation("{NameofClientHandler}[{Id}] Handling GAnalyticsSent: {Name} with {ParameterCount} parameters", nameof(ClientHandler), Id, request.Name, request.Parameters.Count);
        subscription.Publish(new SendingGoogleAnalyticsEventRequested()
        {
            Name = request.Name,
            Parameters = request.Parameters
        });

    }

    /// <summary>
    /// Starts the consent flow without a real snapshot. It publishes SnapshotConsentRequested with
    /// the fixed FrameId "SimulatedFrameId" in place of a captured frame's id.
    /// </summary>
    private void HandleSimulateSnapshotConsentRequest(SimulateSnapshotConsentRequest request)
    {
        logger.LogInformation("Room onboarding client is starting a simulated consent request");

        subscription.Publish(new SnapshotConsentRequested()
        {
            FrameId = "SimulatedFrameId"
        });
    }

    /// <summary>
    /// The consent decision and the FrameId pass through unchanged. The FrameId is what ties this
    /// answer to the request that carried the same id.
    /// </summary>
    private void HandleSnapshotConsentResult(SnapshotConsentResult result)
    {
        logger.LogInformation("Received Snapshot Consent Result from MIRIVO: {Consent}", result.Consent);
        subscription.Publish(new SnapshotConsentResponse()
        {
            Consent = result.Consent,
            FrameId = result.FrameId,
        });
    }

    /// <summary>
    /// Converts each incoming setting into a SettingPayload. Constraints stay null when the client
    /// sent none; otherwise only PossibleValues is copied into a new SettingConstraints. ToArray
    /// runs the projection once, so the event holds a fixed array and not a lazy query over the
    /// request.
    /// </summary>
    private void HandleAppSettingsUpdated(AppSettingsUpdated request)
    {
        var settings = request.Settings.Select(s => new SettingPayload
        {
            Name = s.Name,
            Value = s.Value,
            Constraints = s.Constraints is null ? null : new SettingConstraints
            {
                PossibleValues = s.Constraints.PossibleValues
            }
        }).ToArray();

        var @event = new AppSettingsUpdatedEvent { Settings = settings };
        subscription.Publish(@event);
    }
    /// <summary>
    /// Runs the managed cleanup, then SuppressFinalize so the runtime skips finalization for this
    /// instance.
    /// </summary>
    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Cleanup runs at most once because the flag is set before any step: a second Dispose returns
    /// early, and so does a Disconnected callback that arrives afterwards. The order matters.
    /// ClientUnregistered must be published before the subscription it goes through is disposed.
    /// Provider events are detached before the socket client is disposed, so no forwarder calls
    /// Send on a disposed client. With disposing false, only the flag is set.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (!isDisposed)
        {
            isDisposed = true;

            if (disposing)
            {
                TryPublishClientUnregistered();
                UnsubscribeFromEvents();
                subscription.Dispose();
                client.Dispose();
                cancellation?.Dispose();
            }
        }
    }

    /// <summary>
    /// CompareExchange writes 1 only if the field still holds 0, and it returns the old value.
    /// Exactly one caller sees 0 and publishes; every later call sees 1 and skips. The name is read
    /// when the event is published, so it is whatever the last RegisterClient set, or empty.
    /// </summary>
    private void TryPublishClientUnregistered()
    {
        if (Interlocked.CompareExchange(ref clientUnregisteredPublished, 1, 0) == 0)
        {
            subscription.Publish(new ClientUnregistered { Name = clientName });
        }
    }

    /// <summary>
    /// Handles RegisterClient, which may arrive more than once; each call replaces the previous
    /// subscription list completely instead of merging. The steps are: record the name, rebuild the
    /// subscription set, re-attach provider events, settle encryption, acknowledge, announce on the
    /// bus the first time only, then push cached state for each subscribed type.
    /// </summary>
    private void HandleRegisterAppMessage(RegisterClient request)
    {
        clientName = request.Name;
        logger.LogInformation("{NameofClientHandler}[{Id}] Registering {RequestName} application, subscriptions (empty means all): [{RequestSubscriptions}]", nameof(ClientHandler), Id, request.Name, string.Join(", ", request.Subscriptions));

        // Both forms of the subscription are reset before the new list is applied. A client that
        // first asked for everything and then sends ["Error"] ends up subscribed to Error alone.
        subscribedToAllMessageTypes = false;
        subscribedMessageTypes.Clear();

        // An empty list means everything: Subscriptions [] sets the all flag, while ["DeviceList",
        // "Error"] adds two names and leaves the flag false. Duplicate names collapse in the
        // HashSet.
        if (!request.Subscriptions.Any())
        {
            subscribedToAllMessageTypes = true;
        }
        else
        {
            request.Subscriptions.ForEach(messageType => subscribedMessageTypes.Add(messageType));
        }

        // Update event subscriptions
        UnsubscribeFromEvents();
        // Attaching only after the full detach above keeps a repeat registration from adding the
        // same forwarder twice, which would send every message of that type twice. The detach also
        // drops types the new list no longer names.
        SubscribeToEvents();

        // Encryption is settled before the acknowledgement, because ClientRegistered reports
        // UseEncryption and carries the service public key.
        SetupEncryptionIfNeeded(request);

        // The acknowledgement is sent before the cached messages below. Those messages go out
        // through Send and so follow the encryption setting just made.
        SendMessageClientRegistered(request);

        // clientName is already updated at this point, so the first announcement uses the first
        // registered name. Later registrations change the name that ClientUnregistered will carry
        // but publish nothing here.
        if (!registered)
        {
            subscription.Publish(new Events.ClientRegistered { Name = clientName });
        }
        registered = true;

        // Send cached data directly to the client, this behavior is kept for original behavior
        if (SubscribedTo<DeviceList>())
        {
            messageProvider.GetDeviceListFromCache(this);
        }

        // DfuExecutionStatus history is pushed only when the client subscribed and
        // LcsApiServer:SendHistoricalDfuNotifications is true. A missing setting counts as true,
        // so only an explicit false suppresses the push. The live DfuExecutionStatusUpdated
        // forwarding is not affected by this setting.
        if (SubscribedTo<DfuExecutionStatus>() && configuration.GetValue("LcsApiServer:SendHistoricalDfuNotifications", true))
        {
            messageProvider.GetDfuExecutionStatusesFromCache(this);
        }

        if (SubscribedTo<MtrOnboardingStatus>())
        {
            messageProvider.GetMtrOnboardingStatusFromCache(this);
        }

        if (SubscribedTo<DfuAutomaticUpdateSettings>())
        {
            messageProvider.GetDfuAutomaticUpdateFromCache(this);
        }

        if (SubscribedTo<SystemInformation>())
        {
            messageProvider.GetSystemInformationFromCache(this);
        }

        if (SubscribedTo<NetworkInformation>())
        {
            messageProvider.GetNetworkInformationFromCache(this);
        }

        if (SubscribedTo<DeviceSettingsMetadata>())
        {
            messageProvider.GetDevicesSettingsMetadataFromCache(this);
        }

        if (SubscribedTo<DeviceDFUStatus>())
        {
            messageProvider.GetAvailableNewerDFUFromCache(this);
        }

        // The softphone list and the softphone statuses are pushed separately, each gated by its
        // own subscription name.
        if (SubscribedTo<SoftphonesList>())
        {
            messageProvider.GetSoftphonesListFromCache(this);
        }

        if (SubscribedTo<SoftphoneStatus>())
        {
            messageProvider.GetSoftphoneStatusesFromCache(this);
        }

        // This message is not cached: SendLcsConfigurationInformation builds it from configuration
        // on each registration.
        if (SubscribedTo<LcsConfigurationInformation>())
        {
            SendLcsConfigurationInformation();
        }

        if (SubscribedTo<SilentUpdateMode>())
        {
            messageProvider.GetSilentUpdateModeFromCache(this);
        }

        logger.LogDebug("{NameofClientHandler}[{Id}] Application {ApplicationName} finished registering", nameof(ClientHandler), Id, request.Name);
    }

    /// <summary>
    /// Encryption is optional and never blocks registration. No request, or a key the socket client
    /// rejects, leaves UseEncryption false and registration continues unencrypted. Only an accepted
    /// key turns encryption on. UseEncryption is set on every call, so a later RegisterClient can
    /// turn it off again.
    /// </summary>
    private void SetupEncryptionIfNeeded(RegisterClient request)
    {
        if (!request.UseEncryption)
        {
            logger.LogInformation("{NameofClientHandler}[{Id}] Client {ClientName} did not request encryption, proceeding without it", nameof(ClientHandler), Id, clientName);
            client.UseEncryption = false;
            return;
        }

        // SetClientsPublicKey reports whether the key was accepted; the warning below names PKCS#1
        // as the expected format.
        if (!client.SetClientsPublicKey(request.PublicKey))
        {
            logger.LogWarning("{NameofClientHandler}[{Id}] Client {ClientName} provided invalid public key, expected format is PKCS#1. Proceeding without encryption", nameof(ClientHandler), Id, clientName);
            client.UseEncryption = false;
            return;
        }

        client.UseEncryption = true;
    }

    /// <summary>
    /// Built after encryption is settled. PublicKey carries the service's own key only when
    /// encryption is on and is null otherwise.
    /// </summary>
    private void SendMessageClientRegistered(RegisterClient request)
    {
        var clientRegisteredMessage = new ClientRegistered
        {
            ServiceVersion = version.Version,
            ServiceProductName = version.ProductName,
            UseEncryption = client.UseEncryption,
            PublicKey = client.UseEncryption ? client.LcsPublicKey : null
        };
        // Sent with bypassEncryption, so the acknowledgement that reports the outcome and delivers
        // the service key is not itself encrypted.
        client.Send(clientRegisteredMessage, bypassEncryption: true);
    }

    /// <summary>
    /// Answered from the cache only when the client subscribed to DeviceLibraryVersion; otherwise
    /// the request is dropped with no reply.
    /// </summary>
    private void HandleGetApiVersionMessage(GetDeviceLibraryVersion request)
    {
        if (SubscribedTo<DeviceLibraryVersion>())
        {
            messageProvider.GetDeviceLibraryVersionFromCache(this);
        }
    }

    /// <summary>
    /// Follows the same pattern for the device list: a client not subscribed to DeviceList gets
    /// nothing back.
    /// </summary>
    private void HandleGetDeviceListMessage(GetDeviceList request)
    {
        if (SubscribedTo<DeviceList>())
        {
            messageProvider.GetDeviceListFromCache(this);
        }
    }

    /// <summary>
    /// Only SkipUnregisterDevice is forwarded with the reset request.
    /// </summary>
    private void HandleMtrOnboardingReset(Messages.MtrOnboardingReset request)
    {
        subscription.Publish(new MtrOnboardingResetRequested { SkipUnregisterDevice = request.SkipUnregisterDevice });
    }

    private void HandleMtrOnboardingVerification(Messages.MtrOnboardingVerification request)
    {
        subscription.Publish(new MtrOnboardingVerificationRequested());
    }

    /// <summary>
    /// The request id, file path and error from the client's LogsPrepared message are passed
    /// through unchanged.
    /// </summary>
    private void HandleClientLogsConfirmed(LogsPrepared logsPrepared)
    {
        subscription.Publish(new ClientLogFileReady
        {
            RequestId = logsPrepared.RequestId,
            FilePath = logsPrepared.FilePath,
            Error = logsPrepared.Error
        });
    }

    private void HandleMtrOnboardingMethod(Messages.MtrOnboardingMethod request)
    {
        subscription.Publish(new MtrOnboardingMethodSelected { SelectedOnboardingMethod = request.SelectedOnboardingMethod });
    }

    /// <summary>
    /// The setting name and value pass through to the bus unchanged.
    /// </summary>
    private void HandleSetMtrSettings(SetMtrSetting request)
    {
        subscription.Publish(new MtrSettingUpdateRequested { Name = request.Name, Value = request.Value });
    }

    private void HandleGetMtrSetting(GetMtrSetting request)
    {
        subscription.Publish(new MtrSettingValueRequested { Name = request.Name });
    }

    private void HandleGetMtrSettings(GetMtrSettings request)
    {
        subscription.Publish(new MtrSettingsRequested());
    }

    private void HandleGetCurrentSettings(GetDeviceSettings request)
    {
        subscription.Publish(new DeviceSettingsRequested { DeviceId = request.DeviceId });
    }

    /// <summary>
    /// HandleGetCurrentSettings publishes a bus request, but metadata is answered from the cache
    /// here, for the single DeviceId, and only for clients subscribed to DeviceSettingsMetadata.
    /// </summary>
    private void HandleGetDeviceSettingsMetadata(GetDeviceSettingsMetadata request)
    {
        if (SubscribedTo<DeviceSettingsMetadata>())
        {
            messageProvider.GetDeviceSettingsMetadataFromCache(this, request.DeviceId);
        }
    }

    /// <summary>
    /// Tags the request with UpdateRequestSource.Client. The compound value comes from the
    /// request's own GetBusListSettingsValueCompound and is sent alongside the plain Value.
    /// </summary>
    private void HandleSetSettings(SetDeviceSetting request)
    {
        subscription.Publish(new DeviceSettingUpdateRequested
        {
            DeviceId = request.DeviceId,
            SettingName = request.Name,
            SettingValue = request.Value,
            AutoMode = request.AutoMode,
            SettingValueCompound = request.GetBusListSettingsValueCompound(),
            Source = UpdateRequestSource.Client,
        });
    }

    /// <summary>
    /// The slew's target value, active flag and rate are carried over unchanged.
    /// </summary>
    private void HandleSlewDeviceSetting(SlewDeviceSetting request)
    {
        subscription.Publish(new DeviceSettingSlewRequested
        {
            DeviceId = request.DeviceId,
            SettingName = request.SettingName,
            Value = request.Value,
            Active = request.Active,
            Rate = request.Rate,
        });
    }

    private void HandleGetSetting(GetDeviceSetting request)
    {
        subscription.Publish(new DeviceSettingValueRequested { DeviceId = request.DeviceId, SettingName = request.Name });
    }

    /// <summary>
    /// IsTimeToExecuteDfu is always set to true for a client-scheduled DFU. The request's Id,
    /// target device, DFU type and firmware details are copied alongside it.
    /// </summary>
    private void HandleExecuteDfu(ScheduleDfuExecution request)
    {
        subscription.Publish(new ScheduleDfuRequested
        {
            Id = request.Id,
            DeviceId = request.DeviceId,
            DfuType = request.DfuType,
            FirmwareFile = request.FirmwareFile,
            FirmwareId = request.FirmwareId,
            IsTimeToExecuteDfu = true,
            FirmwareVersion = request.FirmwareVersion,
        });
    }

    private void HandleResetDevice(RebootDevice request)
    {
        subscription.Publish(new DeviceRebootRequested { DeviceId = request.DeviceId });
    }

    /// <summary>
    /// The whole request object is wrapped in the event instead of being copied field by field.
    /// </summary>
    private void HandleGetAvailableDeviceFirmware(GetAvailableDeviceFirmware request)
    {
        subscription.Publish(new GetAvailableDeviceFirmwareRequested { Request = request });
    }

    private void HandleGetLog(GetDeviceLibraryLogConfiguration request)
    {
        subscription.Publish(new DeviceLibraryLogRequested());
    }

    private void HandleSaveLog(SetDeviceLibraryLogConfiguration request)
    {
        subscription.Publish(new DeviceLibrarySetLogRequested { Path = request.Path, LogLevel = request.LogLevel });
    }

    private void HandleDfuAutomaticUpdate(DfuAutomaticUpdateSettings request)
    {
        subscription.Publish(new DfuAutomaticUpdateSettingsChangeRequested { StartTime = request.StartTime, EndTime = request.EndTime, CheckInterval = request.CheckInterval });
    }

    /// <summary>
    /// Maps each softphone to SoftphoneData with only Id and DisplayName. ToList fixes the list
    /// when the event is built.
    /// </summary>
    private void HandleRegisterSoftphones(RegisterSoftphones request)
    {
        subscription.Publish(new LensControlService.Events.Events.SoftphonesRegistrationRequested
        {
            Softphones = request.Softphones.Select(s => new LensControlService.Events.Data.SoftphoneData
            {
                Id = s.Id,
                DisplayName = s.DisplayName
            }).ToList()
        });
    }

    private void HandleGetSoftphoneList(GetSoftphonesList request)
    {
        if (SubscribedTo<SoftphonesList>())
        {
            messageProvider.GetSoftphonesListFromCache(this);
        }
    }

    /// <summary>
    /// An inbound SoftphoneStatus becomes a change request carrying Id, Enabled and Connected. The
    /// same message type also goes outbound through OnSoftphoneStatusUpdated to clients subscribed
    /// to it.
    /// </summary>
    private void HandleSoftphoneStatus(SoftphoneStatus request)
    {
        subscription.Publish(new LensControlService.Events.Events.SoftphoneStatusChangeRequested
        {
            Softphone = new LensControlService.Events.Data.SoftphoneData
            {
                Id = request.Id,
                Enabled = request.Enabled,
                Connected = request.Connected
            }
        });
    }

    private void HandleGetJWTForTenantToken(GetJWTForTenantToken request)
    {
        subscription.Publish(new GetJWTForTenantTokenRequested { TenantToken = request.TenantToken });
    }

    /// <summary>
    /// The JWT-based registration fields pass through unchanged.
    /// </summary>
    private void HandleRegisterEndUserApplication(RegisterEndUserApplication request)
    {
        subscription.Publish(new RegisterEndUserApplicationRequested
        {
            JWT = request.JWT,
            TenantId = request.TenantId,
            ProxyAgentVersion = request.ProxyAgentVersion,
            UserSubject = request.UserSubject,
            ApplicationId = request.ApplicationId,
        });
    }

    /// <summary>
    /// This is the tenant-token variant of end-user registration: identity comes as mail, user name
    /// and full name instead of a JWT and a subject.
    /// </summary>
    private void HandleRegisterEndUserApplicationWithTenantToken(RegisterEndUserApplicationWithTenantToken request)
    {
        subscription.Publish(new RegisterEndUserApplicationWithTenantTokenRequested()
        {
            TenantToken = request.TenantToken,
            ProxyAgentVersion = request.ProxyAgentVersion,
            Mail = request.Mail,
            UserName = request.UserName,
            FullName = request.FullName,
            ApplicationId = request.ApplicationId,
        });
    }

    private void HandleSoftphoneControl(SoftphoneControl request)
    {
        // unlike most messages that are handled by services core will forward message to client handler.
        // this message is an exception in order to preserve backwards compatibility with an older version of the service
        messageProvider.RouteSoftphoneControlMessage(request);
    }

    private void HandleRemoveDevice(RemoveDevice request)
    {
        subscription.Publish(new DeviceRemovalRequested { DeviceId = request.DeviceId });
    }

    /// <summary>
    /// Flattens the nested PrimaryDeviceInfo into the event's own properties.
    /// </summary>
    private void HandlePrimaryDevice(PrimaryDevice request)
    {
        subscription.Publish(new PrimaryDeviceUpdated
        {
            DeviceId = request.PrimaryDeviceInfo.DeviceId,
            IsMuted = request.PrimaryDeviceInfo.IsMuted,
            Name = request.PrimaryDeviceInfo.Name,
            NotifyEndCall = request.PrimaryDeviceInfo.NotifyEndCall,
            PlayPCAudio = request.PrimaryDeviceInfo.PlayPCAudio,
            RecordVoiceNotes = request.PrimaryDeviceInfo.RecordVoiceNotes,
        });
    }

    private void HandleSetPrimaryDeviceRequest(SetPrimaryDeviceRequest request)
    {
        subscription.Publish(new SetPrimaryDeviceRequested { DeviceId = request.DeviceId });
    }

    private void HandleGetPrimaryDeviceRequest(GetPrimaryDeviceRequest d)
    {
        subscription.Publish(new GetPrimaryDeviceRequested());
    }

    /// <summary>
    /// Copies each field of CallEventInfo one to one into CallStateUpdated. A field added to
    /// CallEventInfo reaches the bus only if it is also copied here.
    /// </summary>
    private void HandleCallEvent(CallEvent request)
    {
        subscription.Publish(new CallStateUpdated
        {
            CallId = request.CallEventInfo.CallId,
            DeviceId = request.CallEventInfo.DeviceId,
            Direction = request.CallEventInfo.Direction,
            Duration = request.CallEventInfo.Duration,
            EventTime = request.CallEventInfo.EventTime,
            LineType = request.CallEventInfo.LineType,
            Name = request.CallEventInfo.Name,
            PluginId = request.CallEventInfo.PluginId,
            RelatedDeviceEvent = request.CallEventInfo.RelatedDeviceEvent,
            SessionId = request.CallEventInfo.SessionId,
            SoftphoneVersion = request.CallEventInfo.SoftphoneVersion,
            Source = request.CallEventInfo.Source,
            Type = request.CallEventInfo.Type,
            UserAction = request.CallEventInfo.UserAction
        });
    }

    private void HandleInCall(InCall request)
    {
        subscription.Publish(new SoftphoneInCallUpdated { InCall = request.IsInCall });
    }

    /// <summary>
    /// Flattens acoustic incidents the same way, including the limiter estimates and both
    /// thresholds.
    /// </summary>
    private void HandleAcousticIncident(AcousticIncident request)
    {
        subscription.Publish(new AcousticIncidentOccurred()
        {
            ActiveLimiters = request.AcousticIncidentInfo.ActiveLimiters,
            Duration = request.AcousticIncidentInfo.Duration,
            GainThreshold = request.AcousticIncidentInfo.GainThreshold,
            DurationThreshold = request.AcousticIncidentInfo.DurationThreshold,
            PreLimiterSplEstimate = request.AcousticIncidentInfo.PreLimiterSplEstimate,
            PostLimiterSplEstimate = request.AcousticIncidentInfo.PostLimiterSplEstimate,
            EventTime = request.AcousticIncidentInfo.EventTime,
            DevicePath = request.AcousticIncidentInfo.DevicePath,
            CallId = request.AcousticIncidentInfo.CallId,
            LineType = request.AcousticIncidentInfo.LineType,
            Type = request.AcousticIncidentInfo.Type
        });
    }

    /// <summary>
    /// Flattens a conversation analytics sample: the talk fields, the in and out level, noise and
    /// peak values for transmit and receive, and the volumes.
    /// </summary>
    private void HandleConversationAnalyticsEvent(ConversationAnalyticsEvent request)
    {
        subscription.Publish(new ConversationAnalyticsEventOccurred()
        {
            EventTime = request.ConversationAnalyticsEventInfo.EventTime,
            Periodicity = request.ConversationAnalyticsEventInfo.Periodicity,
            FarTalk = request.ConversationAnalyticsEventInfo.FarTalk,
            NearTalk = request.ConversationAnalyticsEventInfo.NearTalk,
            OverTalk = request.ConversationAnalyticsEventInfo.OverTalk,
            TxLevelIn = request.ConversationAnalyticsEventInfo.TxLevelIn,
            TxLevelOut = request.ConversationAnalyticsEventInfo.TxLevelOut,
            RxLevelIn = request.ConversationAnalyticsEventInfo.RxLevelIn,
            RxLevelOut = request.ConversationAnalyticsEventInfo.RxLevelOut,
            TxNoiseIn = request.ConversationAnalyticsEventInfo.TxNoiseIn,
            TxNoiseOut = request.ConversationAnalyticsEventInfo.TxNoiseOut,
            RxNoiseIn = request.ConversationAnalyticsEventInfo.RxNoiseIn,
            RxNoiseOut = request.ConversationAnalyticsEventInfo.RxNoiseOut,
            TxPeakIn = request.ConversationAnalyticsEventInfo.TxPeakIn,
            TxPeakOut = request.ConversationAnalyticsEventInfo.TxPeakOut,
            RxPeakIn = request.ConversationAnalyticsEventInfo.RxPeakIn,
            RxPeakOut = request.ConversationAnalyticsEventInfo.RxPeakOut,
            TxVolume = request.ConversationAnalyticsEventInfo.TxVolume,
            RxVolume = request.ConversationAnalyticsEventInfo.RxVolume,
            SideToneVolume = request.ConversationAnalyticsEventInfo.SideToneVolume,
            DevicePath = request.ConversationAnalyticsEventInfo.DevicePath,
            CallId = request.ConversationAnalyticsEventInfo.CallId,
            LineType = request.ConversationAnalyticsEventInfo.LineType,
            Type = request.ConversationAnalyticsEventInfo.Type
        });
    }

    /// <summary>
    /// The link quality sample is passed through field by field, including RSSI and LFOM as
    /// received.
    /// </summary>
    private void HandleLinkQualityEvent(LinkQualityEvent request)
    {
        subscription.Publish(new LinkQualityEventOccurred()
        {
            Periodicity = request.LinkQualityEventInfo.Periodicity,
            RSSI = request.LinkQualityEventInfo.RSSI,
            LFOM = request.LinkQualityEventInfo.LFOM,
            RawLinkQuality = request.LinkQualityEventInfo.RawLinkQuality,
            EventTime = request.LinkQualityEventInfo.EventTime,
            LinkQualityVersion = request.LinkQualityEventInfo.LinkQualityVersion,
            DevicePath = request.LinkQualityEventInfo.DevicePath,
            CallId = request.LinkQualityEventInfo.CallId,
            Type = request.LinkQualityEventInfo.Type
        });
    }

    /// <summary>
    /// The TwaEventInfo fields are passed through unchanged, including both limiter estimates,
    /// duration and threshold.
    /// </summary>
    private void HandleTwaEvent(TwaEvent request)
    {
        subscription.Publish(new TwaEventOccurred()
        {
            Periodicity = request.TwaEventInfo.Periodicity,
            PreLimiterSplEstimate = request.TwaEventInfo.PreLimiterSplEstimate,
            PostLimiterSplEstimate = request.TwaEventInfo.PostLimiterSplEstimate,
            TwaDuration = request.TwaEventInfo.TwaDuration,
            TwaThreshold = request.TwaEventInfo.TwaThreshold,
            DevicePath = request.TwaEventInfo.DevicePath,
            EventTime = request.TwaEventInfo.EventTime,
            CallId = request.TwaEventInfo.CallId,
            LineType = request.TwaEventInfo.LineType,
            Type = request.TwaEventInfo.Type
        });
    }

    private void HandleTargetSoftphone(TargetSoftphone request)
    {
        // unlike most messages that are handled by services core will forward message to client handler.
        // this message is an exception in order to preserve backwards compatibility with an older version of the service
        messageProvider.RouteTargetSoftphoneMessage(request);
    }

    private void HandleGetTenantAccessorPendingInvitations(GetTenantAccessorPendingInvitations request)
    {
        subscription.Publish(new TenantAccessorPendingInvitationsRequested());
    }

    /// <summary>
    /// Accept and decline share one event type and differ only in ResponseType, so both answers to
    /// an invitation travel through the same event.
    /// </summary>
    private void HandleTenantAccesorUserAcceptInvitation(TenantAccesorUserAcceptInvitation request)
    {
        subscription.Publish(new TenantAccessorInvitationUserResponded() { Id = request.Id, ResponseType = TenantAccessorInvitationUserResponseType.Accepted });
    }

    private void HandleTenantAccesorUserDeclineInvitation(TenantAccesorUserDeclineInvitation request)
    {
        subscription.Publish(new TenantAccessorInvitationUserResponded() { Id = request.Id, ResponseType = TenantAccessorInvitationUserResponseType.Declined });
    }

    private void HandleCloudDiagnosticStart(CloudDiagnosticStart request)
    {
        subscription.Publish(new CloudDiagnosticsRequested());
    }

    /// <summary>
    /// Only the request id is forwarded.
    /// </summary>
    private void HandleCollectMIRIVOLogs(CollectMIRIVOLogs request)
    {
        subscription.Publish(new RequestMIRIVOLogs()
        {
            RequestId = request.RequestId
        });
    }

    /// <summary>
    /// Reads Service:ConfigurationFlavor each time it is called. A missing key sends an empty
    /// string instead of null.
    /// </summary>
    private void SendLcsConfigurationInformation()
    {
        var configurationMessage = new LcsConfigurationInformation
        {
            ConfigurationFlavor = configuration["Service:ConfigurationFlavor"] ?? string.Empty
        };

        client.Send(configurationMessage, bypassEncryption: false);
    }

    /// <summary>
    /// Returns true for every T when the client registered with an empty list; otherwise true only
    /// if T's simple name is in the set. The aliases at the top resolve to the Messages types, so
    /// SubscribedTo&lt;DeviceAttached&gt;() checks for the name "DeviceAttached".
    /// </summary>
    private bool SubscribedTo<T>() where T : LensClientApiMessage => subscribedToAllMessageTypes || subscribedMessageTypes.Contains(typeof(T).Name);

    /// <summary>
    /// Removes every forwarder without checking the subscription set, so it also detaches
    /// forwarders attached under an earlier, wider list. Each += in SubscribeToEvents needs a
    /// matching -= here. A missing one would stay attached after re-registration or Dispose and
    /// keep sending.
    /// </summary>
    private void UnsubscribeFromEvents()
    {
        messageProvider.MtrOnboardingStatusUpdated -= OnMtrOnboardingStatusUpdated;
        messageProvider.DfuExecutionStatusUpdated -= OnDfuExecutionStatusUpdated;
        messageProvider.DfuAutomaticUpdateUpdated -= OnDfuAutomaticUpdateUpdated;
        messageProvider.DeviceSettingsUpdated -= OnDeviceSettingsUpdated;
        messageProvider.DeviceSettingMetadataUpdated -= OnDeviceSettingMetadataUpdated;
        messageProvider.DeviceSettingUpdated -= OnDeviceSettingUpdated;
        messageProvider.DeviceLibraryLogUpdated -= OnDeviceLibraryLogUpdated;
        messageProvider.DeviceAttachedUpdate -= OnDeviceAttachedUpdate;
        messageProvider.DeviceUpdatedUpdate -= OnDeviceUpdatedUpdate;
        messageProvider.FirmwareListUpdated -= OnFirmwareListUpdated;
        messageProvider.DeviceDetachedUpdate -= OnDeviceDetachedUpdate;
        messageProvider.DeviceListUpdated -= OnDeviceListUpdated;
        messageProvider.NetworkInformationUpdated -= OnNetworkInformationUpdated;
        messageProvider.SystemInformationUpdated -= OnSystemInformationUpdated;
        messageProvider.DeviceLibraryVersionUpdated -= OnDeviceLibraryVersionUpdated;
        messageProvider.SoftphonesRegisteredUpdated -= OnSoftphonesRegisteredUpdated;
        messageProvider.SoftphonesListUpdated -= OnSoftphonesListUpdated;
        messageProvider.SoftphoneStatusUpdated -= OnSoftphoneStatusUpdated;
        messageProvider.SoftphoneControlReceived -= OnSoftphoneControlReceived;
        messageProvider.CallControlPrimaryDeviceSetUpdate -= OnCallControlPrimaryDeviceSetUpdate;
        messageProvider.CallControlSetPrimaryDevice -= OnCallControlSetPrimaryDevice;
        messageProvider.CallControlGetPrimaryDevice -= OnCallControlGetPrimaryDevice;
        messageProvider.AvailableNewerDFUUpdated -= OnAvailableNewerDFUUpdated;
        messageProvider.DevicePasswordChangedReceived -= OnDevicePasswordChangedReceived;
        messageProvider.GetJWTForTenantTokenResponseReceived -= OnGetJWTForTenantTokenResponseReceived;
        messageProvider.Error -= OnError;
        messageProvider.ReplugDeviceReceived -= OnReplugDeviceReceived;
        messageProvider.AvailableSoftwareUpdateReceived -= OnSoftwareUpdateRecieved;
        messageProvider.DeviceSettingUpdatedAfterSet -= OnDeviceSettingUpdatedAfterSet;
        messageProvider.SoftwareUpdateExecutionStatusReceived -= OnSoftwareUpdateExecutionStatusReceived;
        messageProvider.TargetSoftphoneReceived -= OnTargetSoftphoneReceived;
        messageProvider.CallUsageReceived -= OnCallUsageReceived;
        messageProvider.CallsStateUpdatedReceived -= OnCallsStateUpdatedReceived;
        messageProvider.TenantAccessorPendingInvitationsReceived -= OnTenantAccesorPendingInvitationsReceived;
        messageProvider.TenantAccessorInvitationUserReceived -= OnTenantAccessorUserInvitationsReceived;
        messageProvider.MtrSettingUpdatedAfterSet -= OnMtrSettingUpdatedAfterSet;
        messageProvider.MtrSettingUpdated -= OnMtrSettingUpdated;
        messageProvider.MtrSettingsUpdated -= OnMtrSettingsUpdated;
        messageProvider.CallsClientLogsPrepare -= OnCallClientLogsPrepare;
        messageProvider.DeviceSettingSlewUpdated -= OnDeviceSettingSlewUpdated;
        messageProvider.GoogleAnalyticsSentReceived -= OnGAnalyticsSentReceived;
        messageProvider.UpdateAppSettingsReceived -= OnUpdateAppSettingsReceived;
        messageProvider.CloudDiagnosticEnded -= OnCloudDiagnosticEnded;
        messageProvider.SendRequestSnapshotConsent -= OnRequestSnapshotConsentReceived;
        messageProvider.MIRIVOLogsCollectedReceived -= OnMIRIVOLogsCollectedReceived;
    }

    /// <summary>
    /// Attaches a forwarder only for the types the client asked for, so unsubscribed messages never
    /// reach Send. The check uses the outbound message type, which does not always match the
    /// provider event's name. For example, DeviceSettingUpdatedAfterSet is gated by
    /// DeviceSettingUpdated, FirmwareListUpdated by AvailableDeviceFirmware, CallsClientLogsPrepare
    /// by PrepareLogs, and GetJWTForTenantTokenResponseReceived by TenantTokenJWT.
    /// </summary>
    private void SubscribeToEvents()
    {
        // Subscribe only if the events need to be forward to the client
        if (SubscribedTo<MtrOnboardingStatus>())
        {
            messageProvider.MtrOnboardingStatusUpdated += OnMtrOnboardingStatusUpdated;
        }

        if (SubscribedTo<DfuExecutionStatus>())
        {
            messageProvider.DfuExecutionStatusUpdated += OnDfuExecutionStatusUpdated;
        }

        if (SubscribedTo<DfuAutomaticUpdateSettings>())
        {
            messageProvider.DfuAutomaticUpdateUpdated += OnDfuAutomaticUpdateUpdated;
        }

        if (SubscribedTo<DeviceSettings>())
        {
            messageProvider.DeviceSettingsUpdated += OnDeviceSettingsUpdated;
        }

        if (SubscribedTo<DeviceSettingsMetadata>())
        {
            messageProvider.DeviceSettingMetadataUpdated += OnDeviceSettingMetadataUpdated;
        }

        if (SubscribedTo<DeviceSetting>())
        {
            messageProvider.DeviceSettingUpdated += OnDeviceSettingUpdated;
        }

        if (SubscribedTo<DeviceLibraryLogConfiguration>())
        {
            messageProvider.DeviceLibraryLogUpdated += OnDeviceLibraryLogUpdated;
        }

        if (SubscribedTo<DeviceAttached>())
        {
            messageProvider.DeviceAttachedUpdate += OnDeviceAttachedUpdate;
        }

        if (SubscribedTo<DeviceUpdated>())
        {
            messageProvider.DeviceUpdatedUpdate += OnDeviceUpdatedUpdate;
        }

        if (SubscribedTo<AvailableDeviceFirmware>())
        {
            messageProvider.FirmwareListUpdated += OnFirmwareListUpdated;
        }

        if (SubscribedTo<DeviceDetached>())
        {
            messageProvider.DeviceDetachedUpdate += OnDeviceDetachedUpdate;
        }

        if (SubscribedTo<DeviceList>())
        {
            // From now on we want to know when the device list changes
            messageProvider.DeviceListUpdated += OnDeviceListUpdated;
        }

        if (SubscribedTo<NetworkInformation>())
        {
            messageProvider.NetworkInformationUpdated += OnNetworkInformationUpdated;
        }

        if (SubscribedTo<SystemInformation>())
        {
            messageProvider.SystemInformationUpdated += OnSystemInformationUpdated;
        }

        if (SubscribedTo<DeviceLibraryVersion>())
        {
            messageProvider.DeviceLibraryVersionUpdated += OnDeviceLibraryVersionUpdated;
        }

        if (SubscribedTo<SoftphonesRegistered>())
        {
            messageProvider.SoftphonesRegisteredUpdated += OnSoftphonesRegisteredUpdated;
        }

        if (SubscribedTo<SoftphonesList>())
        {
            messageProvider.SoftphonesListUpdated += OnSoftphonesListUpdated;
        }

        if (SubscribedTo<SoftphoneStatus>())
        {
            messageProvider.SoftphoneStatusUpdated += OnSoftphoneStatusUpdated;
        }

        if (SubscribedTo<SoftphoneControl>())
        {
            messageProvider.SoftphoneControlReceived += OnSoftphoneControlReceived;
        }

        if (SubscribedTo<NewPrimaryDeviceSet>())
        {
            messageProvider.CallControlPrimaryDeviceSetUpdate += OnCallControlPrimaryDeviceSetUpdate;
        }

        if (SubscribedTo<SetPrimaryDevice>())
        {
            messageProvider.CallControlSetPrimaryDevice += OnCallControlSetPrimaryDevice;
        }

        if (SubscribedTo<GetPrimaryDevice>())
        {
            messageProvider.CallControlGetPrimaryDevice += OnCallControlGetPrimaryDevice;
        }

        if (SubscribedTo<DeviceDFUStatus>())
        {
            messageProvider.AvailableNewerDFUUpdated += OnAvailableNewerDFUUpdated;
        }

        if (SubscribedTo<DevicePasswordChanged>())
        {
            messageProvider.DevicePasswordChangedReceived += OnDevicePasswordChangedReceived;
        }

        if (SubscribedTo<TenantTokenJWT>())
        {
            messageProvider.GetJWTForTenantTokenResponseReceived += OnGetJWTForTenantTokenResponseReceived;
        }
        // Error forwarding is opt-in too: a client that listed types without "Error" receives no
        // Error messages.
        if (SubscribedTo<Error>())
        {
            messageProvider.Error += OnError;
        }

        if (SubscribedTo<ReplugDevice>())
        {
            messageProvider.ReplugDeviceReceived += OnReplugDeviceReceived;
        }

        if (SubscribedTo<AvailableSoftwareUpdate>())
        {
            messageProvider.AvailableSoftwareUpdateReceived += OnSoftwareUpdateRecieved;
        }

        if (SubscribedTo<SoftwareUpdateExecutionStatus>())
        {
            messageProvider.SoftwareUpdateExecutionStatusReceived += OnSoftwareUpdateExecutionStatusReceived;
        }

        if (SubscribedTo<DeviceSettingUpdated>())
        {
            messageProvider.DeviceSettingUpdatedAfterSet += OnDeviceSettingUpdatedAfterSet;
        }

        if (SubscribedTo<TargetSoftphone>())
        {
            messageProvider.TargetSoftphoneReceived += OnTargetSoftphoneReceived;
        }

        if (SubscribedTo<CallUsage>())
        {
            messageProvider.CallUsageReceived += OnCallUsageReceived;
        }

        if (SubscribedTo<CallsStateUpdated>())
        {
            messageProvider.CallsStateUpdatedReceived += OnCallsStateUpdatedReceived;
        }

        if (SubscribedTo<TenantAccessorPendingInvitationsResponse>())
        {
            messageProvider.TenantAccessorPendingInvitationsReceived += OnTenantAccesorPendingInvitationsReceived;
        }

        if (SubscribedTo<TenantAccessorInvitationUserResponse>())
        {
            messageProvider.TenantAccessorInvitationUserReceived += OnTenantAccessorUserInvitationsReceived;
        }

        if (SubscribedTo<MtrSetting>())
        {
            messageProvider.MtrSettingUpdated += OnMtrSettingUpdated;
        }

        if (SubscribedTo<MtrSettingsList>())
        {
            messageProvider.MtrSettingsUpdated += OnMtrSettingsUpdated;
        }

        // The alias MtrSettingUpdated is the Messages type and gates MtrSettingUpdatedAfterSet,
        // while MtrSetting gates the plain MtrSettingUpdated provider event.
        if (SubscribedTo<MtrSettingUpdated>())
        {
            messageProvider.MtrSettingUpdatedAfterSet += OnMtrSettingUpdatedAfterSet;
        }

        if (SubscribedTo<PrepareLogs>())
        {
            messageProvider.CallsClientLogsPrepare += OnCallClientLogsPrepare;
        }

        if (SubscribedTo<DeviceSettingSlewUpdated>())
        {
            messageProvider.DeviceSettingSlewUpdated += OnDeviceSettingSlewUpdated;
        }

        if (SubscribedTo<GAnalyticsSent>())
        {
            messageProvider.GoogleAnalyticsSentReceived += OnGAnalyticsSentReceived;
        }

        if (SubscribedTo<UpdateAppSettings>())
        {
            messageProvider.UpdateAppSettingsReceived += OnUpdateAppSettingsReceived;
        }

        if (SubscribedTo<CloudDiagnosticEnd>())
        {
            messageProvider.CloudDiagnosticEnded += OnCloudDiagnosticEnded;
        }

        if (SubscribedTo<RequestSnapshotConsent>())
        {
            messageProvider.SendRequestSnapshotConsent += OnRequestSnapshotConsentReceived;
        }

        if (SubscribedTo<MIRIVOLogsCollected>())
        {
            messageProvider.MIRIVOLogsCollectedReceived += OnMIRIVOLogsCollectedReceived;
        }
    }

    /// <summary>
    /// Each On method from here on forwards the provider's message to the client unchanged through
    /// Send. Which of them ever runs depends only on what SubscribeToEvents attached.
    /// </summary>
    private void OnUpdateAppSettingsReceived(UpdateAppSettings updated)
    {
        Send(updated);
    }

    private void OnCloudSpeedTestReceived(CloudSpeedTestResult set)
    {
        Send(set);
    }

    private void OnDeviceSettingUpdatedAfterSet(DeviceSettingUpdated set)
    {
        Send(set);
    }

    private void OnMtrSettingUpdatedAfterSet(MtrSettingUpdated set)
    {
        Send(set);
    }

    /// <summary>
    /// The client's LogsPrepared reply is handled inbound by HandleClientLogsConfirmed.
    /// </summary>
    private void OnCallClientLogsPrepare(PrepareLogs clientLogsRequested)
    {
        Send(clientLogsRequested);
    }

    private void OnSoftwareUpdateRecieved(AvailableSoftwareUpdate availableSoftwareUpdate)
    {
        Send(availableSoftwareUpdate);
    }

    private void OnSoftwareUpdateExecutionStatusReceived(SoftwareUpdateExecutionStatus softwareUpdateExecutionStatus)
    {
        Send(softwareUpdateExecutionStatus);
    }

    private void OnDevicePasswordChangedReceived(DevicePasswordChanged response)
    {
        Send(response);
    }

    private void OnSoftphonesRegisteredUpdated(SoftphonesRegistered softphonesRegistered)
    {
        Send(softphonesRegistered);
    }
    private void OnAvailableNewerDFUUpdated(DeviceDFUStatus dFU)
    {
        Send(dFU);
    }

    private void OnGetJWTForTenantTokenResponseReceived(TenantTokenJWT jwt)
    {
        Send(jwt);
    }

    private void OnSoftphonesListUpdated(SoftphonesList softphonesList)
    {
        Send(softphonesList);
    }

    private void OnSoftphoneStatusUpdated(SoftphoneStatus softphoneStatus)
    {
        Send(softphoneStatus);
    }

    /// <summary>
    /// Outbound SoftphoneControl goes out here. Inbound SoftphoneControl is routed through
    /// messageProvider in HandleSoftphoneControl instead of the bus.
    /// </summary>
    private void OnSoftphoneControlReceived(SoftphoneControl softphoneControl)
    {
        Send(softphoneControl);
    }

    private void OnCallControlPrimaryDeviceSetUpdate(NewPrimaryDeviceSet primaryDevice)
    {
        Send(primaryDevice);
    }

    /// <summary>
    /// SetPrimaryDevice here and GetPrimaryDevice below are the aliased Messages types, forwarded
    /// to clients subscribed under those names.
    /// </summary>
    private void OnCallControlSetPrimaryDevice(SetPrimaryDevice primaryDevice)
    {
        Send(primaryDevice);
    }

    private void OnCallControlGetPrimaryDevice(GetPrimaryDevice primaryDevice)
    {
        Send(primaryDevice);
    }

    private void OnDeviceLibraryVersionUpdated(DeviceLibraryVersion deviceLibraryVersion)
    {
        Send(deviceLibraryVersion);
    }

    private void OnSystemInformationUpdated(SystemInformation systemInformation)
    {
        Send(systemInformation);
    }

    private void OnNetworkInformationUpdated(NetworkInformation networkInformation)
    {
        Send(networkInformation);
    }

    private void OnDeviceListUpdated(DeviceList deviceList)
    {
        Send(deviceList);
    }

    private void OnDeviceDetachedUpdate(DeviceDetached deviceDetached)
    {
        Send(deviceDetached);
    }

    private void OnFirmwareListUpdated(AvailableDeviceFirmware availableDeviceFirmware)
    {
        Send(availableDeviceFirmware);
    }

    private void OnDeviceAttachedUpdate(DeviceAttached deviceAttached)
    {
        Send(deviceAttached);
    }

    private void OnDeviceUpdatedUpdate(DeviceUpdated deviceUpdated)
    {
        Send(deviceUpdated);
    }

    private void OnDeviceLibraryLogUpdated(DeviceLibraryLogConfiguration retrieveLog)
    {
        Send(retrieveLog);
    }

    private void OnDeviceSettingUpdated(DeviceSetting deviceSetting)
    {
        Send(deviceSetting);
    }

    private void OnDeviceSettingsUpdated(DeviceSettings deviceSettings)
    {
        Send(deviceSettings);
    }

    private void OnMtrSettingUpdated(MtrSetting mtrSetting)
    {
        Send(mtrSetting);
    }

    private void OnMtrSettingsUpdated(MtrSettingsList mtrSettings)
    {
        Send(mtrSettings);
    }

    private void OnDeviceSettingMetadataUpdated(DeviceSettingsMetadata deviceSettingMetadata)
    {
        Send(deviceSettingMetadata);
    }

    private void OnDfuAutomaticUpdateUpdated(DfuAutomaticUpdateSettings dfuAutomaticUpdate)
    {
        Send(dfuAutomaticUpdate);
    }

    private void OnDfuExecutionStatusUpdated(DfuExecutionStatus dfuExecutionStatusUpdate)
    {
        Send(dfuExecutionStatusUpdate);
    }

    private void OnMtrOnboardingStatusUpdated(MtrOnboardingStatus mtrOnboardingStatus)
    {
        Send(mtrOnboardingStatus);
    }

    /// <summary>
    /// Error notifications from the provider reach only clients subscribed to Error or to
    /// everything.
    /// </summary>
    private void OnError(Error error)
    {
        Send(error);
    }

    private void OnReplugDeviceReceived(ReplugDevice devReplug)
    {
        Send(devReplug);
    }

    /// <summary>
    /// This is the outbound counterpart of HandleTargetSoftphone, which hands inbound
    /// TargetSoftphone messages to messageProvider.
    /// </summary>
    private void OnTargetSoftphoneReceived(TargetSoftphone targetSoftphone)
    {
        Send(targetSoftphone);
    }

    private void OnCallUsageReceived(CallUsage callUsage)
    {
        Send(callUsage);
    }

    private void OnCallsStateUpdatedReceived(CallsStateUpdated callsStateUpdated)
    {
        Send(callsStateUpdated);
    }

    private void OnTenantAccesorPendingInvitationsReceived(TenantAccessorPendingInvitationsResponse tenantAccessorPendingInvitations)
    {
        Send(tenantAccessorPendingInvitations);
    }

    private void OnTenantAccessorUserInvitationsReceived(TenantAccessorInvitationUserResponse tenantAccessorUserInvitation)
    {
        Send(tenantAccessorUserInvitation);
    }

    private void OnSilentUpdateModeUpdated(SilentUpdateMode silentUpdateMode)
    {
        Send(silentUpdateMode);
    }

    private void OnDeviceSettingSlewUpdated(DeviceSettingSlewUpdated deviceSettingSlewUpdated)
    {
        Send(deviceSettingSlewUpdated);
    }

    private void OnGAnalyticsSentReceived(GAnalyticsSent gAnalyticsSent)
    {
        Send(gAnalyticsSent);
    }

    private void OnCloudDiagnosticEnded(CloudDiagnosticEnd cloudDiagnosticEnd)
    {
        Send(cloudDiagnosticEnd);
    }
    /// <summary>
    /// A client's decision arrives as SnapshotConsentResult and is handled by
    /// HandleSnapshotConsentResult.
    /// </summary>
    private void OnRequestSnapshotConsentReceived(RequestSnapshotConsent requestConsent)
    {
        Send(requestConsent);
    }

    /// <summary>
    /// Goes only to clients subscribed to MIRIVOLogsCollected. The inbound CollectMIRIVOLogs
    /// request is published by HandleCollectMIRIVOLogs with its RequestId.
    /// </summary>
    private void OnMIRIVOLogsCollectedReceived(MIRIVOLogsCollected mirivoLogsCollected)
    {
        Send(mirivoLogsCollected);
    }
}
