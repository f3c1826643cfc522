/*
 * Connects the plugin interface to a Jabber pipe peer over named pipes. Outgoing requests such as
 * answer, end, hold, mute or device announcement become JabberMessage commands sent through
 * jabberPipeServer. Messages arriving on that server are routed by OnJabberEvent into base-class
 * callbacks such as OnIncomingCallRinging, OnCallAccepted or OnAllCallsEnded. The constructor
 * cross-wires a second pipe, jabberLegacyHostPipeClient, to the server, so whatever either side
 * receives is relayed to the other. activeDevice anchors the whole flow: call commands are dropped
 * and incoming call events ignored while it is null. Initialize must run before traffic flows, and
 * Dispose stops and releases both pipes once.
 */
using System;
using System.IO.Pipes;
using System.Threading;
using CallControl.Plugins;
using CallControl.Utilities.Pipe;
using CallControl.Utilities.Pipe.Client;
using CallControl.Utilities.Pipe.Message;
using CallControl.Utilities.Pipe.Server;
using Microsoft.Extensions.Logging;

namespace CallControl.Plugin.Jabber
{
    /// <summary>
    /// Holds one active device and one tracked call at a time; activeDeviceLock guards activeDevice
    /// and lastAcceptedCallId across the request methods and the pipe's message handler.
    /// </summary>
    public class JabberPlugin : BasePlugin, IDisposable
    {
        private readonly ILogger<JabberPlugin> logger;
        private readonly IPipeServer<JabberMessage> jabberPipeServer;
        private readonly IPipeClient<JabberMessage> jabberLegacyHostPipeClient;
        /// <summary>
        /// Stays 0 until the first Dispose swaps in 1 through Interlocked.Exchange.
        /// </summary>
        private int _disposed = 0;
        /// <summary>
        /// Written from the id of IncomingCall and OutgoingCall events, zeroed by ResetActiveDevice
        /// and by a TerminateCall that is not swallowed, and copied into the id field of every call
        /// command the plugin sends.
        /// </summary>
        private uint activeCallId = 0; // When active device is set from the jabber UI and is in `Idle` state, plugin from the UI will always send the id as `0`. This is bug from plugin which we assume will be fixed later hence we keep track of uint id irrespective of call state for showing device on taskbar icon.
        /// <summary>
        /// Copied from activeCallId in SendAnswerCallRequest and compared in HandleTerminateCall; 0
        /// means no acceptance is pending, and every read and write of it happens under
        /// activeDeviceLock.
        /// </summary>
        private uint lastAcceptedCallId = 0; // When call is incoming and ringing, we accpet the call when user presses headeset button, Jabber sends accepted call event followed by terminated call event. As modern clients call level is not aware of plugin specific events, we ignore terminate call event sent from jabber immediately after accepting the call. Hence we keep track of the last accepted call id to ignore unexpected terminate call event.

        /// <summary>
        /// Null while no device is selected; only SetActiveDevice and ResetActiveDevice assign it.
        /// </summary>
        private IDevice activeDevice = null;
        private readonly object activeDeviceLock = new();

        /// <summary>
        /// Flags for the single tracked call; each call-starting handler calls Reset before setting
        /// its own flag.
        /// </summary>
        private readonly CallStateInfo callState = new CallStateInfo();

        public JabberPlugin(ILoggerFactory loggerFactory, Guid pluginGuid, int pluginId, string pluginName)
            : base(pluginGuid, pluginId, pluginName)
        {
            this.logger = loggerFactory.CreateLogger<JabberPlugin>();

            jabberPipeServer = CreateJabberPipeServer(loggerFactory);
            // The client is built after the server because its factory attaches relay handlers to
            // this server instance.
            jabberLegacyHostPipeClient = CreateJabberLegacyHostPipeClient(loggerFactory, jabberPipeServer);
        }

        private static IPipeServer<JabberMessage> CreateJabberPipeServer(ILoggerFactory loggerFactory)
        {
            // All settings come from JabberPipeConfig, so both pipes share direction and options.
            var pipeConfig = new PipeServerConfig
            {
                ServerName = JabberPipeConfig.ServerName,
                PipeName = JabberPipeConfig.JabberPipeName,
                MutexName = JabberPipeConfig.JabberMutexName,
                Direction = JabberPipeConfig.PipeDirection,
                MaxInstances = JabberPipeConfig.MaxPipeInstances,
                TransmissionMode = JabberPipeConfig.TransmissionMode,
                Options = JabberPipeConfig.PipeOptions
            };

            // Both directions use the same binary serializer, matching the codec the legacy host
            // client is given below.
            var codec = new MessageBinaryCodec<JabberMessage>(
                MessageBinarySerializer<JabberMessage>.Serialize,
                MessageBinarySerializer<JabberMessage>.Deserialize);

            var logger = loggerFactory.CreateLogger<PipeServer<JabberMessage>>();
            return new PipeServer<JabberMessage>(pipeConfig, codec, logger);
        }

        private static IPipeClient<JabberMessage> CreateJabberLegacyHostPipeClient(
            ILoggerFactory loggerFactory,
            IPipeServer<JabberMessage> jabberPipeServer)
        {
            var logger = loggerFactory.CreateLogger<PipeClient<JabberMessage>>();
            var pipeConfig = new PipeClientConfig
            {
                ClientName = JabberPipeConfig.LegacyHostClientName,
                PipeName = JabberPipeConfig.LegacyHostPipeName,
                ServerName = JabberPipeConfig.LocalServerName,
                Direction = JabberPipeConfig.PipeDirection,
                Options = JabberPipeConfig.PipeOptions
            };

            var codec = new MessageBinaryCodec<JabberMessage>(
                MessageBinarySerializer<JabberMessage>.Serialize,
                MessageBinarySerializer<JabberMessage>.Deserialize);

            var client = new PipeClient<JabberMessage>(pipeConfig, codec, logger);
            // Relays in both directions: messages from the legacy host go out to server-side
            // peers, and messages received by the server go on to the legacy host. These lambdas
            // stay attached for the object's lifetime; Dispose detaches only OnJabberEvent.
            client.OnMessage += (msg) => jabberPipeServer.Send(msg);
            jabberPipeServer.OnMessage += (msg) => client.Send(msg);

            return client;
        }

        #region IPlugin

        /// <summary>
        /// No version is reported; the property always yields an empty string.
        /// </summary>
        public override string PluginVersion => string.Empty;
        public override string PluginActiveDeviceName
        {
            get
            {
                lock(activeDeviceLock)
                {
                    // Read under the lock so a concurrent SetActiveDevice or ResetActiveDevice
                    // cannot swap the device between the null check and the call; with no device
                    // the result is an empty string.
                    return activeDevice?.GetDeviceInterfaceFriendlyName() ?? "";
                }         
            }
        }

        public override void Dispose()
        {
            // Exchange returns the previous value, so only the first caller, even among concurrent
            // ones, sees 0 and continues; every later call sees 1 and returns.
            bool wasDisposed = Interlocked.Exchange(ref _disposed, 1) == 1;
            if (wasDisposed)
            {
                return;
            }

            // Stop accepting JabberPluginApps connections
            jabberPipeServer.OnMessage -= OnJabberEvent;

            // Ensure all call actvity is shut down
            ResetActiveDevice();

            // By this point ResetActiveDevice has already raised OnDeviceReset for any held
            // device, so the reset happens while the pipes are still up.
            jabberPipeServer.Stop();
            jabberPipeServer.Dispose();

            jabberLegacyHostPipeClient.Stop();
            jabberLegacyHostPipeClient.Dispose();
        }

        /// <summary>
        /// Returns true once both pipes have started. On any exception it undoes as much as it can
        /// and returns false without disposing, so Dispose can still release the pipes.
        /// </summary>
        public override bool Initialize()
        {
            try
            {
                logger.LogInformation("Initializing Jabber Plugin");

                // Clears any device left from earlier use; with none set, this only logs a
                // warning.
                ResetActiveDevice();

                // The handler is attached before Start so a message arriving right after the pipe
                // opens is not missed.
                jabberPipeServer.OnMessage += OnJabberEvent;
                jabberPipeServer.Start();
                jabberLegacyHostPipeClient.Start();
         
                return true;
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Failed to initialize Jabber plugin");

                // Each cleanup step has its own try, so a failure in one still lets the rest run,
                // and their errors are logged without replacing the original.
                try { jabberPipeServer.OnMessage -= OnJabberEvent; }
                catch (Exception eex) { logger.LogError(eex, "Error unregistering event handler during cleanup"); }

                try { jabberLegacyHostPipeClient.Stop(); }
                catch (Exception eex) { logger.LogError(eex, "Error stopping legacy host pipe client during cleanup"); }

                try { jabberPipeServer.Stop(); }
                catch (Exception eex) { logger.LogError(eex, "Error stopping pipe server during cleanup"); }
            }

            // Reached only through the catch above.
            return false;
        }

        public override void ResetActiveDevice()
        {
            try
            {
                lock(activeDeviceLock)
                {
                    // With no device, the method returns before OnDeviceReset, leaving callState
                    // and activeCallId untouched.
                    if (activeDevice == null)
                    {
                        logger.LogWarning("ResetActiveDevice() Jabber plugin has no active device set!");
                        return;
                    }
                    logger.LogInformation("ResetActiveDevice() Jabber plugin reset active device");
                }
         
                // Raised outside the lock, so base-class handlers run without holding
                // activeDeviceLock. If it throws, the catch below leaves activeDevice, callState
                // and activeCallId as they were.
                OnDeviceReset(activeDevice);

                // because the device is reset, we no longer have a call
                callState.Reset();
                activeCallId = 0;

                lock(activeDeviceLock)
                {
                    activeDevice = null;
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Failed to reset active device in Jabber plugin");
            }
        }

        public override void SendAnswerCallRequest(Guid callId)
        {
            try
            {
                lock(activeDeviceLock)
                {
                    // Records which call is being answered so HandleTerminateCall can swallow the
                    // TerminateCall that follows. Example: an IncomingCall with id 7 sets
                    // activeCallId to 7, answering stores 7 here, and a TerminateCall carrying id
                    // 7 is then ignored once.
                    lastAcceptedCallId = activeCallId;
                }
                SendJabberAcceptCallCommand();
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Failed to send answer call command to Jabber");
            }
        }

        public override void SendEndCallRequest(Guid callId)
        {
            // Like the other request methods, failures are logged and not rethrown, and with no
            // active device the command is dropped with a warning.
            try
            {
                SendJabberTerminateCallCommand();
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Failed to send terminate call command to Jabber");
            }
        }

        public override void SendFlashRequest(Guid callId)
        {
            try
            {
                // Chooses by the last OnHold state reported from the pipe. This method never sets
                // OnHold; it flips only when a HoldCall or ResumeCall event comes back through
                // HandleHoldCall or HandleResumeCall.
                if (!callState.OnHold)
                {
                    SendHoldCallRequest(callId);
                }
                else
                {
                    SendResumeCallRequest(callId);
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Failed to send flash call command to Jabber");
            }
        }

        public override void SendHoldCallRequest(Guid callId)
        {
            try
            {
                SendJabberHoldCallCommand();
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Failed to send hold call command to Jabber");
            }
        }

        public override void SendRejectCallRequest(Guid callId)
        {
            try
            {
                SendJabberRejectCallCommand();
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Failed to send reject call command to Jabber");
            }
        }

        public override void SendResumeCallRequest(Guid callId)
        {
            try
            {
                SendJabberResumeCallCommand();
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Failed to send resume call command to Jabber");
            }
        }

        public override void SendSetMuteRequest(bool isMute)
        {
            try
            {
                logger.LogInformation("SendSetMuteRequest() - current state={CurrentState}, new state={NewState}", callState.Muted, isMute);
                // Muted is updated before sending, so when the pipe echoes MuteOn or MuteOff,
                // HandleMuteOn or HandleMuteOff finds the state already matching and only logs
                // instead of raising the mixer event again.
                callState.Muted = isMute;
                SendJabberMuteCommand(isMute);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Failed to send mute device command to Jabber");
            }
        }

        public override bool SetActiveDevice(IDevice dev)
        {
            try
            {
                lock(activeDeviceLock)
                {
                    // The same device, compared by GetId ignoring case, returns true without a
                    // reset, so any ongoing call is kept. A null dev throws at its first
                    // dereference, and the catch returns false.
                    if (activeDevice != null &&
                    string.Equals(activeDevice.GetId(), dev.GetId(), StringComparison.OrdinalIgnoreCase))
                    {
                        logger.LogWarning("SetActiveDevice() Jabber plugin already has set the same device!");
                        return true;
                    }
                }
         
                // Raises OnDeviceReset for the previous device and clears callState and
                // activeCallId before the new device is stored.
                ResetActiveDevice();

                logger.LogInformation("SetActiveDevice() Jabber plugin set new active device " + dev.GetDeviceInterfaceFriendlyName());

                lock(activeDeviceLock)
                {
                    activeDevice = dev;
                }
         
                // Raised after the field is set, so handlers reading PluginActiveDeviceName
                // already see the new device.
                OnDeviceActivated(dev);

                // Now that we've seen the device, go ahead and identify it
                SendOnDeviceAddedCommand();
                return true;
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Failed to set active device in Jabber");
            }

            return false;
        }

        #endregion

        #region JabberStuff

        /// <summary>
        /// Sends a Jabber specific call accept command for the active device
        /// </summary>
        private void SendJabberAcceptCallCommand()
        {
            // The fields are read under the lock so path, name and pid come from one device, and
            // the message is sent after the lock is released so pipe I/O never runs under
            // activeDeviceLock. The other Send*Command methods follow this pattern.
            JabberMessage jabberMessage;
            lock(activeDeviceLock)
            {
                if (activeDevice == null)
                {
                    logger.LogWarning("SendJabberAcceptCallCommand() ignored - no active device");
                    return;
                }
                // Every call command marks the device as DeviceAdded and carries activeCallId (0
                // when no call is tracked), an empty number and two zero-filled 64-byte arrays;
                // the commands differ only in state.
                jabberMessage = new JabberMessage
                {
                    msgId = MessageType.CallEvent,
                    state = JabberCallState.AcceptCall,
                    device = DeviceState.DeviceAdded,
                    id = activeCallId,
                    devicePath = activeDevice.GetDeviceSystemPath(),
                    name = activeDevice.GetDeviceInterfaceFriendlyName(),
                    number = string.Empty,
                    option = new byte[64],
                    value = new byte[64],
                    pid = activeDevice.GetDevicePid()
                };
            }
            SendJabberMessage(jabberMessage);
        }

        /// <summary>
        /// Sends a Jabber specific call terminate command for the active device
        /// </summary>
        private void SendJabberTerminateCallCommand()
        {
            JabberMessage jabberMessage;
            lock(activeDeviceLock)
            {
                if (activeDevice == null)
                {
                    logger.LogWarning("SendJabberTerminateCallCommand() ignored - no active device");
                    return;
                }
                jabberMessage = new JabberMessage
                {
                    msgId = MessageType.CallEvent,
                    state = JabberCallState.TerminateCall,
                    device = DeviceState.DeviceAdded,
                    id = activeCallId,
                    devicePath = activeDevice.GetDeviceSystemPath(),
                    name = activeDevice.GetDeviceInterfaceFriendlyName(),
                    number = string.Empty,
                    option = new byte[64],
                    value = new byte[64],
                    pid = activeDevice.GetDevicePid()
                };
            }
            SendJabberMessage(jabberMessage);
        }

        /// <summary>
        /// Sends a Jabber specific call reject command for the active device
        /// </summary>
        private void SendJabberRejectCallCommand()
        {
            JabberMessage jabberMessage;
            lock(activeDeviceLock)
            {
                if (activeDevice == null)
                {
                    logger.LogWarning("SendJabberRejectCallCommand() ignored - no active device");
                    return;
                }
                jabberMessage = new JabberMessage
                {
                    msgId = MessageType.CallEvent,
                    state = JabberCallState.RejectCall,
                    device = DeviceState.DeviceAdded,
                    id = activeCallId,
                    devicePath = activeDevice.GetDeviceSystemPath(),
                    name = activeDevice.GetDeviceInterfaceFriendlyName(),
                    number = string.Empty,
                    option = new byte[64],
                    value = new byte[64],
                    pid = activeDevice.GetDevicePid()
                };
            }
            SendJabberMessage(jabberMessage);
        }

        /// <summary>
        /// Sends a Jabber specific call mute command for the active device
        /// </summary>
        /// <param name="isMute"></param>
        private void SendJabberMuteCommand(bool isMute)
        {
            JabberMessage jabberMessage;
            lock(activeDeviceLock)
            {
                if (activeDevice == null)
                {
                    logger.LogWarning("SendJabberMuteCommand() ignored - no active device");
                    return;
                }
                // isMute selects MuteOn or MuteOff; every other field matches the other call
                // commands.
                jabberMessage = new JabberMessage
                {
                    msgId = MessageType.CallEvent,
                    state = isMute ? JabberCallState.MuteOn : JabberCallState.MuteOff,
                    device = DeviceState.DeviceAdded,
                    id = activeCallId,
                    devicePath = activeDevice.GetDeviceSystemPath(),
                    name = activeDevice.GetDeviceInterfaceFriendlyName(),
                    number = string.Empty,
                    option = new byte[64],
                    value = new byte[64],
                    pid = activeDevice.GetDevicePid()
                };
            }
            SendJabberMessage(jabberMessage);
        }

        /// <summary>
        /// Sends a Jabber specific hold call command for the active device
        /// </summary>
        private void SendJabberHoldCallCommand()
        {
            JabberMessage jabberMessage;
            lock(activeDeviceLock)
            {
                if (activeDevice == null)
                {
                    logger.LogWarning("SendJabberHoldCallCommand() ignored - no active device");
                    return;
                }
                jabberMessage = new JabberMessage
                {
                    msgId = MessageType.CallEvent,
                    state = JabberCallState.HoldCall,
                    device = DeviceState.DeviceAdded,
                    id = activeCallId,
                    devicePath = activeDevice.GetDeviceSystemPath(),
                    name = activeDevice.GetDeviceInterfaceFriendlyName(),
                    number = string.Empty,
                    option = new byte[64],
                    value = new byte[64],
                    pid = activeDevice.GetDevicePid()
                };
            }
            SendJabberMessage(jabberMessage);
        }

        /// <summary>
        /// Sends a Jabber specific resume call command for the active device
        /// </summary>
        private void SendJabberResumeCallCommand()
        {
            JabberMessage jabberMessage;
            lock(activeDeviceLock)
            {
                if (activeDevice == null)
                {
                    logger.LogWarning("SendJabberResumeCallCommand() ignored - no active device");
                    return;
                }
                jabberMessage = new JabberMessage
                {
                    msgId = MessageType.CallEvent,
                    state = JabberCallState.ResumeCall,
                    device = DeviceState.DeviceAdded,
                    id = activeCallId,
                    devicePath = activeDevice.GetDeviceSystemPath(),
                    name = activeDevice.GetDeviceInterfaceFriendlyName(),
                    number = string.Empty,
                    option = new byte[64],
                    value = new byte[64],
                    pid = activeDevice.GetDevicePid()
                };
            }
            SendJabberMessage(jabberMessage);
        }

        /// <summary>
        /// Sends a Jabber specific device command for the active device
        /// </summary>
        private void SendOnDeviceAddedCommand()
        {
            JabberMessage jabberMessage;
            lock(activeDeviceLock)
            {
                if (activeDevice == null)
                {
                    logger.LogWarning("SendOnDeviceAddedCommand() ignored - no active device");
                    return;
                }
                // Unlike the call commands, this is a DeviceEvent with state DeviceChanged and an
                // id fixed at 0, independent of any tracked call.
                jabberMessage = new JabberMessage
                {
                    msgId = MessageType.DeviceEvent,
                    state = JabberCallState.DeviceChanged,
                    device = DeviceState.DeviceAdded,
                    id = 0,
                    devicePath = activeDevice.GetDeviceSystemPath(),
                    name = activeDevice.GetDeviceInterfaceFriendlyName(),
                    number = string.Empty,
                    option = new byte[64],
                    value = new byte[64],
                    pid = activeDevice.GetDevicePid()
                };
            }
            SendJabberMessage(jabberMessage);
        }

        /// <summary>
        /// Executes an action when an event is emitted from Jabber
        /// </summary>
        private void OnJabberEvent(JabberMessage jabberMessage)
        {
            // The name is run through PipeStringEncoding.FixUtf8AsUtf16 before logging and
            // dispatch, so every handler sees the converted value.
            jabberMessage.name = PipeStringEncoding.FixUtf8AsUtf16(jabberMessage.name);
            LogIncomingMessage(jabberMessage);

            try
            {
                // Only CallEvent and DeviceEvent are acted on; other msgId values are logged and
                // dropped. Handler exceptions end in the catch and do not propagate back into the
                // pipe server's OnMessage invocation.
                switch (jabberMessage.msgId)
                {
                    case MessageType.CallEvent:
                        HandleJabberCallEvent(jabberMessage);
                        break;
                    case MessageType.DeviceEvent:
                        HandleJabberDeviceEvent(jabberMessage);
                        break;
                    default:
                        break;
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Failed to handle Jabber event");
            }
        }

        /// <summary>
        /// Executes an action when a device event is emitted from Jabber
        /// </summary>
        private void HandleJabberDeviceEvent(JabberMessage jabberMessage)
        {
            // Only GetActiveDevice and SetActiveDevice are handled; other device states are
            // ignored.
            switch (jabberMessage.device)
            {
                case DeviceState.GetActiveDevice:
                    HandleGetActiveDevice(jabberMessage);
                    break;
                case DeviceState.SetActiveDevice:
                    HandleSetActiveDevice(jabberMessage);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Handles the SetActiveDevice event from Jabber
        /// </summary>
        private void HandleSetActiveDevice(JabberMessage jabberMessage)
        {
            logger.LogInformation("HandleSetActiveDevice() Device selected - Name: {Name}, Path: {Path}, PID: 0x{Pid:X}",
                jabberMessage.name, jabberMessage.devicePath, jabberMessage.pid);

            // Neither activeDevice nor any reply is touched here; the selection from the pipe is
            // only passed to OnDeviceSelected.
            OnDeviceSelected(new PluginSelectedDevice
            {
                DeviceName = jabberMessage.name,
                DevicePath = jabberMessage.devicePath,
                DevicePid = jabberMessage.pid,
            });
        }

        /// <summary>
        /// Handles the GetActiveDevice event from Jabber
        /// </summary>
        private void HandleGetActiveDevice(JabberMessage jabberMessage)
        {
            lock(activeDeviceLock)
            {
                // SendOnDeviceAddedCommand takes activeDeviceLock again. A C# lock is reentrant on
                // the owning thread, so this nested acquire does not block.
                if (activeDevice != null)
                {
                    // We already have an active device - report back to the Call.OnDeviceAdded event
                    SendOnDeviceAddedCommand();
                    return;
                }
            }
            // With no device, the request is passed up as a software-device request, and no reply
            // is sent from here.
            OnActiveDeviceRequested(SupportedDeviceConnectionType.SoftwareDevice);
        }

        /// <summary>
        /// Executes an action when a call event is emitted from Jabber
        /// </summary>
        private void HandleJabberCallEvent(JabberMessage jabberMessage)
        {
            lock(activeDeviceLock)
            {
                // Call events arriving without an active device are dropped before the switch, so
                // callState and activeCallId stay as they are.
                if (activeDevice == null)
                {
                    return;
                }
            }

            // States not listed, AcceptCall among them, fall through with no action.
            switch (jabberMessage.state)
            {
                case JabberCallState.OutgoingCall:
                    HandleOutgoingCall(jabberMessage);
                    break;
                case JabberCallState.IncomingCall:
                    HandleIncomingCall(jabberMessage);
                    break;
                case JabberCallState.RejectCall:
                    HandleRejectCall(jabberMessage);
                    break;
                case JabberCallState.TerminateCall:
                    HandleTerminateCall(jabberMessage);
                    break;
                case JabberCallState.AnsweredCall:
                    HandleAnsweredCall(jabberMessage);
                    break;
                case JabberCallState.MuteOn:
                    HandleMuteOn(jabberMessage);
                    break;
                case JabberCallState.MuteOff:
                    HandleMuteOff(jabberMessage);
                    break;
                case JabberCallState.HoldCall:
                    HandleHoldCall(jabberMessage);
                    break;
                case JabberCallState.ResumeCall:
                    HandleResumeCall(jabberMessage);
                    break;
            }
        }

        private void HandleIncomingCall(JabberMessage jabberMessage)
        {
            callState.Reset();
            callState.Ringing = true;
            // Stored so later accept, reject, hold or mute commands carry this call's id.
            activeCallId = jabberMessage.id;
            OnIncomingCallRinging(Guid.Empty);
        }

        private void HandleOutgoingCall(JabberMessage jabberMessage)
        {
            callState.Reset();
            callState.InCall = true;
            activeCallId = jabberMessage.id;
            OnOutgoingCallStarted(Guid.Empty);
        }

        private void HandleRejectCall(JabberMessage jabberMessage)
        {
            // Unlike HandleTerminateCall, this handler clears the flags but leaves activeCallId as
            // it is.
            callState.Reset();
            OnAllCallsEnded();
        }

        private void HandleTerminateCall(JabberMessage jabberMessage)
        {
            lock(activeDeviceLock)
            {
                /* NOTE When Call from Jabber is connected, Jabber sends the following events consecutively.
                 *      1. AnsweredCall - This is introduced in Jabber v16.1 and onwards to reflect call accepted from headset.
                 *      2. TerminateCall - This is calldisconnect/endcall event which will also follow when call is connected using Jabber Application.
                 *
                 *      When Incoming call comes, we answer the call when headset button is pressed.
                 *      If we end the call from the headset the called id is marked.
                 *      Now later if we receive terminate call event for the same id, this is probably modern clients sees it as EndCall and sends the SendEndCallRequest is back to plugin.
                 *      But plugin has already ended the call from its side, so we see that is ignored.
                 *      Note plugin wont know what is originator of the event.
                 */
                if (lastAcceptedCallId == jabberMessage.id)
                {
                    logger.LogInformation("HandleTerminateCall() Ignored unexpected terminate call event for the call accepted using headset button." +
                        "AnsweredCall event was expected instead. This is bug in Jabber app.");
                    lastAcceptedCallId = 0;
                    return;
                }
            }

            // A TerminateCall that is not swallowed clears the flags and activeCallId and reports
            // all calls ended.
            callState.Reset();
            activeCallId = 0;
            OnAllCallsEnded();
        }

        private void HandleAnsweredCall(JabberMessage jabberMessage)
        {
            lock(activeDeviceLock)
            {
                // The expected event has arrived, so the marker is cleared and a later
                // TerminateCall for this id ends the call normally. activeCallId is kept.
                lastAcceptedCallId = 0;
            }
            callState.Reset();
            callState.InCall = true;
            OnCallAccepted(Guid.Empty);
        }

        private void HandleMuteOn(JabberMessage jabberMessage)
        {
            // Mute events from the pipe outside a call are ignored.
            if (!callState.InCall)
            {
                logger.LogWarning("HandleMuteOn() ignored - no active call");
                return;
            }

            logger.LogInformation("HandleMuteOn() - current state={CurrentState}, new state=true", callState.Muted);

            // OnMixerMuted is raised only on a real transition; an echo of SendSetMuteRequest
            // finds Muted already true and only logs.
            if (!callState.Muted)
            {
                callState.Muted = true;
                lock(activeDeviceLock)
                {
                    OnMixerMuted(Guid.Empty);
                }
            }
            else
            {
                logger.LogWarning("HandleMuteOn() already muted - state confirmed from Jabber");
            }
        }

        private void HandleMuteOff(JabberMessage jabberMessage)
        {
            if (!callState.InCall)
            {
                logger.LogWarning("HandleMuteOff() ignored - no active call");
                return;
            }

            logger.LogInformation("HandleMuteOff() - current state={CurrentState}, new state=false", callState.Muted);

            // Mirrors HandleMuteOn: OnMixerUnmuted is raised only when the state actually changes
            // from muted.
            if (callState.Muted)
            {
                callState.Muted = false;
                lock(activeDeviceLock)
                {
                    OnMixerUnmuted(Guid.Empty);
                }
            }
            else
            {
                logger.LogWarning("HandleMuteOff() already unmuted - state confirmed from Jabber");
            }
        }

        private void HandleHoldCall(JabberMessage jabberMessage)
        {
            // Hold is honored only during a call that is not already held, so repeated HoldCall
            // events raise OnCallHeld once.
            if (!callState.InCall || callState.OnHold)
            {
                return;
            }

            callState.OnHold = true;
            OnCallHeld(Guid.Empty);
        }

        private void HandleResumeCall(JabberMessage jabberMessage)
        {
            // Resume is honored only for a held call, so repeated ResumeCall events raise
            // OnCallResumed once.
            if (!callState.InCall || !callState.OnHold)
            {
                return;
            }

            callState.OnHold = false;
            OnCallResumed(Guid.Empty);
        }

        private void LogIncomingMessage(JabberMessage message)
        {
            // Writes the header, device and call fields of an incoming message as one structured
            // entry; LogOutgoingMessage uses the same template with the opposite direction tag.
            logger.LogInformation("[JABBER -> APP] MessageType: {MessageType} | CallState: {CallState} | DeviceState: {DeviceState} | Device: {DeviceName} (Path: {DevicePath}, PID: 0x{DevicePid:X}) | Caller: {CallerName} ({CallerNumber}) | CallID: {CallId}",
                message.msgId,
                message.state,
                message.device,
                message.name,
                message.devicePath,
                message.pid,
                message.name,
                message.number,
                message.id);
        }

        private void LogOutgoingMessage(JabberMessage message)
        {
            logger.LogInformation("[APP -> JABBER] MessageType: {MessageType} | CallState: {CallState} | DeviceState: {DeviceState} | Device: {DeviceName} (Path: {DevicePath}, PID: 0x{DevicePid:X}) | Caller: {CallerName} ({CallerNumber}) | CallID: {CallId}",
                message.msgId,
                message.state,
                message.device,
                message.name,
                message.devicePath,
                message.pid,
                message.name,
                message.number,
                message.id);
        }

        /// <summary>
        /// Builds and sends a message to Jabber
        /// </summary>
        private void SendJabberMessage(JabberMessage message)
        {
            LogOutgoingMessage(message);
            // Every outgoing message goes to the server-side pipe; the legacy host receives it
            // only through the relay wired in the constructor.
            jabberPipeServer.Send(message);
        }

        #endregion

        /// <summary>
        /// Constants for both pipe factories: the server listens on plt_jabber_pipe, and the client
        /// connects to the legacy host's pipe on the local machine.
        /// </summary>
        private static class JabberPipeConfig
        {
            public const string ServerName = "JabberPipeServer";

            public const string JabberPipeName = "plt_jabber_pipe";
            /// <summary>
            /// The Global\\ prefix places the named mutex in the machine-wide namespace rather than
            /// the session's.
            /// </summary>
            public const string JabberMutexName = "Global\\BDA8E61F-CF29-4b7a-95B5-2CC7D1EFA5E6";

            // when we act as server (CCP), the JabberPluginApps talk to us
            public const string LegacyHostClientName = "JabberLegacyHostPipeClient"; // local client name in log output
            public const string LegacyHostPipeName = "lens_cc_app_jabber_pipe"; // other party's pipename

            public const string LocalServerName = "."; // the Pipe Client's servername is always "." (i.e., local)

            public const int MaxPipeInstances = 1; // the Jabber Plugin Process doesn't know how many plugin sessions are running (it may be more than one) a big limitation on this architecture, but nothing we can do. Adding this because the legacy plug-in did this.

            public static readonly PipeDirection PipeDirection = PipeDirection.InOut; // The Jabber Plugin Process and the Jabber Plugin Loader need two-way comms
            public static readonly PipeTransmissionMode TransmissionMode = PipeTransmissionMode.Byte; // The old legacy code used byte transmission mode. keep that.
            /// <summary>
            /// CurrentUserOnly restricts connections to processes running as the same user;
            /// Asynchronous opens the pipe for overlapped I/O.
            /// </summary>
            public static readonly PipeOptions PipeOptions = PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous;
        }
    }
}
