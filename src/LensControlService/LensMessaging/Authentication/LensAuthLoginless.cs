using Microsoft.Extensions.Logging;
using System;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using LensControlService.CloudConnectivity.Authentication;
using LensControlService.CloudConnectivity.Encryption;
using LensControlService.CloudConnectivity.GraphQl;
using LensControlService.CloudConnectivity.GraphQl.DataModel;
using LensControlService.Utilities.Logging;

namespace LensControlService.LensMessaging.Authentication;

/// <summary>
/// Represents a collection of user information for loginless rooms.
/// </summary>
/// <remarks>
/// Contains all user identification data including the subject identifier, and
/// encrypted display information (mail, username, full name). This data is used for
/// identifying users in rooms without using the default Valnenex user login.
/// </remarks>
public record LoginlessUserInfo(string Subject, string EncryptedMail, string EncryptedUserName, string EncryptedFullName);

/// <summary>
/// Represents OAuth 2.0 client credentials used for authentication.
/// </summary>
/// <remarks>
/// Encapsulates the client ID and secret pair which are exchanged for JWTs during authentication flows.
/// These credentials are typically created from a tenant token through the GraphQL API.
/// </remarks>
internal record ClientCredentials(string ClientId, string ClientSecret);

/// <summary>
/// Contains authentication details for a user session.
/// </summary>
/// <remarks>
/// Groups together the tenant token, client credentials, and JWT that together represent an authenticated session.
/// </remarks>
internal record AuthDetails(string TenantToken, ClientCredentials ClientCreds, string JWT);

/// <summary>
/// Provides authentication and user information services for loginless room devices.
/// </summary>
/// <inheritdoc cref="ILensAuthLoginless"/>
internal class LensAuthLoginless : ILensAuthLoginless, IDisposable
{
    private readonly ILogger<LensAuthLoginless> logger;
    private readonly IGraphQlQuery graphQlQuery;
    private readonly CloudConnectivity.Authentication.ILensAuth lensAuth;
    private readonly ILensEncryption lensEncryption;
    private AuthDetails currentAuthDetails;
    /// <summary>
    /// Written together with currentAuthDetails, but not cleared when the cache is dropped for a
    /// different tenant token.
    /// </summary>
    private ClientCredentials persistedCredentials;
    private string persistedTenantToken;
    /// <summary>
    /// Serializes token acquisition across awaits, which a lock statement cannot span. WaitAsync is
    /// called outside each try, so a cancelled wait never releases a slot it did not take.
    /// </summary>
    private readonly SemaphoreSlim tokenAcquisitionSemaphore = new(1, 1);
    /// <summary>
    /// Guards currentAuthDetails and the persisted fields. It is held only for plain reads and
    /// writes, never across an await, so it never nests inside an await while the semaphore is
    /// held.
    /// </summary>
    private readonly object authDetailsLock = new();

    public LensAuthLoginless(
        ILogger<LensAuthLoginless> logger,
        IGraphQlQuery graphQlQuery,
        CloudConnectivity.Authentication.ILensAuth lensAuth,
        ILensEncryption lensEncryption)
    {
        this.logger = logger;
        this.graphQlQuery = graphQlQuery;
        this.lensAuth = lensAuth;
        this.lensEncryption = lensEncryption;
    }

    /// <summary>
    /// Retrieves a JSON Web Token (JWT) for a specified tenant token.
    /// </summary>
    /// <param name="tenantToken">The token identifying the tenant for which to retrieve the JWT.</param>
    /// <param name="cancellation">Token to monitor for cancellation requests during the token acquisition process.</param>
    /// <param name="forceRefresh">When true, bypasses the check for valid cached tokens and forces a new token acquisition.</param>
    /// <returns>The JWT as a string that can be used for authenticated API calls to Valnenex Cloud.</returns>
    /// <exception cref="Exception">Thrown when the tenant token is null, empty or whitespace.</exception>
    /// <exception cref="OperationCanceledException">Thrown when the operation is cancelled via the cancellation token.</exception>
    public async Task<string> GetJWTForTenantTokenAsync(string tenantToken, CancellationToken cancellation, bool forceRefresh = false)
    {
        logger.LogDebug("Get JWT for token {TenantToken}", DataMaskerHelper.MaskAndTruncateToken(tenantToken, 3));
        if (string.IsNullOrWhiteSpace(tenantToken))
        {
            logger.LogError("Tenant token is empty");
            // This is a plain Exception, not an ArgumentException, so callers must catch Exception
            // to handle it.
            throw new Exception("Tenant token is empty");
        }

        // Check if we have cached auth details for this tenant token
        // Thread safety: Use a local variable to avoid holding lock during async operations
        AuthDetails localAuthDetails;
        lock (authDetailsLock)
        {
            localAuthDetails = currentAuthDetails;
        }

        // Only one tenant's details are cached at a time. A call with a different tenant token
        // discards them.
        if (localAuthDetails != null && localAuthDetails.TenantToken == tenantToken)
        {
            logger.LogDebug("Using current auth details for {TenantToken}", DataMaskerHelper.MaskAndTruncateToken(tenantToken, 3));

            // Thread safety: Check if JWT is still valid outside the lock
            if (!forceRefresh && await lensAuth.IsJWTValid(localAuthDetails.JWT))
            {
                logger.LogDebug("JWT still valid for {TenantToken}", DataMaskerHelper.MaskAndTruncateToken(tenantToken, 3));
                return localAuthDetails.JWT;
            }

            // JWT expired, need to refresh using existing client credentials
            // Use semaphore to prevent concurrent token refreshes
            logger.LogDebug("Refreshing JWT for {TenantToken}", DataMaskerHelper.MaskAndTruncateToken(tenantToken, 3));
            // The semaphore is taken only after the cheap validity check, so callers holding a
            // valid JWT never queue here.
            await tokenAcquisitionSemaphore.WaitAsync(cancellation);
            try
            {
                // Double-check after acquiring semaphore - another thread might have refreshed
                AuthDetails localCheckAuthDetails;
                lock (authDetailsLock)
                {
                    localCheckAuthDetails = currentAuthDetails;
                }

                // forceRefresh skips this re-check. A forced call always asks for a new JWT, even
                // if another caller has just refreshed.
                if (localCheckAuthDetails != null && localCheckAuthDetails.TenantToken == tenantToken && !forceRefresh)
                {
                    if (await lensAuth.IsJWTValid(localCheckAuthDetails.JWT))
                    {
                        logger.LogDebug("JWT was refreshed by another thread");
                        return localCheckAuthDetails.JWT;
                    }
                }

                string jwt = null;
                try
                {
                    // This reuses the stored client credentials, which avoids the costly GraphQL
                    // credential request.
                    jwt = await lensAuth.GetJWTForClientCredentialsAsync(
                        localAuthDetails.ClientCreds.ClientId,
                        localAuthDetails.ClientCreds.ClientSecret,
                        cancellation);
                }
                catch (Exception ex)
                {
                    // All failures are swallowed so the fall-through can fetch fresh credentials.
                    // A cancellation is caught here too, and the next WaitAsync on the same token
                    // then throws.
                    logger.LogError(ex, "Problem refreshing JWT");
                }

                if (jwt != null)
                {
                    // Update cache while holding the lock
                    lock (authDetailsLock)
                    {
                        // Create a copy of client credentials to ensure they're stored separately
                        // This prevents accidental modification of stored credentials
                        var credsCopy = new ClientCredentials(
                            localAuthDetails.ClientCreds.ClientId,
                            localAuthDetails.ClientCreds.ClientSecret);

                        currentAuthDetails = new AuthDetails(tenantToken, credsCopy, jwt);
                        persistedCredentials = credsCopy;
                        persistedTenantToken = tenantToken;
                    }

                    return jwt;
                }
                // Fall through to get new token if refresh failed
            }
            finally
            {
                // The semaphore is released before the fall-through retakes it. Another caller may
                // store new details in between, which the check below handles.
                tokenAcquisitionSemaphore.Release();
            }
        }
        else
        {
            // This should never happen because the tenant token for all future getRoom() calls are read from getRoom()
            // and not from the factory reset because it can change during the lifetime of the room
            if (localAuthDetails != null)
            {
                // Clear the cached client credentials
                logger.LogInformation("Clearing current auth details for new tenant token {TenantToken}", DataMaskerHelper.MaskAndTruncateToken(tenantToken, 3));
                // Thread safety: Hold the lock while modifying shared state
                lock (authDetailsLock)
                {
                    currentAuthDetails = null;
                }
            }
        }

        // We didn't have credentials for this tenant token or they're invalid, get new ones
        // Use semaphore to prevent multiple concurrent token acquisitions
        await tokenAcquisitionSemaphore.WaitAsync(cancellation);
        try
        {
            // Double-check after acquiring semaphore - another thread might have acquired the token
            string existingJwt = null;
            lock (authDetailsLock)
            {
                // ReferenceEquals skips the snapshot this call already found stale or failed to
                // refresh. Only details stored by another caller count here.
                if (currentAuthDetails != null && currentAuthDetails.TenantToken == tenantToken && !ReferenceEquals(currentAuthDetails, localAuthDetails))
                {
                    existingJwt = currentAuthDetails.JWT;
                }
            }

            if (existingJwt != null && await lensAuth.IsJWTValid(existingJwt))
            {
                logger.LogDebug("Token was acquired by another thread");
                return existingJwt;
            }

            //This is an expensive operation so only do it if required
            ClientCredentialsFromTenantTokenModel.ClientCredentialsFromTenantTokenModelRootObject clientCredentialsResponse =
                await graphQlQuery.ClientCredentialsFromTenantTokenAsync(tenantToken, cancellation);

            // If the GraphQL call or this call throws, the exception propagates and the cache is
            // left unchanged. Credentials fetched from GraphQL are not kept unless a JWT is also
            // obtained.
            var jwt = await lensAuth.GetJWTForClientCredentialsAsync(
                clientCredentialsResponse.ClientCredentialsFromTenantToken.Id,
                clientCredentialsResponse.ClientCredentialsFromTenantToken.Secret,
                cancellation);

            // Cache the new client credentials and JWT
            // Thread safety: Make a defensive copy and hold the lock while updating shared state
            lock (authDetailsLock)
            {
                // Create new credentials object and store reference
                // and don't allow callers to modify stored credentials
                var newCreds = new ClientCredentials(
                    clientCredentialsResponse.ClientCredentialsFromTenantToken.Id,
                    clientCredentialsResponse.ClientCredentialsFromTenantToken.Secret);

                // Tenant token, credentials and JWT are replaced together under the lock. Readers
                // therefore never see a JWT paired with another tenant's credentials.
                currentAuthDetails = new AuthDetails(tenantToken, newCreds, jwt);
                persistedCredentials = newCreds;
                persistedTenantToken = tenantToken;
            }

            return jwt;
        }
        finally
        {
            tokenAcquisitionSemaphore.Release();
        }
    }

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
    public async Task<LoginlessUserInfo> GetLoginlessUserInfoAsync(string tenantId, string tenantToken, string mail, string userName, string fullName, CancellationToken cancellationToken)
    {
        // Without auth0 login on the panel, we can't get the user's OID nor roll, so we can't hash this as we do normally
        var uniqueKey = $"{userName}@{tenantId}|{mail ?? ""}";
        using var sha256 = SHA256.Create();
        var uniqueKeyBytes = Encoding.UTF8.GetBytes(uniqueKey);
        var hashedUniqueKey = sha256.ComputeHash(uniqueKeyBytes);
        // Convert.ToHexString yields uppercase. It is lowercased here, so the stored subjects must
        // match this casing.
        var userOID = "auth0|" + Convert.ToHexString(hashedUniqueKey).ToLower();

        var encryptedMail = mail;
        // The key depends on both the derived subject and the tenant token. It is fetched even
        // when every field is empty.
        var encryptionKey = await lensEncryption.GetEncryptionKeyAsync(userOID, tenantToken, cancellationToken);
        // Null or empty values are passed through unencrypted. The record can therefore hold null
        // or empty fields.
        if (!string.IsNullOrEmpty(encryptedMail)) encryptedMail = lensEncryption.Encrypt(encryptedMail, encryptionKey);
        var encryptedUserName = userName;
        if (!string.IsNullOrEmpty(encryptedUserName)) encryptedUserName = lensEncryption.Encrypt(encryptedUserName, encryptionKey);
        var encryptedFullName = fullName;
        if (!string.IsNullOrEmpty(encryptedFullName)) encryptedFullName = lensEncryption.Encrypt(encryptedFullName, encryptionKey);

        var userInfo = new LoginlessUserInfo(userOID, encryptedMail, encryptedUserName, encryptedFullName);
        return userInfo;
    }

    /// <summary>
    /// Releases the resources used by this instance.
    /// </summary>
    public void Dispose()
    {
        // After disposal, any call to GetJWTForTenantTokenAsync that reaches the semaphore throws
        // ObjectDisposedException.
        this.tokenAcquisitionSemaphore?.Dispose();
    }
}
