/*
 * Bridges the call-control host and the Galdevia Workplace application over a named-pipe client,
 * and also runs a legacy-host pipe server that receives Galdevia traffic whenever no device is
 * active. Outgoing call commands arrive through the overridden base methods, have their internal
 * GUID mapped to a Galdevia call ID by callIdMapper, and leave as NUL-terminated JSON through
 * SendRequest. Incoming pipe messages go back through OnMessageReceived, which dispatches them to
 * handlers that adjust callStateTracker and raise the base-class call events. Initialize must run
 * before any traffic flows; on connection the plugin registers, and Dispose stops everything
 * exactly once.
 */
using CallControl.Plugins;
using Microsoft.Extensions.Logging;
using System.Text.Json;

namespace CallControl.Plugin.GaldeviaWorkplace;

public class GaldeviaWorkplacePlugin : BasePlugin, IDisposable
{
    /// <summary>
    /// Sent as the application identifier in each register request, and nowhere else.
    /// </summary>
    private const string ApplicationId = "Norsafen";

    private readonly ILogger<GaldeviaWorkplacePlugin> logger;
    private readonly IGaldeviaWorkplacePipeClient galdeviaPipeClient;
    private readonly IGaldeviaWorkplaceLegacyHostPipeServer galdeviaLegacyHostServer;
    private readonly GaldeviaCallIdMapper callIdMapper;
    private readonly GaldeviaCallStateTracker callStateTracker;

    /// <summary>
    /// Set when a register response arrives; cleared on pipe disconnect and in Stop, which sends an
    /// unregister only while it is true.
    /// </summary>
    private bool isRegistered = false;
    private bool isStarted = false;
    /// <summary>
    /// An int rather than a bool so Dispose can flip it atomically with
    /// Interlocked.CompareExchange.
    /// </summary>
    private int disposed = 0;
    private IDevice? activeDevice = null;
    /// <summary>
    /// Holds the Galdevia call ID, not the internal GUID, of the most recently established call;
    /// SendSetMuteRequest targets it, and any "ended" event clears it.
    /// </summary>
    private string activeCallId = string.Empty;
    private readonly object activeDeviceLock = new();
    private readonly CancellationTokenSource cts = new();

    public GaldeviaWorkplacePlugin(
        ILoggerFactory loggerFactory,
        Guid pluginGuid,
        int pluginId,
        string pluginName,
        IGaldeviaIpcFactory galdeviaIpcFactory)
            : base(pluginGuid, pluginId, pluginName)
    {
        logger = loggerFactory.CreateLogger<GaldeviaWorkplacePlugin>();
        galdeviaPipeClient = galdeviaIpcFactory.CreateGaldeviaWorkplacePipeClient(loggerFactory);
        galdeviaLegacyHostServer = galdeviaIpcFactory.CreateGaldeviaWorkplaceLegacyHostPipeServer(loggerFactory);
        callIdMapper = new GaldeviaCallIdMapper(loggerFactory.CreateLogger<GaldeviaCallIdMapper>());
        callStateTracker = new GaldeviaCallStateTracker();

        // Handlers are attached before Start is called, so no connection or message event raised
        // by the pipes can be missed.
        galdeviaPipeClient.OnPipeConnected += OnPipeConnected;
        galdeviaPipeClient.OnMessageReceived += OnMessageReceived;
        galdeviaLegacyHostServer.OnMessageReceived += OnLHMessageReceived;

        logger.LogInformation("GaldeviaWorkplacePlugin created.");
    }

    public override string PluginVersion => "1.0.0";

    public override string PluginActiveDeviceName
    {
        get
        {
            lock (activeDeviceLock)
            {
                // Yields an empty string when no device is set.
                return activeDevice?.GetFriendlyName() ?? string.Empty;
            }
        }
    }

    /// <summary>
    /// Calling it again after a successful start returns true without restarting the pipes.
    /// </summary>
    public override bool Initialize()
    {
        if (isStarted)
        {
            logger.LogWarning("GaldeviaWorkplacePlugin already initialized.");
            return true;
        }

        logger.LogInformation("Initializing GaldeviaWorkplacePlugin...");

        try
        {
            galdeviaPipeClient.Start();
            galdeviaLegacyHostServer.Start();
            // Set only after both Start calls return, so if the legacy-host server throws, the
            // method returns false while the pipe client is left started.
            isStarted = true;

            // Asks the host for a standard device; until one is set, Galdevia messages are relayed
            // to the legacy host rather than handled here.
            base.OnActiveDeviceRequested(SupportedDeviceConnectionType.Standard);

            logger.LogInformation("GaldeviaWorkplacePlugin initialized successfully.");
            return true;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to initialize GaldeviaWorkplacePlugin.");
            return false;
        }
    }

    private void Stop()
    {
        if (!isStarted)
        {
            logger.LogDebug("GaldeviaWorkplacePlugin not started, nothing to stop.");
            return;
        }

        logger.LogInformation("Stopping GaldeviaWorkplacePlugin...");

        try
        {
            // Unregistering comes before the pipe client is stopped so the request can still be
            // written.
            if (isRegistered)
            {
                SendUnregisterRequest();
            }

            galdeviaPipeClient.Stop();
            galdeviaLegacyHostServer.Stop();

            isStarted = false;
            isRegistered = false;

            // Mappings and tracked states are dropped, so any call still known here loses its
            // internal GUID after a restart.
            callIdMapper.Clear();
            callStateTracker.Clear();

            logger.LogInformation("GaldeviaWorkplacePlugin stopped successfully.");
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error stopping GaldeviaWorkplacePlugin.");
        }
    }

    /// <summary>
    /// A device whose ID matches the current one, ignoring case, is accepted without raising a
    /// second activation; otherwise the old device is reset first, so the host sees a reset before
    /// the new activation.
    /// </summary>
    public override bool SetActiveDevice(IDevice dev)
    {
        try
        {
            lock (activeDeviceLock)
            {
                if (activeDevice != null && string.Equals(activeDevice.GetId(), dev.GetId(), StringComparison.OrdinalIgnoreCase))
                {
                    logger.LogWarning("SetActiveDevice() Galdevia Workplace plugin already has set the same device!");
                    return true;
                }
            }

            ResetActiveDevice();

            logger.LogInformation("SetActiveDevice() Galdevia Workplace plugin set new active device " + dev.GetDeviceInterfaceFriendlyName());
            lock (activeDeviceLock) { activeDevice = dev; }
            base.OnDeviceActivated(dev);
            return true;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "SetActiveDevice() Exception thrown!");
        }

        return false;
    }

    /// <summary>
    /// Raises OnDeviceReset with the current device before clearing it; with no device set it only
    /// logs and returns.
    /// </summary>
    public override void ResetActiveDevice()
    {
        try
        {
            lock (activeDeviceLock)
            {
                if (activeDevice == null)
                {
                    logger.LogWarning("ResetActiveDevice() Galdevia Workplace plugin has no active device set!");
                    return;
                }
            }

            logger.LogInformation("ResetActiveDevice() Galdevia Workplace plugin reset active device");
            base.OnDeviceReset(activeDevice);
            lock (activeDeviceLock) { activeDevice = null; }
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "ResetActiveDevice() Exception thrown!");
        }
    }

    /// <summary>
    /// Works on activeCallId rather than a GUID, so it applies to the last established call.
    /// </summary>
    public override void SendSetMuteRequest(bool isMute)
    {
        if (string.IsNullOrEmpty(activeCallId))
        {
            logger.LogWarning("Cannot send mute request, invalid last active call ID.");
            return;
        }

        // The tracker is updated before sending, so local mute state changes even if the send
        // fails.
        callStateTracker.UpdateMuteState(activeCallId, isMute);

        // bool.ToString gives "True" or "False"; lowering it gives the "true" or "false" that the
        // message carries.
        var request = new MuteRequest
        {
            Data = new MuteRequestData
            {
                CallId = activeCallId,
                Muted = isMute.ToString().ToLower(),
                TransactionId = GenerateTransactionId()
            }
        };
        SendRequest(request, "vnd.galdevia.clientresources.call.MuteRequest.v1");
    }

    /// <summary>
    /// This answer, and the hold, resume, flash, DTMF, mute and terminate paths, all log and return
    /// when the GUID has no Galdevia mapping yet, such as before the first event for that call.
    /// </summary>
    public override void SendAnswerCallRequest(Guid callId)
    {
        var internalCallId = callId.ToString();

        var galdeviaCallId = callIdMapper.GetGaldeviaCallId(internalCallId);
        if (string.IsNullOrEmpty(galdeviaCallId))
        {
            logger.LogWarning("Cannot answer call: Call ID {CallId} not found.", callId);
            return;
        }

        logger.LogInformation("Answering call: Internal ID {InternalCallId}, Galdevia ID {GaldeviaCallId}", callId, galdeviaCallId);
        var request = new AcceptRequest
        {
            Data = new AcceptRequestData
            {
                CallId = galdeviaCallId,
                TransactionId = GenerateTransactionId()
            }
        };
        SendRequest(request, "vnd.galdevia.clientresources.call.AcceptRequest.v1");
    }

    /// <summary>
    /// End and reject send the same terminate request to Galdevia.
    /// </summary>
    public override void SendEndCallRequest(Guid callId)
    {
        var internalCallId = callId.ToString();
        TerminateCall(internalCallId);
    }

    public override void SendHoldCallRequest(Guid callId)
    {
        var internalCallId = callId.ToString();

        var galdeviaCallId = callIdMapper.GetGaldeviaCallId(internalCallId);
        if (string.IsNullOrEmpty(galdeviaCallId))
        {
            logger.LogWarning("Cannot hold call: Call ID {CallId} not found.", callId);
            return;
        }

        logger.LogInformation("Holding call: Internal ID {InternalCallId}, Galdevia ID {GaldeviaCallId}", callId, galdeviaCallId);
        // Hold state is recorded before the request is sent, so a later flash sees the call as
        // held right away.
        callStateTracker.UpdateHoldState(galdeviaCallId, true);
        var request = new HoldRequest
        {
            Data = new HoldRequestData
            {
                CallId = galdeviaCallId,
                Held = bool.TrueString.ToLower(),
                TransactionId = GenerateTransactionId()
            }
        };
        SendRequest(request, "vnd.galdevia.clientresources.call.HoldRequest.v1");
    }

    /// <summary>
    /// Flash acts as a toggle chosen from tracked state: a call marked held is resumed, any other
    /// call is held.
    /// </summary>
    public override void SendFlashRequest(Guid callId)
    {
        var internalCallId = callId.ToString();

        var galdeviaCallId = callIdMapper.GetGaldeviaCallId(internalCallId);
        if (string.IsNullOrEmpty(galdeviaCallId))
        {
            logger.LogWarning("Cannot flash call: Call ID {CallId} not found.", callId);
            return;
        }

        logger.LogInformation("Flashing call: Internal ID {InternalCallId}, Galdevia ID {GaldeviaCallId}", callId, galdeviaCallId);
        var state = callStateTracker.GetCallState(galdeviaCallId);
        if (state.Held)
        {
            SendResumeCallRequest(callId);
        }
        else
        {
            SendHoldCallRequest(callId);
        }
    }

    public override void SendRejectCallRequest(Guid callId)
    {
        var internalCallId = callId.ToString();
        TerminateCall(internalCallId);
    }

    /// <summary>
    /// Resuming reuses the hold request with Held set to "false".
    /// </summary>
    public override void SendResumeCallRequest(Guid callId)
    {
        var internalCallId = callId.ToString();

        var galdeviaCallId = callIdMapper.GetGaldeviaCallId(internalCallId);
        if (string.IsNullOrEmpty(galdeviaCallId))
        {
            logger.LogWarning("Cannot resume call: Call ID {CallId} not found.", callId);
            return;
        }

        logger.LogInformation("Resuming call: Internal ID {InternalCallId}, Galdevia ID {GaldeviaCallId}", callId, galdeviaCallId);
        // Clearing held here means a later "established" event is not rewritten to "resume" in
        // HandleCallUpdatedEvent.
        callStateTracker.UpdateHoldState(galdeviaCallId, false);
        var request = new HoldRequest
        {
            Data = new HoldRequestData
            {
                CallId = galdeviaCallId,
                Held = bool.FalseString.ToLower(),
                TransactionId = GenerateTransactionId()
            }
        };
        SendRequest(request, "vnd.galdevia.clientresources.call.HoldRequest.v1");
    }

    #region IGaldeviaAIPlugin

    /// <summary>
    /// No call ID is created here; the new call gets its internal GUID only when a later call event
    /// is mapped by TranslateAndInsert.
    /// </summary>
    public void MakeCall(string phoneNumber)
    {
        logger.LogInformation("Making call to {PhoneNumber}", phoneNumber);

       var request = new CreateCallRequest
        {
            Data = new CreateCallRequestData
            {
                RemotePartyNumber = phoneNumber,
                Video = false,
                Subject = string.Empty,
                ConferencePasscode = string.Empty,
                LineAppearanceOwner = string.Empty,
                LineAppearanceId = 0,
                TransactionId = GenerateTransactionId()
            }
        };
        SendRequest(request, "vnd.galdevia.clientresources.call.CreateRequest.v1");
    }

    public void SetMute(bool muted, Guid callId)
    {
        var internalCallId = callId.ToString();

        var galdeviaCallId = callIdMapper.GetGaldeviaCallId(internalCallId);
        if (string.IsNullOrEmpty(galdeviaCallId))
        {
            logger.LogWarning("Cannot set mute: Call ID {CallId} not found.", callId);
            return;
        }

        // A call the tracker marks as held is left untouched; unlike SendSetMuteRequest, this path
        // leaves tracked mute state unchanged.
        var state = callStateTracker.GetCallState(galdeviaCallId);
        if (state.Held)
        {
            logger.LogInformation("Call is on hold, ignoring mute request.");
            return;
        }

        logger.LogInformation("Setting mute to {Muted} for call: Internal ID {InternalCallId}, Galdevia ID {GaldeviaCallId}", muted, callId, galdeviaCallId);
        var request = new MuteRequest
        {
            Data = new MuteRequestData
            {
                CallId = galdeviaCallId,
                Muted = muted.ToString().ToLower(),
                TransactionId = GenerateTransactionId()
            }
        };
        SendRequest(request, "vnd.galdevia.clientresources.call.MuteRequest.v1");
    }

    public void SendDTMF(string dtmfTone, Guid callId)
    {
        var internalCallId = callId.ToString();

        var galdeviaCallId = callIdMapper.GetGaldeviaCallId(internalCallId);
        if (string.IsNullOrEmpty(galdeviaCallId))
        {
            logger.LogWarning("Cannot send DTMF: Call ID {CallId} not found.", callId);
            return;
        }

        logger.LogInformation("Sending DTMF '{DtmfTone}' for call: Internal ID {InternalCallId}, Galdevia ID {GaldeviaCallId}", dtmfTone, callId, galdeviaCallId);
        var request = new DTMFRequest
        {
            Data = new DTMFRequestData
            {
                DtmfString = dtmfTone,
                CallId = galdeviaCallId,
                TransactionId = GenerateTransactionId()
            }
        };
        SendRequest(request, "vnd.galdevia.clientresources.call.DTMFRequest.v1");
    }
    #endregion

    #region Connection and Message Handling

    /// <summary>
    /// A connected pipe triggers registration; a lost one clears registration and reports the
    /// plugin as down through OnStatusChanged(false, false).
    /// </summary>
    private void OnPipeConnected(bool isConnected)
    {
        logger.LogInformation("Pipe connection status changed: {IsConnected}", isConnected);

        if (isConnected)
        {
            SendRegisterRequest();
        }
        else
        {
            isRegistered = false;
            OnStatusChanged(false, false);
        }
    }

    /// <summary>
    /// Each message is parsed into GaldeviaResponse, and the first non-null part in the chain below
    /// decides the handler, so a message carrying both an error and an event is handled only as an
    /// error.
    /// </summary>
    private void OnMessageReceived(string jsonMessage)
    {
        try
        {
            var response = JsonSerializer.Deserialize<GaldeviaResponse>(jsonMessage);
            if (response == null)
            {
                logger.LogWarning("Failed to deserialize Galdevia response.");
                return;
            }

            var hasActiveDevice = false;
            lock (activeDeviceLock)
            {
                hasActiveDevice = activeDevice != null;
            }

            // While no device is active, every message except a register response goes to the
            // legacy host unchanged plus a NUL terminator; register responses are always handled
            // here so the plugin stays registered.
            if (!hasActiveDevice && response.RegisterResponse == null)
            {
                logger.LogInformation("Forwarding Galdevia Workplace message to LH.");
                galdeviaLegacyHostServer.SendMessage(jsonMessage + "\0");
                return;
            }

            if (response.RegisterResponse != null)
            {
                HandleRegisterResponse();
            }
            else if (response.Error != null)
            {
                HandleError(response.Error);
            }
            else if (response.UpdatedEvent != null)
            {
                HandleCallUpdatedEvent(response.UpdatedEvent);
            }
            else if (response.Call != null)
            {
                HandleCallInfo(response.Call);
            }
            else if (response.AcceptedEvent != null)
            {
                HandleCallUpdatedEvent(response.AcceptedEvent);
            }
            else if (response.HoldEvent != null)
            {
                HandleCallUpdatedEvent(response.HoldEvent);
            }
            else if (response.MuteEvent != null)
            {
                HandleCallUpdatedEvent(response.MuteEvent);
            }
            else
            {
                logger.LogWarning("Unknown message type received from Galdevia.");
            }
        }
        catch (JsonException ex)
        {
            logger.LogError(ex, "Error parsing JSON message from Galdevia: {Message}", jsonMessage);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error handling message from Galdevia.");
        }
    }

    /// <summary>
    /// Messages from the legacy host are relayed to Galdevia, except register requests, which get a
    /// locally built register response so Galdevia never sees a second registration.
    /// </summary>
    private void OnLHMessageReceived(string jsonMessage)
    {
        try
        {
            var hasRegisterMessage = jsonMessage.Contains("vnd.galdevia.clientresources.RegisterRequest.v1", StringComparison.OrdinalIgnoreCase);
            if (hasRegisterMessage)
            {
                var registrationResponse = new RegisterResponse
                {
                    Data = new RegisterResponseData
                    {
                        TransactionId = GenerateTransactionId()
                    }
                };
                logger.LogInformation("Replying LH with registration response.");

                galdeviaLegacyHostServer.SendMessage(JsonSerializer.Serialize(registrationResponse) + "\0");
            }
            else
            {
                logger.LogInformation("Forwarding LH message to Galdevia Workplace application: {JsonMessage}", jsonMessage);

                // Forwarded exactly as received, with no NUL appended here.
                galdeviaPipeClient.SendMessage(jsonMessage);
            }
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error handling message from Galdevia LegacyHost.");
        }
    }

    /// <summary>
    /// Reports the plugin as up through OnStatusChanged(true, true).
    /// </summary>
    private void HandleRegisterResponse()
    {
        isRegistered = true;
        logger.LogInformation("Successfully registered with Galdevia Workplace.");
        OnStatusChanged(true, true);
    }

    private void HandleError(ErrorResponse error)
    {
        logger.LogError("Galdevia error: Code={ErrorCode}, Description={ErrorDescription}",
            error.ErrorCode, error.ErrorDescription);
    }

    /// <summary>
    /// Reconciles the event with tracked state before dispatching: a mute mismatch rewrites the
    /// state label, then a hold mismatch may rewrite it, and the result goes to
    /// HandleCallStateChange.
    /// </summary>
    private void HandleCallUpdatedEvent(CallUpdatedEvent updatedEvent)
    {
        logger.LogInformation("Call updated: CallId={CallId}, State={State}, Muted={Muted}",
            updatedEvent.Call.CallId, updatedEvent.Call.CallState, updatedEvent.Call.Muted);

        var callState = callStateTracker.GetCallState(updatedEvent.Call.CallId);

        // bool.Parse accepts "true" or "false" in any case and throws FormatException otherwise,
        // which OnMessageReceived's general catch logs.
        if (callState.Muted != bool.Parse(updatedEvent.Call.Muted))
        {
            callStateTracker.UpdateMuteState(updatedEvent.Call.CallId, !callState.Muted);
            // The event's own state is replaced by a mute label, so such an event reports the mute
            // change; once replaced, the label no longer matches the hold checks below.
            updatedEvent.Call.CallState = callState.Muted ? "muted" : "unmuted";
        }

        // Workaround, CC treats established in hold call state as resumed call. 
        if (callState.Held && string.Equals(updatedEvent.Call.CallState, "established", StringComparison.OrdinalIgnoreCase))
        {
            updatedEvent.Call.CallState = "resume";
            callStateTracker.UpdateHoldState(updatedEvent.Call.CallId, false);
        }
        else if (!callState.Held && string.Equals(updatedEvent.Call.CallState, "held", StringComparison.OrdinalIgnoreCase))
        {
            updatedEvent.Call.CallState = "held";
            callStateTracker.UpdateHoldState(updatedEvent.Call.CallId, true);
        }

        // Unknown Galdevia IDs get a new internal ID here, and isNewCall tells the caller whether
        // this is the first event seen for the call.
        var (internalCallId, isNewCall) = callIdMapper.TranslateAndInsert(updatedEvent.Call.CallId);
        HandleCallStateChange(internalCallId, updatedEvent.Call.CallId, updatedEvent.Call.CallState, bool.Parse(updatedEvent.Call.Muted), isNewCall);
    }

    /// <summary>
    /// Unlike update events, call info carries remote party details and is rejected when the
    /// Galdevia call ID is empty.
    /// </summary>
    private void HandleCallInfo(GaldeviaCallInfo callInfo)
    {
        if (string.IsNullOrEmpty(callInfo.CallId))
        {
            logger.LogWarning("Received call info without valid call ID.");
            return;
        }

        logger.LogInformation("Call info: CallId={CallId}, State={State}, RemoteParty={RemotePartyName}/{RemotePartyNumber}",
            callInfo.CallId, callInfo.CallState, callInfo.RemotePartyName, callInfo.RemotePartyNumber);

        var (internalCallId, isNewCall) = callIdMapper.TranslateAndInsert(callInfo.CallId);
        HandleCallStateChange(internalCallId, callInfo.CallId, callInfo.CallState, bool.Parse(callInfo.Muted), isNewCall, callInfo.RemotePartyName, callInfo.RemotePartyNumber);
    }

    /// <summary>
    /// Maps a lowercased Galdevia state string onto base-class call events; an empty state or an
    /// internal ID that is not a GUID stops it with no event raised.
    /// </summary>
    private void HandleCallStateChange(string internalCallId, string galdeviaCallId, string state, bool muted, bool isNewCall, string? remoteName = null, string? remoteNumber = null)
    {
        if (string.IsNullOrEmpty(state)) return;

        if (!Guid.TryParse(internalCallId, out var callGuid))
        {
            logger.LogError("Failed to parse call ID {CallId} as GUID.", internalCallId);
            return;
        }

        var lowerState = state.ToLowerInvariant();
        switch (lowerState)
        {
            case "alerting":
                // Only the first alerting event for a call rings, so repeated alerting updates for
                // the same call do not raise it again.
                if (isNewCall)
                {
                    logger.LogInformation("Incoming call: Internal ID {InternalCallId}, Galdevia ID {GaldeviaCallId}", internalCallId, galdeviaCallId);
                    OnIncomingCallRinging(callGuid);
                }
                break;

            // Every established event raises OnCallAccepted and makes this call the target of
            // SendSetMuteRequest.
            case "established":
                logger.LogInformation("Call active: Internal ID {InternalCallId}, Galdevia ID {GaldeviaCallId}", internalCallId, galdeviaCallId);
                OnCallAccepted(callGuid);
                callStateTracker.UpdateCallState(galdeviaCallId, GaldeviaCallState.Active);
                activeCallId = galdeviaCallId;
                break;

            case "held":
                logger.LogInformation("Call held: Internal ID {InternalCallId}, Galdevia ID {GaldeviaCallId}", internalCallId, galdeviaCallId);
                OnCallHeld(callGuid);
                break;

            case "resume":
                logger.LogInformation("Call resumed: Internal ID {InternalCallId}, Galdevia ID {GaldeviaCallId}", internalCallId, galdeviaCallId);
                OnCallResumed(callGuid);
                break;

            case "muted":
                logger.LogInformation("Call muted: Internal ID {InternalCallId}, Galdevia ID {GaldeviaCallId}", internalCallId, galdeviaCallId);
                lock (activeDeviceLock)
                {
                    // Mixer mute and unmute events are raised with Guid.Empty rather than the
                    // call's GUID.
                    OnMixerMuted(Guid.Empty);
                }
                break;

            case "unmuted":
                logger.LogInformation("Call unmuted: Internal ID {InternalCallId}, Galdevia ID {GaldeviaCallId}", internalCallId, galdeviaCallId);
                lock (activeDeviceLock)
                {
                    OnMixerUnmuted(Guid.Empty);
                }
                break;

            // Ending a call removes its ID mapping and tracked state, so later commands with its
            // GUID are refused as unknown; activeCallId is cleared even if it held another call.
            case "ended":
                logger.LogInformation("Call terminated: Internal ID {InternalCallId}, Galdevia ID {GaldeviaCallId}", internalCallId, galdeviaCallId);
                OnCallEnded(callGuid);
                callIdMapper.RemoveByGaldeviaCallId(galdeviaCallId);
                callStateTracker.RemoveCallState(galdeviaCallId);
                activeCallId = string.Empty;
                break;

            default:
                logger.LogWarning("Unknown call state: {State}", state);
                break;
        }
    }
    #endregion

    #region Request Sending

    private void SendRegisterRequest()
    {
        logger.LogInformation("Sending register request to Galdevia Workplace...");

        var request = new RegisterRequest
        {
            Data = new RegisterRequestData
            {
                ApplicationId = ApplicationId,
                TransactionId = GenerateTransactionId()
            }
        };
        SendRequest(request, "vnd.galdevia.clientresources.RegisterRequest.v1");
    }

    private void SendUnregisterRequest()
    {
        logger.LogInformation("Sending unregister request to Galdevia Workplace...");

        var request = new UnregisterRequest
        {
            Data = new UnregisterRequestData
            {
                TransactionId = GenerateTransactionId()
            }
        };
        SendRequest(request, "vnd.galdevia.clientresources.UnregisterRequest.v1");
    }

    /// <summary>
    /// Takes the internal ID as a string and resolves it to the Galdevia ID before building the
    /// request.
    /// </summary>
    private void TerminateCall(string callId)
    {
        var galdeviaCallId = callIdMapper.GetGaldeviaCallId(callId);
        if (string.IsNullOrEmpty(galdeviaCallId))
        {
            logger.LogWarning("Cannot terminate call: Call ID {CallId} not found.", callId);
            return;
        }

        logger.LogInformation("Terminating call: Internal ID {InternalCallId}, Galdevia ID {GaldeviaCallId}", callId, galdeviaCallId);
        var request = new TerminateRequest
        {
            Data = new TerminateRequestData
            {
                CallId = galdeviaCallId,
                TransactionId = GenerateTransactionId()
            }
        };
        SendRequest(request, "vnd.galdevia.clientresources.call.TerminateRequest.v1");
    }

    /// <summary>
    /// Every outgoing request is serialized and NUL-terminated; serialization or pipe errors are
    /// logged with messageType and not rethrown, so callers cannot tell whether the send worked.
    /// </summary>
    private void SendRequest<T>(T request, string messageType)
    {
        try
        {
            var json = JsonSerializer.Serialize(request);
            galdeviaPipeClient.SendMessage(json + "\0");
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error sending {MessageType} request to Galdevia.", messageType);
        }
    }

    /// <summary>
    /// Milliseconds since the Unix epoch in decimal, so two requests built within the same
    /// millisecond carry the same ID.
    /// </summary>
    private static string GenerateTransactionId()
    {
        return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString();
    }
    #endregion
    #region Dispose Pattern

    public override void Dispose()
    {
        // Only the first caller sees 0 and runs the teardown; any later or concurrent call sees 1
        // and does nothing.
        if (Interlocked.CompareExchange(ref disposed, 1, 0) == 0)
        {
            // Stop runs before the handlers are detached and the pipes disposed, so an unregister
            // can still be written to a live pipe.
            Stop();

            galdeviaPipeClient.OnPipeConnected -= OnPipeConnected;
            galdeviaPipeClient.OnMessageReceived -= OnMessageReceived;
            galdeviaPipeClient.Dispose();
            galdeviaLegacyHostServer.Dispose();
            cts.Cancel();
            cts.Dispose();

            logger.LogInformation("GaldeviaWorkplacePlugin disposed.");
        }
    }

    #endregion
}
