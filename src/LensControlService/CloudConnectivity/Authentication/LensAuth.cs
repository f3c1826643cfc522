/*
 * Gets access tokens from the Lens Cloud token endpoint with the OAuth client-credentials grant
 * and checks whether a token held is still usable. Endpoint and audience are read from
 * configuration under the environment name that the provider returns, on every call.
 */
namespace LensControlService.CloudConnectivity.Authentication;

using System.IdentityModel.Tokens.Jwt;
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using LensControlService.Interfaces;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

/// <summary>
/// Implements <see cref="ILensAuth" />: the client-credentials grant at <c>Lens:{env}:LoginSilica</c>/oauth/token, for the audience <c>Lens:{env}:AuthAudience</c>.
/// </summary>
public class LensAuth : ILensAuth
{
    /// <summary>
    /// One static client serves all instances, so repeated token requests reuse its connections.
    /// </summary>
    private static readonly HttpClient HttpClient = new();

    private readonly ILogger<LensAuth> logger;
    private readonly IConfiguration configuration;
    private readonly IEnvironmentProvider environmentProvider;

    public LensAuth(ILogger<LensAuth> logger, IConfiguration configuration, IEnvironmentProvider environmentProvider)
    {
        this.logger = logger;
        this.configuration = configuration;
        this.environmentProvider = environmentProvider;
    }

    public Task<bool> IsJWTValid(string jwt)
    {
        if (string.IsNullOrWhiteSpace(jwt))
        {
            return Task.FromResult(false);
        }

        try
        {
            // Only the expiry is read, with one minute of margin: a token that expires in 30
            // seconds already gives false.
            return Task.FromResult(new JwtSecurityToken(jwt).ValidTo > DateTime.UtcNow.AddMinutes(1));
        }
        catch (ArgumentException ex)
        {
            // JwtSecurityToken throws ArgumentException for text that is not a JWT, which is
            // reported as invalid instead of thrown.
            this.logger.LogWarning(ex, "Malformed JWT");
            return Task.FromResult(false);
        }
    }

    public async Task<string> GetJWTForClientCredentialsAsync(string clientId, string secret, CancellationToken cancellationToken)
    {
        string lens = this.environmentProvider.Lens;
        // The ! only silences the compiler, so a missing LoginSilica setting throws
        // NullReferenceException at TrimEnd. Ending the base with exactly one slash makes the
        // relative path append: a base path /auth gives /auth/oauth/token, while without the slash
        // it would resolve to /oauth/token.
        Uri tokenEndpoint = new(new Uri(this.configuration[$"Lens:{lens}:LoginSilica"]!.TrimEnd('/') + "/"), "oauth/token");
        using FormUrlEncodedContent form = new(new Dictionary<string, string>
        {
            ["grant_type"] = "client_credentials",
            ["client_id"] = clientId,
            ["client_secret"] = secret,
            ["audience"] = this.configuration[$"Lens:{lens}:AuthAudience"] ?? string.Empty
        });

        using HttpResponseMessage response = await HttpClient.PostAsync(tokenEndpoint, form, cancellationToken);
        // A non-success status throws HttpRequestException before the body is read.
        response.EnsureSuccessStatusCode();
        TokenResponse? token = await response.Content.ReadFromJsonAsync<TokenResponse>(cancellationToken);
        // A null body or a response without access_token ends in InvalidOperationException, so
        // callers never receive null.
        return token?.AccessToken ?? throw new InvalidOperationException("The token endpoint returned no access token");
    }

    private record TokenResponse([property: JsonPropertyName("access_token")] string AccessToken);
}
