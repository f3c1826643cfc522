/*
 * Hosted service that connects bus events to a TenantAccessorInvitationHandler. Requests for
 * pending invitations and user responses are passed to the handler, which queries GraphQL and
 * publishes its results on the same subscription. Each forwarded call carries the token of a
 * cancellation source that is replaced whenever the current user's credentials change, so work
 * started under the previous credentials is cancelled. Shutdown and disposal cancel that source
 * too, and initialization does nothing, so all work is driven by events.
 */
using LensControlService.CloudConnectivity.GraphQl;
using LensControlService.Events;
using LensControlService.LensServiceApi.Messages;
using Microsoft.Extensions.Logging;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace LensControlService.TenantAccessorInvitation
{
    /// <summary>
    ///     Background service that handles tenant accessor invitation.
    /// </summary>
    public sealed class TenantAccessorInvitationBackgroundService : EventHandlingBackgroundService
    {
        /// <summary>
        /// Guards Dispose so the cancellation source is cancelled and disposed at most once.
        /// </summary>
        private bool isDisposed;
        private readonly TenantAccessorInvitationHandler invitationHandler;
        /// <summary>
        /// Not readonly because each credentials update replaces it. A handler reads the token when
        /// it starts, so a request keeps the token of whichever source was current at that moment.
        /// </summary>
        private CancellationTokenSource userStateCancellationTokenSource;

        /// <summary>
        ///      Initializes a new instance.
        /// </summary>
        /// <param name="logger">
        ///     Logger instance.
        /// </param>
        /// <param name="eventBus">
        ///     Event bus.
        /// </param>
        /// <param name="graphQlQuery">
        ///     GraphQL query.
        /// </param>
        public TenantAccessorInvitationBackgroundService(
            ILogger<TenantAccessorInvitationBackgroundService> logger,
            IBus eventBus,
            IGraphQlQuery graphQlQuery) : base(logger, nameof(TenantAccessorInvitationBackgroundService), eventBus)
        {
            userStateCancellationTokenSource = new CancellationTokenSource();

            // The handler shares the base class's subscription: it registers its own credentials
            // and logout handlers on it and publishes its results through it.
            invitationHandler = new TenantAccessorInvitationHandler(
                graphQlQuery,
                subscription,
                logger);

            subscription.RegisterNonBlocking<CurrentUserCredentialsUpdated>(HandleCurrentUserCredentialsUpdated);
            subscription.RegisterNonBlocking<TenantAccessorPendingInvitationsRequested>(
                TenantAccessorPendingInvitationsRequestedHandler);
            subscription.RegisterNonBlocking<TenantAccessorInvitationUserResponded>(
                TenantAccessorInvitationResponseHandler);
        }

        /// <inheritdoc />
        protected override Task InitializeAsync(CancellationToken gracefulShutdownToken)
        {
            return Task.CompletedTask;
        }

        /// <inheritdoc />
        protected override void Shutdown(CancellationToken ungracefulShutdownToken)
        {
            // Cancels requests still in flight, but the source itself is disposed only by Dispose.
            userStateCancellationTokenSource.Cancel();
        }

        private Task HandleCurrentUserCredentialsUpdated(
            CurrentUserCredentialsUpdated userCredentialsUpdated)
        {
            // Cancel comes before Dispose so requests still holding the old token see the
            // cancellation. The new source then serves requests made under the new credentials.
            userStateCancellationTokenSource.Cancel();
            userStateCancellationTokenSource.Dispose();
            userStateCancellationTokenSource = new CancellationTokenSource();

            return Task.CompletedTask;
        }

        private async Task TenantAccessorInvitationResponseHandler(
            TenantAccessorInvitationUserResponded response)
        {
            // The token is taken from the current source at call time; a later credentials update
            // cancels this call.
            await invitationHandler.HandleInvitationResponseAndFetchPendingAsync(
                response, 
                userStateCancellationTokenSource.Token);
        }

        private async Task TenantAccessorPendingInvitationsRequestedHandler(
            TenantAccessorPendingInvitationsRequested request)
        {
            await invitationHandler.FetchAndPublishTenantAccessorPendingInvitationsAsync(
                userStateCancellationTokenSource.Token);
        }
        /// <inheritdoc />
        protected override void Dispose(bool disposing)
        {
            if (!this.isDisposed)
            {
                this.isDisposed = true;

                if (disposing)
                {
                    userStateCancellationTokenSource?.Cancel();
                    userStateCancellationTokenSource?.Dispose();
                }
            }

            // Base disposal runs on every call, including repeats, because only this class's own
            // cleanup is guarded by isDisposed.
            base.Dispose(disposing);
        }
    }
}
