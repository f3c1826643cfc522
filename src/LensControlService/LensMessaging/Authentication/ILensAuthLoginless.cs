using LensControlService.CloudConnectivity.Authentication;
using LensControlService.Utilities;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace LensControlService.LensMessaging.Authentication;

/// <summary>
/// Provides authentication and user information services for loginless room devices.
/// </summary>
/// <remarks>
/// In a loginless scenario, devices like Triode do not have logged-in users, so this service
/// provides user information derived from the tenant and user data.
/// </remarks>
public interface ILensAuthLoginless
{
    /// <summary>
    /// Retrieves a JSON Web Token (JWT) for a specified tenant token.
    /// </summary>
    /// <param name="tenantToken">The token identifying the tenant for which to retrieve the JWT.</param>
    /// <param name="cancellation">Token to monitor for cancellation requests during the token acquisition process.</param>
    /// <param name="forceRefresh">When true, bypasses the check for valid cached tokens and forces a new token acquisition.</param>
    /// <returns>The JWT as a string that can be used for authenticated API calls to Valnenex Cloud.</returns>
    /// <exception cref="Exception">Thrown when the tenant token is null, empty or whitespace.</exception>
    /// <exception cref="OperationCanceledException">Thrown when the operation is cancelled via the cancellation token.</exception>
    /// <remarks>
    /// This method performs the following steps:
    /// 1. Checks if there's a cached token for the specified tenant
    /// 2. If valid cached credentials exist, retrieves a fresh JWT without making additional GraphQL calls
    /// 3. If no valid cached credentials exist, makes a GraphQL call to get client credentials
    /// 4. Uses those credentials to obtain a JWT from the authentication endpoint
    ///
    /// Thread-safe: This method uses a semaphore to prevent concurrent token acquisition operations.
    /// </remarks>
    Task<string> GetJWTForTenantTokenAsync(string tenantToken, CancellationToken cancellation, bool forceRefresh = false);

    /// <summary>
    /// Generates loginless user information from the provided tenant and user data.
    /// </summary>
    /// <param name="tenantId">The unique identifier of the tenant.</param>
    /// <param name="tenantToken">The tenant token used to obtain the encryption key for the user data.</param>
    /// <param name="mail">The user's email address.</param>
    /// <param name="userName">The user's username.</param>
    /// <param name="fullName">The user's display name.</param>
    /// <param name="cancellationToken">Used to signal cancellation of the operation.</param>
    /// <returns>A <see cref="LoginlessUserInfo"/> instance containing the generated user information.</returns>
    /// <exception cref="OperationCanceledException">Thrown if the operation is canceled.</exception>
    /// <remarks>
    /// This method is used to create loginless user information for proxy devices like ValnenexLens,
    /// where there's no user login. It generates a hash from the user name, the tenant ID and the mail
    /// to create a unique but consistent user ID, and encrypts the mail, user name and full name.
    /// </remarks>
    Task<LoginlessUserInfo> GetLoginlessUserInfoAsync(string tenantId, string tenantToken, string mail, string userName, string fullName, CancellationToken cancellationToken);
}
