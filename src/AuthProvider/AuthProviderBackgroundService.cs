/*
 * Tracks which tenant's user is current and turns client credential events into
 * CurrentUserCredentialsUpdated events. A supplied JWT is published as is, while a tenant token is
 * first exchanged for a JWT through lensAuthLoginless. A logout event for the current tenant
 * publishes UserLoggedOut, clears the tenant and cancels any exchange still running by swapping
 * the cancellation source. Both handlers share currentUserTenantId and that source, and both are
 * registered in the constructor.
 */
using LensControlService.Events;
using LensControlService.LensMessaging.Authentication;
using LensControlService.Utilities.Logging;
using Microsoft.Extensions.Logging;

namespace AuthProvider
{
    public sealed class AuthProviderBackgroundService : EventHandlingBackgroundService
    {
        private bool isDisposed;
        private readonly ILensAuthLoginless lensAuthLoginless;
        /// <summary>
        /// Null means no user is logged in; it is set by each accepted credentials event and
        /// cleared only by a matching logout.
        /// </summary>
        private string? currentUserTenantId;

        /// <summary>
        /// Replaced after each logout, so an exchange started earlier is cancelled while later
        /// exchanges get a fresh, uncancelled token.
        /// </summary>
        private CancellationTokenSource cancellationTokenSourceForTenantToken = new CancellationTokenSource();

        public AuthProviderBackgroundService(ILogger<AuthProviderBackgroundService> logger,
                                             IBus eventBus,
                                             ILensAuthLoginless lensAuthLoginless) : base(logger, nameof(AuthProviderBackgroundService), eventBus)
        {
            subscription.RegisterNonBlocking<CurrentUserCredentialsReceivedFromClient>(CurrentUserCredentialsReceivedHandler);
            subscription.RegisterBlocking<UserLoggedOutInClient>(UserLoggedOutEventReceivedHandler);
            this.lensAuthLoginless = lensAuthLoginless;
        }

        /// <summary>
        /// The isDisposed flag makes the token source be disposed at most once, while base disposal
        /// still runs on every call.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!isDisposed)
            {
                isDisposed = true;
                if (disposing)
                {
                    cancellationTokenSourceForTenantToken?.Dispose();
                }
            }

            base.Dispose(disposing);
        }

        private async Task CurrentUserCredentialsReceivedHandler(CurrentUserCredentialsReceivedFromClient currentUserCredentialsReceived)
        {
            logger.LogDebug("Verifying new user credentials");

            // Exactly one of the two tokens must be non-empty; this check and the next reject both
            // the "both set" and "neither set" cases before any state changes.
            if (!string.IsNullOrEmpty(currentUserCredentialsReceived.TenantToken)
                && !string.IsNullOrEmpty(currentUserCredentialsReceived.JwtToken))
            {
                logger.LogError("Setting new user credentials - Failed. Both jwtToken and tenantToken was provided but only one should be used");
                return;
            }

            if (string.IsNullOrEmpty(currentUserCredentialsReceived.TenantToken)
                && string.IsNullOrEmpty(currentUserCredentialsReceived.JwtToken))
            {
                logger.LogError("Setting new user credentials - Failed. Both jwtToken and tenantToken were null or empty");
                return;
            }

            // A different tenant arriving without a logout is only logged; for example, current
            // "A" and incoming "B" gives a warning, then the current tenant becomes "B".
            if (currentUserTenantId != null && currentUserTenantId != currentUserCredentialsReceived.TenantId)
            {
                logger.LogWarning("User changed but previous user did not logout. User was switched but something's not right. This should be investigated. (previous tenantId: {CurrentUserTenantId}, new tenantId: {CurrentUserCredentialsReceivedTenantId})",
                                   currentUserTenantId, currentUserCredentialsReceived.TenantId);
            }

            currentUserTenantId = currentUserCredentialsReceived.TenantId;

            // By this point exactly one token is non-empty, so the branch is chosen by which one
            // the client sent.
            if (!string.IsNullOrEmpty(currentUserCredentialsReceived.JwtToken))
            {
                subscription.Publish(new CurrentUserCredentialsUpdated
                {
                    TenantId = currentUserCredentialsReceived.TenantId,
                    JwtToken = currentUserCredentialsReceived.JwtToken
                });

                logger.LogDebug("User credentials successfully verified. Published credentials Update.");
            }
            else if (!string.IsNullOrEmpty(currentUserCredentialsReceived.TenantToken))
            {
                await PublishJwtTokenFromTenantToken(currentUserCredentialsReceived.TenantId, currentUserCredentialsReceived.TenantToken);
            }
        }

        private void UserLoggedOutEventReceivedHandler(UserLoggedOutInClient userLoggedOutEventReceived)
        {
            // Without this check a null tenant would equal a null currentUserTenantId and publish
            // UserLoggedOut when nobody is logged in.
            if (userLoggedOutEventReceived.TenantId == null)
            {
                logger.LogError("Auth provider received logged out event without tenantId.");
                return;
            }

            if (userLoggedOutEventReceived.TenantId == currentUserTenantId)
            {
                subscription.Publish(new UserLoggedOut());
                currentUserTenantId = null;
                // Cancel must come before the replacement so that an exchange holding the old
                // token is stopped, while the new source serves the next login.
                cancellationTokenSourceForTenantToken.Cancel();
                cancellationTokenSourceForTenantToken = new CancellationTokenSource();
                logger.LogDebug("User logged out");
            }
            else if (currentUserTenantId != null)
            {
                logger.LogError("Auth provider received logged out event with different tenantId than currently logged in user.");
            }
            else
            {
                logger.LogDebug("Auth provider received logged out event but no user was logged in.");
            }
        }

        private async Task PublishJwtTokenFromTenantToken(string tenantId, string tenantToken)
        {
            string jwtToken;
            try
            {
                // The token is read when the call starts, so only a logout after this point can
                // cancel this exchange.
                jwtToken = await lensAuthLoginless.GetJWTForTenantTokenAsync(tenantToken, cancellationTokenSourceForTenantToken.Token);
                logger.LogDebug("Logged in user JWT read - JWT retrieved based on tenantToken: {MaskedTenantToken}", DataMaskerHelper.MaskAndTruncateToken(tenantToken));
            }
            catch (Exception ex)
            {
                // Any failure, including a thrown cancellation, is logged with the token masked,
                // and nothing is published.
                logger.LogError(ex, "Logged in user JWT read - Failed. Exception was thrown when trying to retrieve JWT token for tenant token ({MaskedTenantToken}).", DataMaskerHelper.MaskAndTruncateToken(tenantToken));
                return;
            }

            // Publishes the tenantId passed in at the start of the exchange, not the value of
            // currentUserTenantId at this point.
            subscription.Publish(new CurrentUserCredentialsUpdated
            {
                TenantId = tenantId,
                JwtToken = jwtToken
            });

            logger.LogDebug("User credentials successfully verified. Published credentials Update.");
        }
    }
}
