/*
 * Connects the device client to its hub and keeps retrying until it succeeds or the token is
 * cancelled. Each attempt reads a cached hub name from the key-value database. If none is cached,
 * it registers through the provisioning service and caches the assigned hub. It then initializes
 * the client, attaches the status handler and sends a test message. Any failure deletes the cache,
 * raises Failed and waits before the next attempt. Cancellation ends the loop with an
 * OperationCanceledException.
 */
using System.Net;
using LensControlService.CloudConnectivity.DeviceRegistration;
using LensControlService.CloudConnectivity.LensMessaging;
using LensControlService.Interfaces.Database;
using Microsoft.Azure.Devices.Client.Exceptions;
using Microsoft.Azure.Devices.Provisioning.Client;
using Microsoft.Azure.Devices.Shared;
using Microsoft.Extensions.Logging;

namespace LensControlService.LensMessaging;

/// <summary>
/// Handles device client initialization.
/// </summary>
internal class DeviceClientInitializer
{
    private readonly ILogger<DeviceClientInitializer>       logger;
    private readonly IDeviceRegistration                    deviceRegistration;
    private readonly ILensDeviceClient                      lensDeviceClient;
    private readonly IKeyValueDatabase                      database;
    /// <summary>
    /// Pause between failed attempts; with the default, a failure at 0s leads to the next attempt
    /// at about 5s.
    /// </summary>
    private readonly TimeSpan                               retryInterval;

    /// <summary>
    /// Raised when device client initialization fails with the message of the exception.
    /// </summary>
    public  event   Action<string>?                         Failed;

    public DeviceClientInitializer(
        ILogger<DeviceClientInitializer>                    logger,
        IDeviceRegistration                                 deviceRegistration,
        ILensDeviceClient                                   lensDeviceClient,
        IKeyValueDatabase                                   database,
        TimeSpan?                                           retryInterval = null)
    {
        this.deviceRegistration    = deviceRegistration;
        this.lensDeviceClient      = lensDeviceClient;
        this.logger                = logger;
        this.database              = database;

        this.retryInterval         = retryInterval ?? TimeSpan.FromSeconds(5);
    }

    /// <summary>
    /// Initializes device client until it is successfully initialized or canceled.
    /// </summary>
    public async Task InitializeDeviceClientAsync(
        string                                      idScope,
        string                                      mtrDeviceId,
        string                                      mtrDeviceKey,
        Microsoft.Azure.Devices.Client.ConnectionStatusChangesHandler handler,
        CancellationToken                           cancellationToken)
    {
        while (true)
        {
            try
            {
                cancellationToken.ThrowIfCancellationRequested();

                // The same key is passed as both primary and secondary key. The provider is
                // disposed at the end of each attempt, whether it succeeds or throws.
                using (var security = new SecurityProviderSymmetricKey(mtrDeviceId, mtrDeviceKey, mtrDeviceKey))
                {
                    var authenticationMethod         = deviceRegistration.GetAuthenticationMethod(mtrDeviceId, security);
                    var assignedHub = database.Read("AssignedHub");

                    logger.LogInformation(
                        "Client initialization for deviceId: {MtrDeviceId} idScope: {IdScope} isKeySet: {IsKeySet} saved IoThub: {AssignedHub}",
                        mtrDeviceId,
                        idScope,
                        !string.IsNullOrEmpty(mtrDeviceKey),
                        assignedHub);

                    // The provisioning round trip happens only when no hub is cached, so a cached
                    // name skips straight to connecting.
                    if (string.IsNullOrWhiteSpace(assignedHub))
                    {
                        var result = await deviceRegistration.CreateDeviceRegistration(idScope, security);
                        logger.LogInformation(
                            "DPS registration result: {DeviceId} hub: {AssignedHub}",
                            result.DeviceId,
                            result.AssignedHub);

                        cancellationToken.ThrowIfCancellationRequested();
                        if (result.AssignedHub != null)
                        {
                            assignedHub = result.AssignedHub;
                            database.Save("AssignedHub", assignedHub);
                        }
                    }

                    logger.LogInformation("Connecting to iothub: {AssignedHub}", assignedHub);

                    await SetupDeviceClientAsync(assignedHub, authenticationMethod, handler, cancellationToken);
                    logger.LogInformation("Finished device client initialization");
                    return;
                }
            }
            catch (Exception exception)
            {
                // A failure caused by cancellation leaves the loop without logging an error or
                // raising Failed.
                if (cancellationToken.IsCancellationRequested)
                {
                    break;
                }
                logger.LogError(exception, "Device client initialization failed");
                // Removing the cached hub forces the next attempt to register again, so a stale
                // hub assignment cannot cause endless failures.
                database.Delete("AssignedHub");
                Failed?.Invoke(exception.Message);
            }

            try
            {
                // Cancellation during the delay throws and leads to the break below; other
                // exceptions here are ignored and the loop retries.
                await Task.Delay(retryInterval, cancellationToken);
            }
            catch (Exception)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    break;
                }
            }
        }

        // Reached only through one of the two breaks, both of which require cancellation.
        string message = "Canceled device client initialization";
        logger.LogInformation(message);
        throw new OperationCanceledException(message);
    }

    private async Task SetupDeviceClientAsync(string assignedHub, Microsoft.Azure.Devices.Client.IAuthenticationMethod authenticationMethod, Microsoft.Azure.Devices.Client.ConnectionStatusChangesHandler handler, CancellationToken cancellationToken)
    {
        LogIoTHubWebProxy(assignedHub);

        // The order matters: the client must be initialized before the handler is attached. The
        // test message makes an unreachable hub fail inside the retry loop rather than later.
        await lensDeviceClient.InitializeAsync(assignedHub, authenticationMethod);
        lensDeviceClient.SetConnectionStatusChangesHandler(handler);

        var messageToLens = "testMessageToLens";
        await lensDeviceClient.SendMessageAsync(messageToLens, cancellationToken);
    }

    private void LogIoTHubWebProxy(string hub)
    {
        // The default proxy is read before the log level check, but it is only used when
        // information logging is enabled.
        IWebProxy webProxy = WebRequest.DefaultWebProxy;
        if (!logger.IsEnabled(LogLevel.Information))
        {
            return;
        }

        if (webProxy == null)
        {
            logger.LogInformation("{Hub}: No web proxy configured", hub);
        }
        else
        {
            // The proxy is queried for an https address on the hub host; a null answer is reported
            // as direct access.
            Uri proxyUri = webProxy.GetProxy(new Uri("https://" + hub));
            string proxyUrl = proxyUri == null ? "direct access (no proxy)" : $"'{proxyUri}'";
            logger.LogInformation("Web proxy to '{Hub}': {ProxyUrl}", hub, proxyUrl);
        }
    }
}
