/*
 * Gives one machine's IoT hub connection: events out, cloud-to-device messages in and completed,
 * reported twin properties, the file-upload handshake and a connection status callback. Disposing
 * it ends the connection.
 */
namespace LensControlService.CloudConnectivity.DeviceClient;

using Microsoft.Azure.Devices.Client;
using Microsoft.Azure.Devices.Client.Transport;
using Microsoft.Azure.Devices.Shared;

/// <summary>
/// A connection of this machine to its IoT hub.
/// </summary>
public interface IDeviceClient : IAsyncDisposable
{
    Task SendEventAsync(Message message, CancellationToken cancellationToken);

    /// <summary>
    /// Null means no message arrived; a received one must be passed to CompleteAsync.
    /// </summary>
    Task<Message?> ReceiveCloudToDeviceMessageAsync(CancellationToken cancellationToken);

    Task CompleteAsync(Message message, CancellationToken cancellationToken);

    Task UpdateDeviceTwinReportedPropertiesAsync(TwinCollection reportedProperties);

    Task<FileUploadSasUriResponse> GetFileUploadSasUriAsync(FileUploadSasUriRequest request, CancellationToken cancellationToken);

    Task CompleteFileUploadAsync(FileUploadCompletionNotification notification, CancellationToken cancellationToken);

    /// <summary>
    /// AzureDeviceClient forwards this to the SDK, which keeps only the latest handler.
    /// </summary>
    void SetConnectionStatusChangesHandler(ConnectionStatusChangesHandler handler);
}
