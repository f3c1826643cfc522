/*
 * Registers this host as an MTR device using a tenant token instead of a shared secret. The token,
 * an optional display name and a room type are fixed at construction. RegisterApplicationAsync
 * sends them with the device id, passes the response to the base class and returns the reported
 * tenant id.
 */
using System.Threading.Tasks;
using LensControlService.CloudConnectivity.GraphQl;
using LensControlService.CloudConnectivity.GraphQl.DataModel;
using LensControlService.Interfaces;
using LensControlService.Interfaces.Database;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace LensControlService.LensMessaging;

/// <summary>
/// A device registrant which performs registration of a host as an MTR device with the LENS cloud.
/// </summary>
internal class MTRLoginlessRegistrant : ApplicationDeviceRegistrant
{
    private readonly string tenantToken;
    private readonly string mtrUserDisplayName;
    private readonly string roomType;

    public MTRLoginlessRegistrant(string tenantToken, string mtrUserDisplayName, string roomType,
        ILogger<ApplicationDeviceRegistrant> logger,
        IConfiguration configuration,
        IGraphQlQuery graphQlQuery) : base(logger, configuration, graphQlQuery)
    {
        this.tenantToken = tenantToken;
        this.mtrUserDisplayName = mtrUserDisplayName;
        this.roomType = roomType;
    }


    protected override async Task<string> RegisterApplicationAsync(System.Threading.CancellationToken cancellation)
    {
        if (Logger.IsEnabled(LogLevel.Debug))
        {
            Logger.LogDebug("Trying to register MTR application: {@DeviceId} using a tenant token", DeviceId);
        }

        // A null, empty or whitespace display name falls back to systemName; for example, "   "
        // sends systemName while "Room A" is sent unchanged.
        string systemUserName = (string.IsNullOrWhiteSpace(mtrUserDisplayName)) ? systemName : mtrUserDisplayName;

        // The fourth argument, which carries the HMAC token in MTRApplicationRegistrant, is empty
        // here; tenantToken and roomType fill the last two.
        RegisteredDeviceModel.RegisterMTRDevice registeredMtr = (await GraphQlQuery.RegisterDeviceAsync(DeviceId, systemUserName, string.Empty, string.Empty, tenantToken, roomType, cancellation)).RegisterMTRDevice;

        HandleAppRegistrationResponse(registeredMtr.Success,
            registeredMtr.Error,
            registeredMtr.DeviceId.ToUpper(),
            registeredMtr.DeviceKey,
            registeredMtr.IdScope,
            registeredMtr.TenantId);

        return registeredMtr.TenantId;
    }
}
