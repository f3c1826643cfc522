/*
 * Registers this host as an MTR device by proving knowledge of a shared secret. The constructor
 * reads the secret from protected storage, and CalculateToken derives an HMAC token from it.
 * RegisterApplicationAsync sends that token with the device id and system name, passes the
 * response to the base class and returns the tenant id.
 */
using System;
using System.Security.Cryptography;
using System.Text;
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
internal class MTRApplicationRegistrant : ApplicationDeviceRegistrant
{
    private readonly string secretKey;

    public MTRApplicationRegistrant(ILogger<MTRApplicationRegistrant> logger,
        IConfiguration configuration,
        IEnvironmentProvider environmentProvider,
        IGraphQlQuery graphQlQuery,
        IProtectedStorage protectedStorage) : base(logger, configuration, graphQlQuery)
    {
        // The storage key is built from the environment's Lens value, so each environment reads
        // its own shared secret; the lookup happens once, at construction.
        secretKey = protectedStorage.GetValue($"{environmentProvider.Lens}:SharedSecret");
    }

    protected override async Task<string> RegisterApplicationAsync(System.Threading.CancellationToken cancellation)
    {
        if (Logger.IsEnabled(LogLevel.Debug))
        {
            Logger.LogDebug("Trying to register MTR application: {@DeviceId}", DeviceId);
        }

        // The computed token goes in the fourth argument. The fifth and sixth arguments, which the
        // loginless MTR registrant fills with a tenant token and room type, are empty here.
        RegisteredDeviceModel.RegisterMTRDevice registeredMtr = (await GraphQlQuery.RegisterDeviceAsync(DeviceId, systemName, string.Empty, CalculateToken(), string.Empty, string.Empty, cancellation)).RegisterMTRDevice;

        HandleAppRegistrationResponse(registeredMtr.Success,
            registeredMtr.Error,
            registeredMtr.DeviceId,
            registeredMtr.DeviceKey,
            registeredMtr.IdScope,
            registeredMtr.TenantId);

        return registeredMtr.TenantId;
    }

    private string CalculateToken()
    {
        // The secret must be valid Base64, or FromBase64String throws a FormatException that
        // reaches the caller. The HMAC-SHA256 is computed over an empty UTF-8 message and returned
        // Base64-encoded.
        using (HMACSHA256 hmac = new(Convert.FromBase64String(secretKey)))
        {
            return Convert.ToBase64String(hmac.ComputeHash(System.Text.Encoding.UTF8.GetBytes(string.Empty)));
        }
    }
}
