namespace LensControlService.CloudConnectivity.DeviceRegistration;

using Microsoft.Azure.Devices.Client;
using Microsoft.Azure.Devices.Provisioning.Client;
using Microsoft.Azure.Devices.Shared;

/// <summary>
/// Registers this machine with the device provisioning service, which assigns it an IoT hub.
/// </summary>
public interface IDeviceRegistration
{
    /// <summary>
    /// Builds the credential for connecting to the assigned hub from the key used during
    /// registration.
    /// </summary>
    IAuthenticationMethod GetAuthenticationMethod(string deviceId, SecurityProviderSymmetricKey security);

    /// <summary>
    /// The shown implementation throws InvalidOperationException unless the device ends up assigned
    /// to a hub.
    /// </summary>
    Task<DeviceRegistrationResult> CreateDeviceRegistration(string idScope, SecurityProviderSymmetricKey security);
}
