/*
 * Wraps one IoT Hub device client for the service: it holds the client, sends JSON events, updates
 * reported twin properties, receives and completes cloud-to-device messages, and uploads zipped
 * logs to blob storage. The deviceClient field is the only shared state. It stays null until
 * Initialize or InitializeAsync sets it, and ResetAsync or DisposeAsync set it back to null. An
 * upload first asks the hub for a SAS URI, then writes the blob through the factory's client, then
 * reports the outcome to the hub under the same correlation id.
 */
namespace LensControlService.CloudConnectivity.LensMessaging;

using System.Text;
using System.Text.Json;
using LensControlService.CloudConnectivity.BlobStorageClient;
using LensControlService.CloudConnectivity.DeviceClient;
using LensControlService.Utilities;
using Microsoft.Azure.Devices.Client;
using Microsoft.Azure.Devices.Client.Transport;
using Microsoft.Azure.Devices.Shared;
using Microsoft.Extensions.Logging;

public class LensDeviceClient : ILensDeviceClient
{
    private const int MaxConcurrentUploadRequests = 2;

    private const int UploadChunkSizeBytes = 1024 * 1024;

    private readonly ILogger<LensDeviceClient> logger;

    private IDeviceClient? deviceClient;

    private readonly IBlobClientFactory factory;

    public LensDeviceClient(ILogger<LensDeviceClient> logger, IBlobClientFactory factory)
    {
        this.logger = logger;
        this.factory = factory;
    }

    /// <summary>
    /// Sets an already-connected device client.
    /// </summary>
    public void Initialize(IDeviceClient deviceClient)
    {
        // Unlike InitializeAsync, this does not dispose a client that is already held; it only
        // replaces the reference.
        this.deviceClient = deviceClient;
    }

    public async Task InitializeAsync(string assignedHub, IAuthenticationMethod authenticationMethod)
    {
        this.logger.LogInformation("Initializing iot hub client to {Assignedhub}", assignedHub);
        // The previous client is disposed and awaited before the new one is built, so two hub
        // connections never coexist through this instance.
        await this.ResetAsync();

        this.deviceClient = new AzureDeviceClient(assignedHub, authenticationMethod);
    }

    public async Task ResetAsync()
    {
        if (this.deviceClient == null)
        {
            return;
        }

        var tmp = this.deviceClient.DisposeAsync();

        // clear the public reference before disposing so that that public callers see it as unassigned as soon as possible
        this.deviceClient = null;

        // wait for disposal to complete to ensure the old instance is closed before initializing a new one
        await tmp;
    }

    public async Task UpdateDeviceTwinAsync(TwinCollection twinCollection)
    {
        // This method and SendMessageAsync check for initialization and throw IOException; the
        // receive, complete, upload and handler methods use the null-forgiving operator instead,
        // so they assume a client is present.
        if (this.deviceClient == null)
        {
            throw new IOException("Device client is not initialized");
        }

        await this.deviceClient.UpdateDeviceTwinReportedPropertiesAsync(twinCollection);
    }

    public async Task SendMessageAsync(object message, CancellationToken cancellationToken)
    {
        if (this.deviceClient == null)
        {
            throw new IOException("Device client is not initialized");
        }

        // The message body uses the normal serializer options; the trace log uses separate options
        // and is only serialized when Trace is enabled, so the extra serialization cost is skipped
        // otherwise.
        var jsonStr = JsonSerializer.Serialize(message, DefaultJsonOptions.Serialize);
        var byteArray = Encoding.UTF8.GetBytes(jsonStr);
        // The message is disposed when the method returns, after SendEventAsync has completed.
        using var msg = new Message(byteArray);

        if (this.logger.IsEnabled(LogLevel.Trace))
        {
            this.logger.LogTrace("{Message}", JsonSerializer.Serialize(message, DefaultJsonOptions.SerializeForLogs));
        }

        msg.ContentType = "application/json";
        msg.ContentEncoding = "utf-8";

        await this.deviceClient.SendEventAsync(msg, cancellationToken);
    }

    public async Task<Message?> ReceiveMessageAsync(CancellationToken cancellationToken)
    {
        return await this.deviceClient!.ReceiveCloudToDeviceMessageAsync(cancellationToken);
    }

    public async Task CompleteAsync(Message message, CancellationToken cancellationToken)
    {
        await this.deviceClient!.CompleteAsync(message, cancellationToken);
    }

    public async ValueTask DisposeAsync()
    {
        if (this.deviceClient != null)
        {
            // Here disposal is awaited before the field is cleared, the reverse of ResetAsync, so
            // callers can still see the old client while it closes.
            await this.deviceClient.DisposeAsync();
            this.deviceClient = null;
        }
    }

    public async Task<DataModel.UploadDiagnosticsData> UploadLogFilesToBlobStorage(Stream zippedLogs, string zipFileName, CancellationToken cancellation)
    {
        var request = new FileUploadSasUriRequest { BlobName = zipFileName };
        // The blob name is the zip file name; the returned correlation id ties both completion
        // notifications below to this request.
        var sasUri = await this.deviceClient!.GetFileUploadSasUriAsync(request, cancellation);
        var uploadUri = sasUri.GetBlobUri();

        try
        {
            this.logger.LogDebug("Uploading file {Zipfilename} to Azure Storage", zipFileName);
            var blob = this.factory.CreateBlobClient(uploadUri);

            // Rewinds the stream, which must be seekable, so content already read by the caller is
            // uploaded from the start.
            zippedLogs.Position = 0;
            // With 1 MiB sizes, a zip of up to 1 MiB goes in a single request; a 5 MiB zip is
            // split into five 1 MiB blocks, with at most two in flight at once.
            var transferOptions = new Azure.Storage.StorageTransferOptions
            {
                MaximumConcurrency = MaxConcurrentUploadRequests,
                InitialTransferSize = UploadChunkSizeBytes,
                MaximumTransferSize = UploadChunkSizeBytes
            };

            var uploadOptions = new Azure.Storage.Blobs.Models.BlobUploadOptions
            {
                TransferOptions = transferOptions
            };

            await blob.UploadAsync(zippedLogs, uploadOptions, cancellation);
        }
        catch (Azure.RequestFailedException ex)
        {
            // Only storage request failures are caught; any other exception escapes without a
            // completion notification being sent.
            var errorCode = ex.Status;
            var description = ex.Message;
            this.logger.LogError(ex, "Failed to upload file to Azure Storage");
            var failedNotification = new FileUploadCompletionNotification
            {
                CorrelationId = sasUri.CorrelationId,
                IsSuccess = false,
                StatusDescription = description,
                StatusCode = errorCode
            };
            await this.deviceClient.CompleteFileUploadAsync(failedNotification, cancellation);
            this.logger.LogDebug("Notified IoT Hub that the file upload failed");

            // The failure is returned to the caller as the storage HTTP status and message rather
            // than rethrown.
            return new DataModel.UploadDiagnosticsData
            {
                StatusCode = errorCode,
                Data = description
            };
        }

        this.logger.LogDebug("Successfully uploaded the file to Azure Storage");

        var successfulNotification = new FileUploadCompletionNotification
        {
            CorrelationId = sasUri.CorrelationId,
            IsSuccess = true,
            StatusCode = 200,
            StatusDescription = "Success"
        };
        await this.deviceClient.CompleteFileUploadAsync(successfulNotification, cancellation);
        this.logger.LogDebug("Notified IoT Hub that the file upload succeeded");

        return new DataModel.UploadDiagnosticsData
        {
            StatusCode = 200
        };
    }

    public void SetConnectionStatusChangesHandler(ConnectionStatusChangesHandler handler)
    {
        // The handler is attached to the current client only; a client created later by
        // InitializeAsync does not get it, so it must be set again.
        this.deviceClient!.SetConnectionStatusChangesHandler(handler);
    }
}
