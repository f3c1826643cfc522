// Stand-in for Microsoft.Azure.Devices.Client (not served here): a device client that speaks the IoT hub's HTTP
// device API: device-to-cloud events, cloud-to-device receive (polled) and complete, reported twin properties,
// and file upload (SAS URI and completion), each request signed with the device's shared access signature.
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Microsoft.Azure.Devices.Client.Exceptions;
using Microsoft.Azure.Devices.Client.Transport;
using Microsoft.Azure.Devices.Shared;

namespace Microsoft.Azure.Devices.Client
{
    public enum ConnectionStatus
    {
        Disconnected,
        Connected,
        Disconnected_Retrying,
        Disabled
    }

    public enum ConnectionStatusChangeReason
    {
        Connection_Ok,
        Communication_Error,
        Bad_Credential,
        Client_Close
    }

    public delegate void ConnectionStatusChangesHandler(ConnectionStatus status, ConnectionStatusChangeReason reason);

    public interface IAuthenticationMethod
    {
    }

    public class DeviceAuthenticationWithRegistrySymmetricKey : IAuthenticationMethod
    {
        public DeviceAuthenticationWithRegistrySymmetricKey(string deviceId, string key)
        {
            DeviceId = deviceId;
            Key = key;
        }

        public string DeviceId { get; }

        public string Key { get; }
    }

    public class Message : IDisposable
    {
        private readonly byte[] body;

        public Message(byte[] byteArray)
        {
            body = byteArray;
        }

        public string? ContentType { get; set; }

        public string? ContentEncoding { get; set; }

        public string? LockToken { get; init; }

        public byte[] GetBytes() => body;

        /// <summary>
        /// Disposing does nothing in this stub, while the real Message releases the body stream it
        /// holds.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class DeviceClient : IDisposable
    {
        private const string ApiVersion = "2021-04-12";
        private static readonly TimeSpan ReceivePollInterval = TimeSpan.FromSeconds(1);
        private readonly HttpClient http;
        private readonly DeviceAuthenticationWithRegistrySymmetricKey authentication;
        private readonly string hostName;
        private ConnectionStatusChangesHandler? handler;
        private ConnectionStatus status = ConnectionStatus.Disconnected;

        private DeviceClient(string hostName, DeviceAuthenticationWithRegistrySymmetricKey authentication)
        {
            this.hostName = hostName;
            this.authentication = authentication;
            http = new HttpClient { BaseAddress = SharedAccessSignature.BaseUri(hostName) };
        }

        /// <summary>
        /// Only symmetric key authentication is taken here (any other authentication method fails
        /// the cast), and every call goes over HTTP, whereas the real Create accepts other
        /// authentication methods and defaults to AMQP.
        /// </summary>
        public static DeviceClient Create(string hostname, IAuthenticationMethod authenticationMethod) =>
            new(hostname, (DeviceAuthenticationWithRegistrySymmetricKey)authenticationMethod);

        public void SetConnectionStatusChangesHandler(ConnectionStatusChangesHandler statusChangesHandler) => handler = statusChangesHandler;

        public async Task SendEventAsync(Message message, CancellationToken cancellationToken)
        {
            ByteArrayContent content = new(message.GetBytes());
            content.Headers.TryAddWithoutValidation("Content-Type", message.ContentType ?? "application/octet-stream");
            content.Headers.TryAddWithoutValidation("iothub-contentencoding", message.ContentEncoding);
            using HttpResponseMessage _ = await SendAsync(HttpMethod.Post, $"devices/{DeviceId}/messages/events", content, cancellationToken);
        }

        /// <summary>Waits until the hub holds a cloud-to-device message for this device, or the token is canceled.</summary>
        public async Task<Message?> ReceiveAsync(CancellationToken cancellationToken)
        {
            while (true)
            {
                using HttpResponseMessage response = await SendAsync(HttpMethod.Get, $"devices/{DeviceId}/messages/deviceBound", null, cancellationToken);
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    return new Message(await response.Content.ReadAsByteArrayAsync(cancellationToken))
                    {
                        LockToken = response.Headers.ETag?.Tag.Trim('"'),
                        ContentType = response.Content.Headers.ContentType?.MediaType
                    };
                }

                await Task.Delay(ReceivePollInterval, cancellationToken);
            }
        }

        public async Task CompleteAsync(Message message, CancellationToken cancellationToken)
        {
            using HttpResponseMessage _ = await SendAsync(HttpMethod.Delete, $"devices/{DeviceId}/messages/deviceBound/{message.LockToken}", null, cancellationToken);
        }

        public async Task UpdateReportedPropertiesAsync(TwinCollection reportedProperties, CancellationToken cancellationToken = default)
        {
            StringContent content = new(reportedProperties.ToJson(), Encoding.UTF8, "application/json");
            using HttpResponseMessage _ = await SendAsync(HttpMethod.Patch, $"twins/{DeviceId}/properties/reported", content, cancellationToken);
        }

        public async Task<FileUploadSasUriResponse> GetFileUploadSasUriAsync(FileUploadSasUriRequest request, CancellationToken cancellationToken = default)
        {
            using HttpResponseMessage response = await SendAsync(HttpMethod.Post, $"devices/{DeviceId}/files", JsonContent.Create(new { blobName = request.BlobName }), cancellationToken);
            return (await response.Content.ReadFromJsonAsync<FileUploadSasUriResponse>(JsonSerializerOptions.Web, cancellationToken))!;
        }

        public async Task CompleteFileUploadAsync(FileUploadCompletionNotification notification, CancellationToken cancellationToken = default)
        {
            using HttpResponseMessage _ = await SendAsync(HttpMethod.Post, $"devices/{DeviceId}/files/notifications", JsonContent.Create(notification, options: JsonSerializerOptions.Web), cancellationToken);
        }

        /// <summary>
        /// No connection is closed here: the status only turns Disabled with Client_Close, and the
        /// HttpClient stays usable until Dispose. The real CloseAsync shuts down its transport.
        /// </summary>
        public Task CloseAsync()
        {
            ChangeStatus(ConnectionStatus.Disabled, ConnectionStatusChangeReason.Client_Close);
            return Task.CompletedTask;
        }

        public void Dispose() => http.Dispose();

        private string DeviceId => authentication.DeviceId;

        private async Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, HttpContent? content, CancellationToken cancellationToken)
        {
            HttpRequestMessage request = new(method, $"{path}?api-version={ApiVersion}") { Content = content };
            request.Headers.TryAddWithoutValidation("Authorization", SharedAccessSignature.Build($"{hostName}/devices/{DeviceId}", authentication.Key));
            HttpResponseMessage response;
            try
            {
                response = await http.SendAsync(request, cancellationToken);
            }
            catch (HttpRequestException)
            {
                ChangeStatus(ConnectionStatus.Disconnected, ConnectionStatusChangeReason.Communication_Error);
                // A network failure is reported as Disconnected and rethrown at once. The real
                // client retries transient errors under its retry policy and reports
                // Disconnected_Retrying meanwhile.
                throw;
            }

            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                ChangeStatus(ConnectionStatus.Disconnected, ConnectionStatusChangeReason.Bad_Credential);
                throw new UnauthorizedException($"The IoT hub refused the credentials of device {DeviceId}", false);
            }

            if (!response.IsSuccessStatusCode)
            {
                string body = await response.Content.ReadAsStringAsync(cancellationToken);
                response.Dispose();
                // Every other failed status becomes a plain IotHubException marked transient. The
                // real client maps status codes to specific exceptions such as
                // DeviceNotFoundException or IotHubThrottledException.
                throw new IotHubException($"The IoT hub answered {(int)response.StatusCode}: {body}", true);
            }

            ChangeStatus(ConnectionStatus.Connected, ConnectionStatusChangeReason.Connection_Ok);
            return response;
        }

        private void ChangeStatus(ConnectionStatus newStatus, ConnectionStatusChangeReason reason)
        {
            if (status == newStatus)
            {
                return;
            }

            status = newStatus;
            handler?.Invoke(newStatus, reason);
        }
    }
}

namespace Microsoft.Azure.Devices.Client.Transport
{
    public class FileUploadSasUriRequest
    {
        public string BlobName { get; set; } = string.Empty;
    }

    public class FileUploadSasUriResponse
    {
        public string CorrelationId { get; set; } = string.Empty;

        public string HostName { get; set; } = string.Empty;

        public string ContainerName { get; set; } = string.Empty;

        public string BlobName { get; set; } = string.Empty;

        public string SasToken { get; set; } = string.Empty;

        public Uri GetBlobUri() => new(SharedAccessSignature.BaseUri(HostName), $"{ContainerName}/{Uri.EscapeDataString(BlobName)}{SasToken}");
    }

    public class FileUploadCompletionNotification
    {
        public string CorrelationId { get; set; } = string.Empty;

        public bool IsSuccess { get; set; }

        public int StatusCode { get; set; }

        public string? StatusDescription { get; set; }
    }
}

namespace Microsoft.Azure.Devices.Client.Exceptions
{
    public class IotHubException : Exception
    {
        public IotHubException(string message, bool isTransient)
            : base(message)
        {
            IsTransient = isTransient;
        }

        public bool IsTransient { get; }
    }

    public class UnauthorizedException : IotHubException
    {
        public UnauthorizedException(string message, bool isTransient)
            : base(message, isTransient)
        {
        }
    }
}
