/*
 * Registers an end-user device through the GraphQL API with a supplied JWT, after decoding the
 * token locally to check its expiry. An expired token ends the attempt with an exception. A token
 * that cannot be decoded is logged and the request is sent anyway. The response is handed to the
 * base class handler, and its tenant id is returned.
 */
using System.IdentityModel.Tokens.Jwt;
using LensControlService.CloudConnectivity.GraphQl;
using LensControlService.Interfaces.Database;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace LensControlService.LensMessaging;

internal class EndUserRegistrant : ApplicationDeviceRegistrant
{
    // Error message constants for logging
    private const string JwtExpiredMessage = "JWT token has already expired at {ValidTo}. Current time: {UtcNow}. Cannot register end user device.";

    private readonly string jwt;

    public EndUserRegistrant(string jwt, ILogger<EndUserRegistrant> logger, IConfiguration configuration, IGraphQlQuery graphQlQuery)
        : base(logger, configuration, graphQlQuery)
    {
        this.jwt = jwt;
    }

    protected override async Task<string> RegisterApplicationAsync(CancellationToken cancellation)
    {
        this.Logger.LogDebug("Trying to register end user application {DeviceId}", this.DeviceId);

        // Validate JWT token before making registration request
        try
        {
            // The token is only decoded here to read its expiry claim; no signature is checked.
            var token = new JwtSecurityToken(this.jwt);
            var expiry = token.ValidTo;
            var timeUntilExpiry = expiry - DateTime.UtcNow;

            // The catch filter below lets this InvalidOperationException through, so an expired
            // token aborts registration. Other decode errors only log and continue.
            if (expiry < DateTime.UtcNow)
            {
                string msg = JwtExpiredMessage;
                this.Logger.LogError(msg, token.ValidTo, DateTime.UtcNow);
                // The placeholders are filled in by hand because the exception message is a plain
                // string, not a logging template.
                throw new InvalidOperationException(msg.Replace("{ValidTo}", token.ValidTo.ToString("u")).Replace("{UtcNow}", DateTime.UtcNow.ToString("u")));
            }

            // Anything under five minutes only warns. For example, 3.24 minutes left is logged as
            // 3.2 and the request still goes ahead.
            if (timeUntilExpiry.TotalMinutes < 5)
            {
                this.Logger.LogWarning("JWT token expires soon (in {MinutesUntilExpiry} minutes at {ExpiryTime:u}). Registration may fail if backend processing takes time.", Math.Round(timeUntilExpiry.TotalMinutes, 1), token.ValidTo);
            }
            else
            {
                this.Logger.LogDebug("JWT token valid until {ExpiryTime:u} ({MinutesUntilExpiry} minutes remaining)", token.ValidTo, Math.Round(timeUntilExpiry.TotalMinutes, 1));
            }
        }
        catch (Exception ex) when (ex is not InvalidOperationException)
        {
            this.Logger.LogWarning(ex, "Failed to parse JWT token for expiration validation. Proceeding with registration attempt.");
        }

        var response = await this.GraphQlQuery.RegisterEndUserDeviceAsync(this.jwt, this.DeviceId, null, cancellation);

        var result = response.RegisterEndUserDevice;

        // The base class handler receives all returned fields, including the error, whether or not
        // the call succeeded.
        this.HandleAppRegistrationResponse(result.Success, result.Error, result.DeviceId, result.DeviceKey, result.IdScope, result.TenantId);

        return result.TenantId;
    }
}
