/*
 * Abstract base that gates application registration with the cloud on system information.
 * SetSystemInformation stores the data, copies the system name and application id, and releases a
 * wait handle that RegisterApplicationDeviceAsync blocks on. After release, the subclass's
 * RegisterApplicationAsync does the actual registration, and its string result is returned as the
 * tenant id. A subclass can pass a response to HandleAppRegistrationResponse, which logs it and
 * either throws or stores the id scope, device id and key. Cancellation is logged and rethrown,
 * while any other failure also raises Failed before being rethrown.
 */
using System.Text;
using Destructurama.Attributed;
using Microsoft.Extensions.Logging;
using LensControlService.CloudConnectivity.GraphQl;
using Microsoft.Extensions.Configuration;
using LensControlService.Events;

namespace LensControlService.LensMessaging;

/// <summary>
/// Handles application device registration to Lens.
/// </summary>
internal abstract class ApplicationDeviceRegistrant : IDisposable
{
    /// <summary>
    /// Raised when canceled or failed.
    /// </summary>
    public  event   Action<string>? Failed;

    /// <summary>
    /// Starts unsignaled and is set once by SetSystemInformation; it is never reset, so later
    /// registrations pass the wait immediately.
    /// </summary>
    private readonly    ManualResetEventSlim    systemInformationReady = new ();
    private             SystemInformationData   systemInformation      = new ();
    private             bool                    disposed;

    protected readonly  ILogger<ApplicationDeviceRegistrant>    Logger;
    protected readonly  IGraphQlQuery                           GraphQlQuery;
    /// <summary>
    /// Copied from the system information, so it stays empty until SetSystemInformation runs.
    /// </summary>
    protected           string                                  systemName = string.Empty;

    /// <summary>
    /// Indicates Lens Device Id of application, the device id to be used when communicating to Lens Cloud.
    /// This property is read only.
    /// </summary>
    public              string                                  DeviceId { get; protected set; } = string.Empty;

    /// <summary>
    /// Indicates Lens Device Key of application, which is required for application to register.
    /// </summary>
    [LogMasked]
    public              string                                  DeviceKey { get; protected set; } = string.Empty;

    /// <summary>
    /// Indicates Lens Id Scope value of application, which is required for application to register.
    /// This property is read only.
    /// </summary>
    public              string                                  IdScope { get; protected set; } = string.Empty;

    /// <summary>
    /// Indicates Device Registrant Version.
    /// </summary>
    public              string                                  RegistrantVersion { get; set; } = string.Empty;

    public ApplicationDeviceRegistrant(
        ILogger<ApplicationDeviceRegistrant>    logger,
        IConfiguration                          configuration,
        IGraphQlQuery                           graphQlQuery)
    {
        Logger                      = logger;
        GraphQlQuery                = graphQlQuery;
    }

    /// <summary>
    /// ValnenexDevice calls this method to provide <see cref="SystemInformationData"/>,
    /// before calling <see cref="RegisterApplicationDeviceAsync"/>.
    /// <see cref="RegisterApplicationDeviceAsync"/> is blocked until this method is called.
    /// </summary>
    public void SetSystemInformation(SystemInformationData systemInformationData)
    {
        // The fields are assigned before Set so that a thread released from the wait sees the new
        // name and id.
        systemInformation   = systemInformationData;
        systemName          = systemInformation.SystemName;
        DeviceId            = systemInformation.ApplicationId;
        systemInformationReady.Set();
    }

    /// <summary>
    /// Registers application device to Lens Cloud.
    /// </summary>
    public async Task<string> RegisterApplicationDeviceAsync(bool retryOnError, CancellationToken cancellationToken)
    {
        if (Logger.IsEnabled(LogLevel.Information))
        {
            Logger.LogInformation($"Started registering application to Lens Cloud");
        }

        try
        {
            // This is a synchronous wait that holds the calling thread until system information
            // arrives. Cancelling the token throws OperationCanceledException here, which the
            // first catch rethrows without raising Failed.
            systemInformationReady.Wait(cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();

            // The subclass result is passed back unchanged as the tenant id, for example "t-1" is
            // logged and returned as "t-1".
            var tenantId = await RegisterApplicationAsync(cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();

            if (Logger.IsEnabled(LogLevel.Information))
            {
                Logger.LogInformation("Finished registering application to Lens Cloud, tenant id: {TenantId}", tenantId);
            }

            return tenantId;
        }
        catch (OperationCanceledException)
        {
            string message = $"Canceled registering application to Lens Cloud";
            if (Logger.IsEnabled(LogLevel.Information))
            {
                Logger.LogInformation(message);
            }
            throw;
        }
        catch (Exception exception)
        {
            if (Logger.IsEnabled(LogLevel.Error))
            {
                Logger.LogError(exception, $"Registering application to Lens Cloud failed");
            }
            // Subscribers receive only the exception message; the exception itself still
            // propagates to the caller.
            Failed?.Invoke(exception.Message);
            throw;
        }
    }

    /// <summary>
    /// Implementations perform the cloud call and return the tenant id that
    /// RegisterApplicationDeviceAsync logs and returns.
    /// </summary>
    protected abstract Task<string> RegisterApplicationAsync(CancellationToken cancellation);

    protected void HandleAppRegistrationResponse(
        bool        success,
        string      error,
        string      deviceId,
        string      deviceKey,
        string      idScope,
        string      tenantId)
    {
        // Logging happens before the success check, so failed responses are also traced.
        LogAppRegistrationResponse(success, error, deviceId, deviceKey, idScope, tenantId);

        if (!success)
        {
            // On failure the exception carries the server's error text, and IdScope, DeviceId and
            // DeviceKey keep their previous values.
            throw new Exception(error);
        }

        IdScope   = idScope;
        DeviceId  = deviceId;
        DeviceKey = deviceKey;
    }

    private void LogAppRegistrationResponse(
        bool        success,
        string      error,
        string      deviceId,
        string      deviceKey,
        string      idScope,
        string      tenantId)
    {
        // The string building is skipped entirely unless trace logging is on.
        if (!Logger.IsEnabled(LogLevel.Trace))
        {
            return;
        }

        var stringBuilder = new StringBuilder();
        stringBuilder.AppendLine("Application device registration response:");
        stringBuilder.AppendLine($"success: {success}");
        stringBuilder.AppendLine($"error: {error}");
        stringBuilder.AppendLine($"deviceId: {deviceId}");
        // Only whether the key is blank is written, never the key itself.
        stringBuilder.AppendLine($"deviceKey: {(string.IsNullOrWhiteSpace(deviceKey) ? "is empty" : "is not empty")}");
        stringBuilder.AppendLine($"tenantId: {tenantId}");
        stringBuilder.Append($"idScope: {idScope}");

        Logger.LogTrace(stringBuilder.ToString());
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        if (disposed)
        {
            return;
        }

        if (disposing)
        {
            // Only the wait handle needs releasing; disposing while another thread is in
            // RegisterApplicationDeviceAsync's wait can make that wait throw.
            systemInformationReady?.Dispose();
        }

        disposed = true;
    }
}
