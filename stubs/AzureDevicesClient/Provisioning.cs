// Stand-in for Microsoft.Azure.Devices.Provisioning.Client (not served here): registers a device with symmetric
// key attestation over the provisioning service's HTTP API (PUT register, then GET the operation until assigned).
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Azure.Devices.Shared;

namespace Microsoft.Azure.Devices.Provisioning.Client
{
    public enum ProvisioningRegistrationStatusType
    {
        Unassigned,
        Assigning,
        Assigned,
        Failed,
        Disabled
    }

    public class DeviceRegistrationResult
    {
        public string? RegistrationId { get; init; }

        public string? DeviceId { get; init; }

        public string? AssignedHub { get; init; }

        public ProvisioningRegistrationStatusType Status { get; init; }

        public string? ErrorMessage { get; init; }
    }

    public class ProvisioningDeviceClient
    {
        private const string ApiVersion = "2019-03-31";
        private readonly string globalDeviceEndpoint;
        private readonly string idScope;
        private readonly SecurityProviderSymmetricKey security;

        private ProvisioningDeviceClient(string globalDeviceEndpoint, string idScope, SecurityProviderSymmetricKey security)
        {
            this.globalDeviceEndpoint = globalDeviceEndpoint;
            this.idScope = idScope;
            this.security = security;
        }

        /// <summary>
        /// This Create takes no transport handler and always speaks HTTP. The real Create also
        /// takes a ProvisioningTransportHandler and accepts any SecurityProvider, not only a
        /// symmetric key.
        /// </summary>
        public static ProvisioningDeviceClient Create(string globalDeviceEndpoint, string idScope, SecurityProviderSymmetricKey security) =>
            new(globalDeviceEndpoint, idScope, security);

        public async Task<DeviceRegistrationResult> RegisterAsync(CancellationToken cancellationToken = default)
        {
            string registrationId = security.GetRegistrationID();
            using HttpClient http = new() { BaseAddress = SharedAccessSignature.BaseUri(globalDeviceEndpoint) };
            http.DefaultRequestHeaders.TryAddWithoutValidation(
                "Authorization",
                SharedAccessSignature.Build($"{idScope}/registrations/{registrationId}", security.GetPrimaryKey(), "registration"));

            using HttpResponseMessage registered = await http.PutAsJsonAsync(
                $"{idScope}/registrations/{registrationId}/register?api-version={ApiVersion}", new { registrationId }, cancellationToken);
            JsonElement operation = await ReadAsync(registered, cancellationToken);
            while (operation.GetProperty("status").GetString() == "assigning")
            {
                await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken);
                string operationId = operation.GetProperty("operationId").GetString()!;
                using HttpResponseMessage polled = await http.GetAsync(
                    $"{idScope}/registrations/{registrationId}/operations/{operationId}?api-version={ApiVersion}", cancellationToken);
                operation = await ReadAsync(polled, cancellationToken);
            }

            JsonElement state = operation.GetProperty("registrationState");
            return new DeviceRegistrationResult
            {
                RegistrationId = registrationId,
                DeviceId = state.TryGetProperty("deviceId", out JsonElement deviceId) ? deviceId.GetString() : null,
                AssignedHub = state.TryGetProperty("assignedHub", out JsonElement hub) ? hub.GetString() : null,
                Status = Enum.Parse<ProvisioningRegistrationStatusType>(state.GetProperty("status").GetString()!, true),
                ErrorMessage = state.TryGetProperty("errorMessage", out JsonElement error) ? error.GetString() : null
            };
        }

        private static async Task<JsonElement> ReadAsync(HttpResponseMessage response, CancellationToken cancellationToken)
        {
            string content = await response.Content.ReadAsStringAsync(cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                throw new ProvisioningTransportException($"Device provisioning failed with {(int)response.StatusCode}: {content}");
            }

            return JsonDocument.Parse(content).RootElement.Clone();
        }
    }

    public class ProvisioningTransportException : Exception
    {
        public ProvisioningTransportException(string message)
            : base(message)
        {
        }
    }
}
