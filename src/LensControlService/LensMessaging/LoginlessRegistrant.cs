/*
 * Registers a loginless desktop application with the cloud by sending the device id and a tenant
 * token through GraphQL. The response fields go to the base class's HandleAppRegistrationResponse,
 * and the tenant id the service reported is returned.
 */
using System.Threading.Tasks;
using LensControlService.CloudConnectivity.GraphQl;
using LensControlService.CloudConnectivity.GraphQl.DataModel;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;


namespace LensControlService.LensMessaging;

/// <summary>
/// Provides device registration for loginless desktop applications.
/// </summary>
internal class LoginlessRegistrant : ApplicationDeviceRegistrant
{
    private readonly string tenantToken;

    public LoginlessRegistrant(string tenantToken, ILogger<LoginlessRegistrant> logger, IConfiguration configuration, IGraphQlQuery graphQlQuery) :
        base(logger, configuration, graphQlQuery)
    {
        this.tenantToken = tenantToken;
    }

    protected override async Task<string> RegisterApplicationAsync(System.Threading.CancellationToken cancellation)
    {
        if (Logger.IsEnabled(LogLevel.Debug))
        {
            Logger.LogDebug("Trying to register loginless application {DeviceId}", DeviceId);
        }

        // The tenant token given at construction is the only credential sent; unlike the MTR
        // registrant, no shared-secret token is computed.
        RegisteredEndUserDeviceForTenantModel.RegisterEndUserDeviceForTenant registeredApplication = (await GraphQlQuery.RegisterEndUserDeviceForTenantAsync(DeviceId, tenantToken, cancellation)).RegisterEndUserDeviceForTenant;

        HandleAppRegistrationResponse(registeredApplication.Success,
            registeredApplication.Error,
            registeredApplication.DeviceId,
            registeredApplication.DeviceKey,
            registeredApplication.IdScope,
            registeredApplication.TenantId);

        // The tenant id is taken straight from the response after the base class has been given
        // the result.
        return registeredApplication.TenantId;
    }
}
