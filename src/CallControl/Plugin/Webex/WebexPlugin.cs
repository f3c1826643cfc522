/*
 * Connects the application's call control to a peer over a local named pipe, and relays traffic
 * between that pipe and a second pipe. The constructor builds a PipeServer and a bridge PipeClient
 * and wires them so each forwards the other's messages. Initialize then attaches OnWebexEvent to
 * the server and starts both, and Dispose undoes this. Inbound server messages are dispatched by
 * message type to call or device handlers, which update callState and activeCallId and raise
 * base-class events. Outbound commands are built as WebexMessage values stamped with activeCallId
 * and sent on the server pipe. activeDevice is guarded by activeDeviceLock, and call events are
 * dropped while no device is set.
 */
using CallControl.Plugins;
using CallControl.Utilities.Pipe;
using CallControl.Utilities.Pipe.Client;
using CallControl.Utilities.Pipe.Message;
using CallControl.Utilities.Pipe.Server;
using Microsoft.Extensions.Logging;
using System;
using System.IO.Pipes;
using System.Threading;

namespace CallControl.Plugin.Webex
{
    public class WebexPlugin : BasePlugin, IDisposable
    {
        // Config
        private static class WebexPipeConfig
        {
            public const string ServerName = "WebexPipeServer";
            public const string WebexPipeName = "lorvofen_webex_pipe";
            /// <summary>
            /// Passed as MutexName to the server config; the Global\ prefix puts a named Windows
            /// kernel object in the global namespace so it is visible across sessions.
            /// </summary>
            public const string WebexMutexName = @"Global\0B383D5E-792E-4832-B92E-0E9C9466D0B7";

            public const string LegacyHostClientName = "WebexLegacyHostPipeClient";
            /// <summary>
            /// Pipe that the bridge client connects to on LocalServerName, separate from
            /// WebexPipeName, which the server listens on.
            /// </summary>
            public const string LegacyHostPipeName = "lens_cc_app_webex_pipe";

            /// <summary>
            /// "." is the Windows named-pipe notation for the local machine.
            /// </summary>
            public const string LocalServerName = ".";
            public const int MaxPipeInstances = 1;

            public static readonly PipeDirection PipeDirection = PipeDirection.InOut;
            public static readonly PipeTransmissionMode TransmissionMode = PipeTransmissionMode.Byte;
            /// <summary>
            /// Shared by server and client: CurrentUserOnly limits the pipe to the same user
            /// account, and Asynchronous enables overlapped I/O on the pipe handle.
            /// </summary>
            public static readonly PipeOptions PipeOptions = PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous;
        }

        // Infra
        private readonly ILogger<WebexPlugin> logger;
        /// <summary>
        /// Owned by this plugin: started in Initialize, and stopped and disposed in Dispose before
        /// the bridge client.
        /// </summary>
        private readonly IPipeServer<WebexMessage> webexPipeServer;
        private readonly IPipeClient<WebexMessage> webexLegacyHostPipeClient;
        /// <summary>
        /// 0 until Dispose runs, then 1; it is only read and written through Interlocked.Exchange.
        /// </summary>
        private int _disposed;
        /// <summary>
        /// Local view of the current call, reset at each new call event and by ResetActiveDevice;
        /// flash and mute handling branch on its flags.
        /// </summary>
        private readonly CallStateInfo callState = new();

        // Metadata
        public override string PluginVersion => string.Empty;
        public override string PluginActiveDeviceName => string.Empty;

        // State
        private uint activeCallId = 0;
        /// <summary>
        /// Null means no device is selected, and HandleWebexCallEvent then ignores every call
        /// event; every read and write happens under activeDeviceLock.
        /// </summary>
        private IDevice? activeDevice = null;
        private readonly object activeDeviceLock = new();

        /// <summary>
        /// Only builds the pipes; nothing connects or listens until Initialize calls Start.
        /// </summary>
        public WebexPlugin(ILoggerFactory loggerFactory, Guid pluginGuid, int pluginId, string pluginName) :
            base(pluginGuid, pluginId, pluginName)
        {
            logger = loggerFactory.CreateLogger<WebexPlugin>();

            // Primary pipe server
            webexPipeServer = CreateWebexPipeServer(loggerFactory);

            // Bridge client to the legacy host pipe
            webexLegacyHostPipeClient = CreateWebexLegacyHostPipeClient(loggerFactory, webexPipeServer);
        }

        private static IPipeServer<WebexMessage> CreateWebexPipeServer(ILoggerFactory loggerFactory)
        {
            var webexPipeConfig = new PipeServerConfig
            {
                ServerName = WebexPipeConfig.ServerName,
                PipeName = WebexPipeConfig.WebexPipeName,
                MutexName = WebexPipeConfig.WebexMutexName,
                Direction = WebexPipeConfig.PipeDirection,
                MaxInstances = WebexPipeConfig.MaxPipeInstances,
                TransmissionMode = WebexPipeConfig.TransmissionMode,
                Options = WebexPipeConfig.PipeOptions
            };

            // The codec pairs the generic binary Serialize and Deserialize delegates so that the
            // server reads and writes WebexMessage values directly.
            var serializer = new MessageBinaryCodec<WebexMessage>(
                MessageBinarySerializer<WebexMessage>.Serialize,
                MessageBinarySerializer<WebexMessage>.Deserialize);

            return new PipeServer<WebexMessage>(
                webexPipeConfig,
                serializer,
                loggerFactory.CreateLogger<PipeServer<WebexMessage>>());
        }

        /// <summary>
        /// Both bridge handlers are attached here, before Initialize adds OnWebexEvent. Each
        /// message received on the server is therefore passed both to the bridge client and to
        /// OnWebexEvent.
        /// </summary>
        private static IPipeClient<WebexMessage> CreateWebexLegacyHostPipeClient(
            ILoggerFactory loggerFactory,
            IPipeServer<WebexMessage> webexPipeServer)
        {
            var webexLegacyHostClientLogger =
                loggerFactory.CreateLogger<PipeClient<WebexMessage>>();

            var webexLegacyHostPipeConfig = new PipeClientConfig
            {
                ClientName = WebexPipeConfig.LegacyHostClientName,
                PipeName = WebexPipeConfig.LegacyHostPipeName,
                ServerName = WebexPipeConfig.LocalServerName,
                Direction = WebexPipeConfig.PipeDirection,
                Options = WebexPipeConfig.PipeOptions
            };

            var webexLegacyHostSerializer = new MessageBinaryCodec<WebexMessage>(
                MessageBinarySerializer<WebexMessage>.Serialize,
                MessageBinarySerializer<WebexMessage>.Deserialize);

            var webexLegacyHostPipeClient = new PipeClient<WebexMessage>(
                webexLegacyHostPipeConfig,
                webexLegacyHostSerializer,
                webexLegacyHostClientLogger);

            // Legacy host pipe -> new public pipe
            webexLegacyHostPipeClient.OnMessage += webexMessage =>
            {
                // Messages from the bridge pipe are only relayed onward; OnWebexEvent is attached
                // to the server, not to this client, so they update no local state.
                webexPipeServer.Send(webexMessage);
            };

            // New public pipe -> legacy host pipe
            webexPipeServer.OnMessage += webexMessage =>
            {
                webexLegacyHostPipeClient.Send(webexMessage);
            };

            return webexLegacyHostPipeClient;
        }

        public override void Dispose()
        {
            // Ensure Dispose runs only once
            bool wasDisposed = Interlocked.Exchange(ref _disposed, 1) == 1;
            if (wasDisposed)
                return;

            // Unsubscribe from events
            webexPipeServer.OnMessage -= OnWebexEvent;

            // Reset active device state
            ResetActiveDevice();

            // Stop the pipe server first
            webexPipeServer.Stop();

            // Dispose the pipe server
            webexPipeServer.Dispose();

            // Stop bridge client second
            webexLegacyHostPipeClient.Stop();

            webexLegacyHostPipeClient.Dispose();
        }

        /// <summary>
        /// Returns true only if every step completes; any exception is logged and turns into false.
        /// </summary>
        public override bool Initialize()
        {
            try
            {
                logger.LogInformation("Initializing Webex Plugin");

                // Starts from a known state; with no device yet set, this only logs a warning.
                ResetActiveDevice();

                // The handler is attached before Start so that messages arriving right after the
                // server begins listening are not missed.
                webexPipeServer.OnMessage += OnWebexEvent;
                webexPipeServer.Start();

                // Legacy host bridge
                webexLegacyHostPipeClient.Start();

                return true;
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Failed to initialize Webex plugin");
            }

            return false;
        }

        /// <summary>
        /// Returns early with a warning when no device is set. Otherwise it passes the device to
        /// OnDeviceReset, clears callState and activeCallId, and only then nulls activeDevice.
        /// Exceptions are logged and not rethrown.
        /// </summary>
        public override void ResetActiveDevice()
        {
            try
            {
                lock (activeDeviceLock)
                {
                    if (activeDevice == null)
                    {
                        logger.LogWarning("ResetActiveDevice() Webex plugin has no active device set!");
                        return;
                    }
                }
                    
                logger.LogInformation("ResetActiveDevice() Webex plugin reset active device");

                OnDeviceReset(activeDevice);

                callState.Reset();

                activeCallId = 0;

                lock (activeDeviceLock)
                {
                    activeDevice = null;
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Failed to reset active device in Webex plugin");
            }
        }

        /// <summary>
        /// The command carries activeCallId. Send failures are logged and swallowed, as in the
        /// other Send*Request methods.
        /// </summary>
        public override void SendAnswerCallRequest(Guid callId)
        {
            try
            {
                SendWebexAcceptCallCommand();
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Failed to send answer call command to Webex");
            }
        }

        public override void SendEndCallRequest(Guid callId)
        {
            try
            {
                SendWebexTerminateCallCommand();
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Failed to send terminate call command to Webex");
            }
        }

        /// <summary>
        /// Toggles based on the last hold state the peer reported: OnHold changes only when a
        /// HoldCall or ResumeCall event arrives, not when a hold or resume command is sent.
        /// </summary>
        public override void SendFlashRequest(Guid callId)
        {
            try
            {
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
                logger.LogError(ex, "Failed to send flash call command to Webex");
            }
        }

        public override void SendHoldCallRequest(Guid callId)
        {
            try
            {
                SendWebexHoldCallCommand();
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Failed to send hold call command to Webex");
            }
        }

        public override void SendRejectCallRequest(Guid callId)
        {
            try
            {
                SendWebexRejectCallCommand();
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Failed to send reject call command to Webex");
            }
        }

        public override void SendResumeCallRequest(Guid callId)
        {
            try
            {
                SendWebexResumeCallCommand();
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Failed to send resume call command to Webex");
            }
        }

        /// <summary>
        /// Muted is set before the command goes out. When the peer echoes MuteOn or MuteOff back,
        /// HandleMuteOn or HandleMuteOff finds the state already matching, logs a warning and
        /// raises no second mixer event.
        /// </summary>
        public override void SendSetMuteRequest(bool isMute)
        {
            try
            {
                logger.LogInformation($"SendSetMuteRequest() - current state={callState.Muted}, new state={isMute}");

                callState.Muted = isMute;

                SendWebexMuteCommand(isMute);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Failed to send mute device command to Webex");
            }
        }

        /// <summary>
        /// If the same device is selected again, it returns true without resetting or
        /// re-announcing; ids are compared case-insensitively, so "abc1" and "ABC1" match.
        /// Otherwise the old device is reset, the new one is stored and activated, and a
        /// DeviceAdded message goes to the peer. It returns false only if something throws.
        /// </summary>
        public override bool SetActiveDevice(IDevice dev)
        {
            try
            {
                lock (activeDeviceLock)
                {
                    if (activeDevice != null &&
                        string.Equals(activeDevice.GetId(), dev.GetId(), StringComparison.OrdinalIgnoreCase))
                    {
                        logger.LogWarning("SetActiveDevice() Webex plugin already has set the same device!");
                        return true;
                    }
                }

                ResetActiveDevice();

                logger.LogInformation("SetActiveDevice() Webex plugin set new active device " + dev.GetDeviceInterfaceFriendlyName());

                lock (activeDeviceLock)
                {
                    activeDevice = dev;
                }

                OnDeviceActivated(dev);

                SendOnDeviceAddedCommand();

                return true;
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Failed to set active device in Webex");
            }

            return false;
        }

        /// <summary>
        /// The six call-command builders share one template: CallEvent type, DeviceAdded state,
        /// activeCallId, empty strings and zero-filled 64-byte option and value arrays. Only
        /// callState differs between them.
        /// </summary>
        private void SendWebexAcceptCallCommand()
        {
            var webexMessage = new WebexMessage
            {
                messageType = WebexMessageType.CallEvent,
                callState = WebexCallState.AcceptCall,
                deviceState = WebexDeviceState.DeviceAdded,
                callId = activeCallId,
                deviceSerialNumber = string.Empty,
                callerName = string.Empty,
                callerNumber = string.Empty,
                option = new byte[64],
                value = new byte[64]
            };

            SendWebexMessage(webexMessage);
        }

        private void SendWebexTerminateCallCommand()
        {
            var webexMessage = new WebexMessage
            {
                messageType = WebexMessageType.CallEvent,
                callState = WebexCallState.TerminateCall,
                deviceState = WebexDeviceState.DeviceAdded,
                callId = activeCallId,
                deviceSerialNumber = string.Empty,
                callerName = string.Empty,
                callerNumber = string.Empty,
                option = new byte[64],
                value = new byte[64]
            };

            SendWebexMessage(webexMessage);
        }

        private void SendWebexRejectCallCommand()
        {
            var webexMessage = new WebexMessage
            {
                messageType = WebexMessageType.CallEvent,
                callState = WebexCallState.RejectCall,
                deviceState = WebexDeviceState.DeviceAdded,
                callId = activeCallId,
                deviceSerialNumber = string.Empty,
                callerName = string.Empty,
                callerNumber = string.Empty,
                option = new byte[64],
                value = new byte[64]
            };

            SendWebexMessage(webexMessage);
        }

        private void SendWebexMuteCommand(bool isMute)
        {
            var webexMessage = new WebexMessage
            {
                messageType = WebexMessageType.CallEvent,
                callState = isMute ? WebexCallState.MuteOn : WebexCallState.MuteOff,
                deviceState = WebexDeviceState.DeviceAdded,
                callId = activeCallId,
                deviceSerialNumber = string.Empty,
                callerName = string.Empty,
                callerNumber = string.Empty,
                option = new byte[64],
                value = new byte[64]
            };

            SendWebexMessage(webexMessage);
        }

        private void SendWebexHoldCallCommand()
        {
            var webexMessage = new WebexMessage
            {
                messageType = WebexMessageType.CallEvent,
                callState = WebexCallState.HoldCall,
                deviceState = WebexDeviceState.DeviceAdded,
                callId = activeCallId,
                deviceSerialNumber = string.Empty,
                callerName = string.Empty,
                callerNumber = string.Empty,
                option = new byte[64],
                value = new byte[64]
            };

            SendWebexMessage(webexMessage);
        }

        private void SendWebexResumeCallCommand()
        {
            var webexMessage = new WebexMessage
            {
                messageType = WebexMessageType.CallEvent,
                callState = WebexCallState.ResumeCall,
                deviceState = WebexDeviceState.DeviceAdded,
                callId = activeCallId,
                deviceSerialNumber = string.Empty,
                callerName = string.Empty,
                callerNumber = string.Empty,
                option = new byte[64],
                value = new byte[64]
            };

            SendWebexMessage(webexMessage);
        }

        /// <summary>
        /// The name and serial are read under the lock into locals, so the message is built from
        /// one consistent snapshot; with no device set, both are empty. The friendly name travels
        /// in the callerName field, and callId is 0 because no call is involved.
        /// </summary>
        private void SendOnDeviceAddedCommand()
        {
            string deviceName = string.Empty;
            string deviceSerialNumber = string.Empty;

            lock (activeDeviceLock)
            {
                deviceName = activeDevice?.GetDeviceInterfaceFriendlyName() ?? string.Empty;
                deviceSerialNumber = activeDevice?.GetDeviceSerialNumber() ?? string.Empty;
            }

            var webexMessage = new WebexMessage
            {
                messageType = WebexMessageType.DeviceEvent,
                callState = WebexCallState.DeviceChanged,
                deviceState = WebexDeviceState.DeviceAdded,
                callId = 0,
                deviceSerialNumber = deviceSerialNumber,
                callerName = deviceName,
                callerNumber = string.Empty,
                option = new byte[64],
                value = new byte[64]
            };

            SendWebexMessage(webexMessage);
        }

        private void OnWebexEvent(WebexMessage webexMessage)
        {
            // Fix possible UTF-16 string when passing UTF-8 string across C#<->C++
            webexMessage.callerName = PipeStringEncoding.FixUtf8AsUtf16(webexMessage.callerName);

            // Conversion and logging sit outside the try; only the dispatch below has its
            // exceptions caught and logged.
            LogIncomingMessage(webexMessage);

            try
            {
                switch (webexMessage.messageType)
                {
                    case WebexMessageType.CallEvent:
                        HandleWebexCallEvent(webexMessage);
                        break;
                    case WebexMessageType.DeviceEvent:
                        HandleWebexDeviceEvent(webexMessage);
                        break;
                    // Message types other than call and device events are ignored.
                    default:
                        break;
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Failed to handle Webex event");
            }
        }

        /// <summary>
        /// Only SetActiveDevice is acted on; every other device state is ignored.
        /// </summary>
        private void HandleWebexDeviceEvent(WebexMessage webexMessage)
        {
            switch (webexMessage.deviceState)
            {
                case WebexDeviceState.SetActiveDevice:
                    HandleSetActiveDevice(webexMessage);
                    break;
            }
        }

        private void HandleSetActiveDevice(WebexMessage webexMessage)
        {
            var deviceSerialNumber = webexMessage.deviceSerialNumber;
            var deviceName = webexMessage.callerName;

            // Field mapping mirrors SendOnDeviceAddedCommand: the serial number becomes DeviceId,
            // and callerName carries the device name.
            OnDeviceSelected(new PluginSelectedDevice
            {
                DeviceName = deviceName,
                DeviceId = deviceSerialNumber
            });
        }

        /// <summary>
        /// The lock covers only the null check; the chosen handler runs outside it. Call events
        /// arriving with no device set are dropped without logging, and unlisted call states are
        /// ignored.
        /// </summary>
        private void HandleWebexCallEvent(WebexMessage webexMessage)
        {
            lock (activeDeviceLock)
            {
                if (activeDevice == null)
                {
                    return;
                }
            }

            switch (webexMessage.callState)
            {
                case WebexCallState.IncomingCall:
                    HandleIncomingCall(webexMessage);
                    break;
                case WebexCallState.OutgoingCall:
                    HandleOutgoingCall(webexMessage);
                    break;
                case WebexCallState.RejectCall:
                    HandleRejectCall(webexMessage);
                    break;
                case WebexCallState.TerminateCall:
                    HandleTerminateCall(webexMessage);
                    break;
                case WebexCallState.AnsweredCall:
                    HandleAnsweredCall(webexMessage);
                    break;
                case WebexCallState.MuteOn:
                    HandleMuteOn(webexMessage);
                    break;
                case WebexCallState.MuteOff:
                    HandleMuteOff(webexMessage);
                    break;
                case WebexCallState.HoldCall:
                    HandleHoldCall(webexMessage);
                    break;
                case WebexCallState.ResumeCall:
                    HandleResumeCall(webexMessage);
                    break;
            }
        }

        private void HandleIncomingCall(WebexMessage webexMessage)
        {
            // Each new call clears earlier flags, so a call that was left muted or on hold does
            // not leak into the next one.
            callState.Reset();

            callState.Ringing = true;
            activeCallId = webexMessage.callId;

            // Base-class call events receive Guid.Empty; calls are tracked by activeCallId, not by
            // Guid.
            OnIncomingCallRinging(Guid.Empty);
        }

        private void HandleOutgoingCall(WebexMessage webexMessage)
        {
            callState.Reset();

            callState.InCall = true;
            activeCallId = webexMessage.callId;

            OnOutgoingCallStarted(Guid.Empty);
        }

        /// <summary>
        /// Clears the flags and reports that all calls have ended. Unlike HandleTerminateCall, it
        /// leaves activeCallId unchanged.
        /// </summary>
        private void HandleRejectCall(WebexMessage webexMessage)
        {
            callState.Reset();

            OnAllCallsEnded();
        }

        private void HandleTerminateCall(WebexMessage webexMessage)
        {
            callState.Reset();

            activeCallId = 0;

            OnAllCallsEnded();
        }

        /// <summary>
        /// Reset clears Ringing, and then InCall marks the call as live. activeCallId stays as
        /// recorded by HandleIncomingCall.
        /// </summary>
        private void HandleAnsweredCall(WebexMessage webexMessage)
        {
            callState.Reset();

            callState.InCall = true;

            OnCallAccepted(Guid.Empty);
        }

        /// <summary>
        /// Ignored outside a call. OnMixerMuted is raised only on a real change: after a local
        /// SendSetMuteRequest(true) the echoed MuteOn finds Muted already true and only logs.
        /// </summary>
        private void HandleMuteOn(WebexMessage webexMessage)
        {
            if (!callState.InCall)
            {
                logger.LogWarning("HandleMuteOn() ignored - no active call");
                return;
            }

            logger.LogInformation($"HandleMuteOn() - current state={callState.Muted}, new state=true");

            if (!callState.Muted)
            {
                callState.Muted = true;

                OnMixerMuted(Guid.Empty);
            }
            else
            {
                logger.LogWarning("HandleMuteOn() already muted - state confirmed from Webex");
            }
        }

        /// <summary>
        /// Mirror of HandleMuteOn: OnMixerUnmuted is raised only when Muted goes from true to false
        /// during a call.
        /// </summary>
        private void HandleMuteOff(WebexMessage webexMessage)
        {
            if (!callState.InCall)
            {
                logger.LogWarning("HandleMuteOff() ignored - no active call");
                return;
            }

            logger.LogInformation($"HandleMuteOff() - current state={callState.Muted}, new state=false");

            if (callState.Muted)
            {
                callState.Muted = false;

                OnMixerUnmuted(Guid.Empty);
            }
            else
            {
                logger.LogWarning("HandleMuteOff() already unmuted - state confirmed from Webex");
            }
        }

        /// <summary>
        /// Repeated HoldCall events, or events outside a call, are ignored, so OnCallHeld fires
        /// once per hold.
        /// </summary>
        private void HandleHoldCall(WebexMessage webexMessage)
        {
            if (!callState.InCall || callState.OnHold)
            {
                return;
            }

            callState.OnHold = true;
            
            OnCallHeld(Guid.Empty);
        }

        /// <summary>
        /// Resume counts only for a call that is on hold, so OnCallResumed pairs with a previous
        /// OnCallHeld.
        /// </summary>
        private void HandleResumeCall(WebexMessage webexMessage)
        {
            if (!callState.InCall || !callState.OnHold)
            {
                return;
            }

            callState.OnHold = false;

            OnCallResumed(Guid.Empty);
        }

        private void LogIncomingMessage(WebexMessage message)
        {
            // Named placeholders make this a structured log entry whose fields can be queried
            // separately.
            logger.LogInformation(
                "[WEBEX -> APP] MessageType: {MessageType} | CallState: {CallState} | DeviceState: {DeviceState} | Device: {DeviceSerialNumber} | Caller: {CallerName} ({CallerNumber}) | CallID: {CallId}",
                message.messageType,
                message.callState,
                message.deviceState,
                message.deviceSerialNumber,
                message.callerName,
                message.callerNumber,
                message.callId);
        }

        private void LogOutgoingMessage(WebexMessage message)
        {
            logger.LogInformation(
                "[APP -> WEBEX] MessageType: {MessageType} | CallState: {CallState} | DeviceState: {DeviceState} | Device: {DeviceSerialNumber} | Caller: {CallerName} ({CallerNumber}) | CallID: {CallId}",
                message.messageType,
                message.callState,
                message.deviceState,
                message.deviceSerialNumber,
                message.callerName,
                message.callerNumber,
                message.callId);
        }

        /// <summary>
        /// Every outgoing command passes through here, so every command is logged. It goes out on
        /// the server pipe, never on the bridge client.
        /// </summary>
        private void SendWebexMessage(WebexMessage message)
        {
            LogOutgoingMessage(message);

            webexPipeServer.Send(message);
        }
    }
}
