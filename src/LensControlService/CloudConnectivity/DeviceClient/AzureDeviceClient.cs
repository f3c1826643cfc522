/*
 * Forwards each IDeviceClient call to one SDK device client, created in the constructor for the
 * assigned hub with the given authentication method. Nothing here retries or buffers, so failures
 * and cancellation come straight from the SDK. Disposal closes the connection before releasing the
 * client.
 */
namespace LensControlService.CloudConnectivity.DeviceClient;

using Microsoft.Azure.Devices.Client;
using Microsoft.Azure.Devices.Client.Transport;
using Microsoft.Azure.Devices.Shared;

/// <summary>
/// Implements <see cref="IDeviceClient" /> with the Azure IoT device client, connected to the hub the device was assigned to.
/// </summary>
public class AzureDeviceClient : IDeviceClient
{
    private readonly Microsoft.Azure.Devices.Client.DeviceClient deviceClient;

    public AzureDeviceClient(string assignedHub, IAuthenticationMethod authenticationMethod)
    {
        this.deviceClient = Microsoft.Azure.Devices.Client.DeviceClient.Create(assignedHub, authenticationMethod);
    }

    public Task SendEventAsync(Message message, CancellationToken cancellationToken) => this.deviceClient.SendEventAsync(message, cancellationToken);

    public Task<Message?> ReceiveCloudToDeviceMessageAsync(CancellationToken cancellationToken) => this.deviceClient.ReceiveAsync(cancellationToken);

    /// <summary>
    /// A received message must be completed here, or the hub delivers it again once its lock
    /// expires.
    /// </summary>
    public Task CompleteAsync(Message message, CancellationToken cancellationToken) => this.deviceClient.CompleteAsync(message, cancellationToken);

    public Task UpdateDeviceTwinReportedPropertiesAsync(TwinCollection reportedProperties) => this.deviceClient.UpdateReportedPropertiesAsync(reportedProperties);

    /// <summary>
    /// A file upload takes three steps: get a SAS URI here, upload with a blob client such as
    /// IBlobClientFactory creates, then report the result with CompleteFileUploadAsync.
    /// </summary>
    public Task<FileUploadSasUriResponse> GetFileUploadSasUriAsync(FileUploadSasUriRequest request, CancellationToken cancellationToken) =>
        this.deviceClient.GetFileUploadSasUriAsync(request, cancellationToken);

    public Task CompleteFileUploadAsync(FileUploadCompletionNotification notification, CancellationToken cancellationToken) =>
        this.deviceClient.CompleteFileUploadAsync(notification, cancellationToken);

    public void SetConnectionStatusChangesHandler(ConnectionStatusChangesHandler handler) => this.deviceClient.SetConnectionStatusChangesHandler(handler);

    public async ValueTask DisposeAsync()
    {
        // Closing first ends the link to the hub before Dispose frees the client; neither step
        // takes a cancellation token.
        await this.deviceClient.CloseAsync();
        this.deviceClient.Dispose();
    }
}
