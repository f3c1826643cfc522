/*
 * Registers the device with the device provisioning service using symmetric key attestation, and
 * builds the IoT hub credential from the same key. CreateDeviceRegistration registers against the
 * endpoint read from configuration and hands back the result only when the device was assigned a
 * hub. GetAuthenticationMethod then combines a device ID with the provider's primary key into a
 * registry symmetric key credential.
 */
namespace LensControlService.CloudConnectivity.DeviceRegistration;

using Microsoft.Azure.Devices.Client;
using Microsoft.Azure.Devices.Provisioning.Client;
using Microsoft.Azure.Devices.Shared;
using Microsoft.Extensions.Configuration;

/// <summary>
/// Implements <see cref="IDeviceRegistration" /> with symmetric key attestation against the provisioning endpoint of <c>Lens:GlobalDeviceEndpoint</c>.
/// </summary>
public class DeviceRegistration : IDeviceRegistration
{
    private readonly IConfiguration configuration;

    public DeviceRegistration(IConfiguration configuration)
    {
        this.configuration = configuration;
    }

    /// <summary>
    /// Only the primary key of the security provider goes into the credential; the secondary key
    /// plays no part.
    /// </summary>
    public IAuthenticationMethod GetAuthenticationMethod(string deviceId, SecurityProviderSymmetricKey security) =>
        new DeviceAuthenticationWithRegistrySymmetricKey(deviceId, security.GetPrimaryKey());

    public async Task<DeviceRegistrationResult> CreateDeviceRegistration(string idScope, SecurityProviderSymmetricKey security)
    {
        // The global endpoint is read from configuration on every call, so a changed value takes
        // effect at the next registration.
        ProvisioningDeviceClient provisioningClient = ProvisioningDeviceClient.Create(this.configuration["Lens:GlobalDeviceEndpoint"]!, idScope, security);
        DeviceRegistrationResult result = await provisioningClient.RegisterAsync();
        // Any status other than Assigned, such as Failed, Disabled or Unassigned, becomes an
        // exception carrying the service's error message, so callers never receive an unassigned
        // result.
        if (result.Status != ProvisioningRegistrationStatusType.Assigned)
        {
            throw new InvalidOperationException($"Device provisioning ended with status {result.Status}: {result.ErrorMessage}");
        }

        return result;
    }
}
