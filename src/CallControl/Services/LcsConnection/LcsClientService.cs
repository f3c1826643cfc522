/*
 * Wraps a JSON message client that talks to the Lens Control Service. It turns the client's
 * connection callbacks and typed incoming messages into this class's events, and offers typed send
 * methods. Start hooks up the Connected and Disconnected callbacks and one handler per incoming
 * message type, then starts the client. On each connect the class sends a registration that names
 * itself and subscribes to those same seven message types. The service's ClientRegistered reply
 * fills in the service name and version, and a disconnect clears them along with the connected
 * flag. Each handler catches and logs its own exceptions, including those thrown by subscribers,
 * and Dispose runs Stop at most once.
 */
using System;
using Microsoft.Extensions.Logging;
using System.Diagnostics;
using System.Threading;
using LensControlService.LensServiceApi.Messages;
using LensControlService.Interfaces;
using LensControlService.JsonMessageClient;
using System.Runtime.CompilerServices;


namespace CallControl.Services.LcsConnection
{
    /// <summary>
    /// Implements the LCS client service providing connection management and message handling.
    /// </summary>
    public class LcsClientService : ILcsClientService, IDisposable
    {
        private readonly ILogger<LcsClientService> logger;
        private readonly IMessageClient<JsonMessage> messageClient;
        private readonly string appName;
        /// <summary>
        /// Filled only from the ClientRegistered reply and reset to empty on disconnect, so an
        /// empty value means no registration is currently known.
        /// </summary>
        private string serviceName = string.Empty;
        private string serviceVersion = string.Empty;
        /// <summary>
        /// Set on each connect from the current process's session id; unlike the service name and
        /// version it is not cleared on disconnect.
        /// </summary>
        private string appSessionId = string.Empty;
        /// <summary>
        /// Becomes true as soon as the registration is sent on connect, without waiting for the
        /// ClientRegistered reply, and false on disconnect or Stop.
        /// </summary>
        private bool isConnected;
        /// <summary>
        /// Used as a 0/1 flag through Interlocked so the body of Dispose runs once even if Dispose
        /// is called from several threads.
        /// </summary>
        private int disposed;

        /// <inheritdoc/>
        public string AppName => appName;

        /// <inheritdoc/>
        public string ServiceName => serviceName;

        /// <inheritdoc/>
        public string ServiceVersion => serviceVersion;

        /// <inheritdoc/>
        public string AppSessionId => appSessionId;

        /// <inheritdoc/>
        public bool IsConnected => isConnected;

        /// <inheritdoc/>
        public event Action? Connected;

        /// <inheritdoc/>
        public event Action? Disconnected;

        /// <inheritdoc/>
        public event Action? ClientRegistered;

        /// <inheritdoc/>
        public event Action<DeviceList>? DeviceListReceived;

        /// <inheritdoc/>
        public event Action<DeviceUpdated>? DeviceUpdatedReceived;

        /// <inheritdoc/>
        public event Action<DeviceAttached>? DeviceAttachedReceived;

        /// <inheritdoc/>
        public event Action<DeviceDetached>? DeviceDetachedReceived;

        /// <inheritdoc/>
        public event Action<SoftphonesRegistered>? SoftphonesRegisteredReceived;

        /// <inheritdoc/>
        public event Action<SoftphoneControl>? SoftphoneControlReceived;

        /// <summary>
        /// Initializes a new instance of the <see cref="LcsClientService"/> class.
        /// </summary>
        /// <param name="logger">The logger instance.</param>
        /// <param name="messageClient">The message client for IPC.</param>
        /// <param name="appName">The application name.</param>
        public LcsClientService(
            ILogger<LcsClientService> logger,
            IMessageClient<JsonMessage> messageClient,
            string appName)
        {
            this.logger = logger;
            this.messageClient = messageClient;
            this.appName = appName;
        }

        /// <inheritdoc/>
        public void Start()
        {
            logger.LogInformation("Starting LCS client service");

            try
            {
                // Configuration runs before the client is started, so the connection callbacks and
                // message handlers are in place before the client begins work.
                ConfigureMessageClient();
                messageClient.Start();
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Error starting LCS client service");
                // The error is logged and then rethrown, so the caller sees start failures, unlike
                // Stop, which swallows them.
                throw;
            }
        }

        /// <inheritdoc/>
        public void Stop()
        {
            logger.LogInformation("Stopping LCS client service");

            try
            {
                // The client is stopped first and the connection callbacks are detached
                // afterwards.
                messageClient.Stop();
                messageClient.Connected -= HandleServiceConnected;
                messageClient.Disconnected -= HandleServiceDisconnected;
                // Setting the flag directly neither raises Disconnected nor clears serviceName and
                // serviceVersion; only HandleServiceDisconnected does those.
                isConnected = false;
            }
            catch (Exception ex)
            {
                // Errors are logged and not rethrown, so Stop does not throw from this block.
                logger.LogError(ex, "Error stopping LCS client service");
            }
        }

        /// <inheritdoc/>
        public void SendCallEvent(CallEvent callEvent)
        {
            // The IsEnabled guard skips evaluating the log arguments, such as the null-conditional
            // name lookup, when debug logging is off.
            if (logger.IsEnabled(LogLevel.Debug))
            {
                logger.LogDebug("Sending call event to LCS: {CallEventName}", callEvent.CallEventInfo?.Name);
            }
            // Sent without checking isConnected; the outcome while disconnected is left to the
            // message client.
            messageClient.Send(callEvent, false);
        }

        /// <inheritdoc/>
        public void SendInCallState(bool isInCall)
        {
            if (logger.IsEnabled(LogLevel.Debug))
            {
                logger.LogDebug("Sending in-call state to LCS: {IsInCall}", isInCall);
            }
            var message = new InCall { IsInCall = isInCall };
            messageClient.Send(message, false);
        }

        /// <inheritdoc/>
        public void SendGetDeviceList()
        {
            // This debug call has no IsEnabled guard, since its message has no arguments to
            // compute.
            logger.LogDebug("Requesting device list from LCS");
            messageClient.Send(new GetDeviceList(), false);
        }

        /// <inheritdoc/>
        public void SendRegisterSoftphones(RegisterSoftphones softphones)
        {
            if (logger.IsEnabled(LogLevel.Debug))
            {
                logger.LogDebug("Registering {Count} softphones with LCS", softphones.Softphones.Count);
            }
            messageClient.Send(softphones, false);
        }

        /// <inheritdoc/>
        public void SendSoftphoneStatus(SoftphoneStatus status)
        {
            if (logger.IsEnabled(LogLevel.Debug))
            {
                logger.LogDebug("Sending softphone status to LCS: {Id}, Enabled: {Enabled}", status.Id, status.Enabled);
            }
            messageClient.Send(status, false);
        }

        /// <summary>
        /// Configures the message client with event handlers and reconnection settings.
        /// </summary>
        private void ConfigureMessageClient()
        {
            // With automatic reconnect on, each new connection goes through
            // HandleServiceConnected, so registration is repeated for every connection rather than
            // done once.
            messageClient.ReconnectAutomatically = true;
            messageClient.Connected += HandleServiceConnected;
            messageClient.Disconnected += HandleServiceDisconnected;
            
            // Keep this list in step with the SubscribeTo calls in HandleServiceConnected; each
            // incoming type needs both a handler here and a subscription there.
            messageClient.RegisterMessageHandler<ClientRegistered>(HandleClientRegistered);
            messageClient.RegisterMessageHandler<DeviceList>(HandleDeviceList);
            messageClient.RegisterMessageHandler<DeviceUpdated>(HandleDeviceUpdated);
            messageClient.RegisterMessageHandler<DeviceAttached>(HandleDeviceAttached);
            messageClient.RegisterMessageHandler<DeviceDetached>(HandleDeviceDetached);
            messageClient.RegisterMessageHandler<SoftphonesRegistered>(HandleSoftphonesRegistered);
            messageClient.RegisterMessageHandler<SoftphoneControl>(HandleSoftphoneControl);
        }

        /// <summary>
        /// Handles the service connected event from the message client.
        /// </summary>
        private void HandleServiceConnected()
        {
            try
            {
                logger.LogInformation("Connected to Lens Control Service, registering client");

                // The session id and process id of the running process form part of the name this
                // client registers under.
                var currentProcess = Process.GetCurrentProcess();
                // Use SessionId as part of the application identifier
                appSessionId = currentProcess.SessionId.ToString(); 
                var processId = currentProcess.Id.ToString();

                // For example, appName "CallControl", session 1 and process 4242 give the name
                // "CallControl_1_4242", so two instances in the same session still differ by
                // process id.
                var registerClient = new RegisterClient { Name = $"{appName}_{appSessionId}_{processId}" };
                registerClient.SubscribeTo<ClientRegistered>();
                registerClient.SubscribeTo<DeviceList>();
                registerClient.SubscribeTo<DeviceUpdated>();
                registerClient.SubscribeTo<DeviceAttached>();
                registerClient.SubscribeTo<DeviceDetached>();
                registerClient.SubscribeTo<SoftphonesRegistered>();
                registerClient.SubscribeTo<SoftphoneControl>();

                // isConnected and Connected change only after this send returns; if building or
                // sending throws, the catch logs it and the flag keeps its old value.
                messageClient.Send(registerClient, false);
                isConnected = true;
                // Connected is raised before the service confirms the registration;
                // ClientRegistered is raised separately when the reply arrives.
                Connected?.Invoke();
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "HandleServiceConnected() exception occurred");
            }
        }

        /// <summary>
        /// Handles the service disconnected event from the message client.
        /// </summary>
        private void HandleServiceDisconnected()
        {
            try
            {
                // The values from the last registration are logged first, then cleared.
                logger.LogWarning("Lens Control Service disconnected. Service: {ServiceName}, Version: {ServiceVersion}", serviceName, serviceVersion);
                serviceName = string.Empty;
                serviceVersion = string.Empty;
                isConnected = false;
                // Subscribers run after the state is reset, so they see empty ServiceName and
                // ServiceVersion and IsConnected false.
                Disconnected?.Invoke();
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "HandleServiceDisconnected() exception occurred");
            }
        }

        /// <summary>
        /// Handles the client registered message from the service.
        /// </summary>
        private void HandleClientRegistered(ClientRegistered clientRegistered)
        {
            try
            {
                // Until this reply arrives after a connect, ServiceName and ServiceVersion stay
                // empty.
                serviceName = clientRegistered.ServiceProductName;
                serviceVersion = clientRegistered.ServiceVersion;
                logger.LogInformation("Client registered with Lens Control Service. Service: {ServiceName}, Version: {ServiceVersion}", serviceName, serviceVersion);
                // Raised after the name and version are stored, so subscribers can read them.
                ClientRegistered?.Invoke();
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "HandleClientRegistered() exception occurred");
            }
        }

        /// <summary>
        /// Handles the device list message from the service.
        /// </summary>
        private void HandleDeviceList(DeviceList deviceList)
        {
            try
            {
                if (logger.IsEnabled(LogLevel.Debug))
                {
                    // A null Devices collection is logged as a count of 0, and the message is
                    // still passed on.
                    logger.LogDebug("Received device list with {Count} devices", deviceList.Devices?.Count ?? 0);
                }
                // An exception from any subscriber is caught below and logged rather than thrown
                // back to the message client.
                DeviceListReceived?.Invoke(deviceList);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "HandleDeviceList() exception occurred");
            }
        }

        /// <summary>
        /// Handles the device updated message from the service.
        /// </summary>
        private void HandleDeviceUpdated(DeviceUpdated deviceUpdated)
        {
            try
            {
                if (logger.IsEnabled(LogLevel.Debug))
                {
                    // A null Device logs an empty id; the message is still forwarded.
                    logger.LogDebug("Received device updated: {DeviceId}", deviceUpdated.Device?.DeviceId);
                }
                DeviceUpdatedReceived?.Invoke(deviceUpdated);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "HandleDeviceUpdated() exception occurred");
            }
        }

        /// <summary>
        /// Handles the device attached message from the service.
        /// </summary>
        private void HandleDeviceAttached(DeviceAttached deviceAttached)
        {
            try
            {
                if (logger.IsEnabled(LogLevel.Debug))
                {
                    logger.LogDebug("Received device attached: {DeviceId}", deviceAttached.Device?.DeviceId);
                }
                DeviceAttachedReceived?.Invoke(deviceAttached);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "HandleDeviceAttached() exception occurred");
            }
        }

        /// <summary>
        /// Handles the device detached message from the service.
        /// </summary>
        private void HandleDeviceDetached(DeviceDetached deviceDetached)
        {
            try
            {
                if (logger.IsEnabled(LogLevel.Debug))
                {
                    // This message carries the device id directly rather than inside a Device
                    // object.
                    logger.LogDebug("Received device detached: {DeviceId}", deviceDetached.DeviceId);
                }
                DeviceDetachedReceived?.Invoke(deviceDetached);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "HandleDeviceDetached() exception occurred");
            }
        }

        /// <summary>
        /// Handles the softphones registered message from the service.
        /// </summary>
        private void HandleSoftphonesRegistered(SoftphonesRegistered softphonesRegistered)
        {
            try
            {
                if (logger.IsEnabled(LogLevel.Debug))
                {
                    // A null Softphones list logs as 0 entries; subscribers still receive the
                    // message unchanged.
                    logger.LogDebug("Received softphones registered with {Count} entries", softphonesRegistered.Softphones?.Count ?? 0);
                }
                SoftphonesRegisteredReceived?.Invoke(softphonesRegistered);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "HandleSoftphonesRegistered() exception occurred");
            }
        }

        /// <summary>
        /// Handles the softphone control message from the service.
        /// </summary>
        private void HandleSoftphoneControl(SoftphoneControl softphoneControl)
        {
            try
            {
                if (logger.IsEnabled(LogLevel.Debug))
                {
                    // Logs the target softphone id and requested enabled state before forwarding.
                    logger.LogDebug("Received softphone control: {Id}, Enabled: {Enabled}", softphoneControl.Id, softphoneControl.Enabled);
                }
                SoftphoneControlReceived?.Invoke(softphoneControl);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "HandleSoftphoneControl() exception occurred");
            }
        }

        /// <inheritdoc/>
        public void Dispose()
        {
            // Exchange returns the previous value, so only the first caller sees 0 and continues,
            // and every later call returns at once.
            if (Interlocked.Exchange(ref disposed, 1) == 1)
            {
                return;
            }

            try
            {
                // Stop swallows errors inside its own try block, so this catch only covers what
                // escapes it, such as its opening log call.
                Stop();
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Error disposing LcsClientService");
            }
            finally
            {
                // Placed in finally so it runs even when Stop throws.
                GC.SuppressFinalize(this);
            }
        }
    }
}
