/*
 * Abstraction over an Azure IoT Hub device connection. It is set up either from an existing
 * IDeviceClient or from an assigned hub and an IAuthenticationMethod. It offers twin updates,
 * sending messages, receiving and completing cloud messages, uploading zipped logs to blob storage
 * and a handler for connection status changes.
 */
using LensControlService.CloudConnectivity.DeviceClient;
using LensControlService.CloudConnectivity.LensMessaging.DataModel;
using Microsoft.Azure.Devices.Client;
using Microsoft.Azure.Devices.Shared;

namespace LensControlService.CloudConnectivity.LensMessaging;

public interface ILensDeviceClient
{
    void Initialize(IDeviceClient deviceClient);

    Task InitializeAsync(string assignedHub, IAuthenticationMethod authenticationMethod);
    Task ResetAsync();
    Task UpdateDeviceTwinAsync(TwinCollection twinCollection);
    Task SendMessageAsync(object message, CancellationToken cancellationToken);
    Task<Message> ReceiveMessageAsync(CancellationToken token);
    Task CompleteAsync(Message message, CancellationToken cancellationToken);
    Task<UploadDiagnosticsData?> UploadLogFilesToBlobStorage(Stream zippedLogs, string zipFileName, CancellationToken cancellation);
    void SetConnectionStatusChangesHandler(ConnectionStatusChangesHandler handler);
}
