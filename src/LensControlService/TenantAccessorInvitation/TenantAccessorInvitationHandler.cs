/*
 * Stores the current user's JWT, set by credentials events and cleared by logout events on the
 * shared subscription, and uses it for GraphQL requests about tenant accessor invitations.
 * Fetching queries all invitations, drops any excluded ids, and publishes the unaccepted
 * device-user invitations as one event. Responding calls the accept or decline query, publishes
 * the outcome, and throws on failure. On success it fetches the pending list again, leaving out
 * the invitation just answered.
 */
using LensControlService.CloudConnectivity.GraphQl;
using LensControlService.CloudConnectivity.GraphQl.DataModel;
using LensControlService.Events;
using LensControlService.LensServiceApi.Messages;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace LensControlService.TenantAccessorInvitation
{
    internal class TenantAccessorInvitationHandler
    {
        /// <summary>
        /// Matches the signature of the accept and decline queries, so either can be passed as a
        /// method group to the shared response routine.
        /// </summary>
        private delegate Task<InvitationResult?> HandleInvitationResponseQueryAsync(
            string jwt,
            string invitationId,
            CancellationToken cancellationToken);

        private readonly IGraphQlQuery graphQlQuery;
        private readonly ISubscription subscription;
        private readonly ILogger logger;
        /// <summary>
        /// Null until the first credentials update and null again after logout. The two event
        /// handlers below are its only writers.
        /// </summary>
        private string jwtToken;
        private const string DeviceUserRoleName = "device_user";

        internal TenantAccessorInvitationHandler(
            IGraphQlQuery graphQlQuery,
            ISubscription subscription,
            ILogger logger)
        {
            this.graphQlQuery = graphQlQuery;
            this.subscription = subscription;
            this.logger = logger;

            subscription.RegisterBlocking<CurrentUserCredentialsUpdated>(HandleCurrentUserCredentialsUpdated);
            subscription.RegisterBlocking<UserLoggedOut>(HandleUserLoggedOut);
        }

        internal async Task FetchAndPublishTenantAccessorPendingInvitationsAsync(
            CancellationToken cancellationToken,
            params string[] excludedInvitationIds)
        {
            // Without a JWT nothing is queried or published, so listeners receive no event at all
            // rather than an empty list.
            if (!CheckIfJwtTokenIsPresent())
            {
                return;
            }

            UserInvites? tenantaccessorInvitations = await graphQlQuery.GetTenantAccesorInvitationsAsync(
                jwtToken,
                cancellationToken);

            // A null query result also publishes nothing. A result with no invites instead
            // publishes an empty list.
            if (tenantaccessorInvitations is null)
            {
                return;
            }

            // Example: excluded ids {"a"} with invites "a" and "b" leaves only "b" to be filtered
            // further by role and acceptance.
            HashSet<string> excludedInvitationIdsSet = new HashSet<string>(excludedInvitationIds);
            tenantaccessorInvitations = new UserInvites()
            {
                Invites = [.. tenantaccessorInvitations.Invites.Where(invite => !excludedInvitationIdsSet.Contains(invite.Id))]
            };

            PublishPendingInvitations(tenantaccessorInvitations);
        }

        internal async Task HandleInvitationResponseAndFetchPendingAsync(
            TenantAccessorInvitationUserResponded response,
            CancellationToken cancellationToken)
        {
            // Any response type other than Declined is sent to the accept query.
            string? invitationId = await HandleInvitationResponseAsync(
                response.Id,
                cancellationToken,
                response.ResponseType == TenantAccessorInvitationUserResponseType.Declined ? graphQlQuery.DeclineTenantAccesorInvitationAsync : graphQlQuery.AcceptTenantAccesorInvitationAsync,
                response.ResponseType);

            // Runs only if the response routine did not throw. The returned id is excluded from
            // the refreshed list; when none came back, the empty string is passed instead.
            await FetchAndPublishTenantAccessorPendingInvitationsAsync(
                cancellationToken,
                invitationId ?? string.Empty);
        }

        private void HandleCurrentUserCredentialsUpdated(
            CurrentUserCredentialsUpdated currentUserCredentialsUpdated)
        {
            jwtToken = currentUserCredentialsUpdated.JwtToken;
        }

        private void HandleUserLoggedOut(UserLoggedOut userLoggedOut)
        {
            jwtToken = null!;
        }

        private void PublishPendingInvitations(UserInvites invitations)
        {
            if (invitations?.Invites is null)
            {
                logger.LogWarning(
                    "No invitations to publish. The 'invitations' object or its 'Invites' property is null. {Invitations}",
                    invitations);
                return;
            }

            // Keeps invites not yet accepted whose role equals device_user under ordinal,
            // case-sensitive string comparison.
            var pendingInvitations = invitations.Invites
                .Where(invite => invite.AcceptedAt is null && invite.RoleName == DeviceUserRoleName)
                .Select(invite => new TenantAccessorPendingInvitationReceived
                {
                    InvitationId = invite.Id,
                    Email = invite.Email,
                    ResourceType = invite.ResourceType,
                    ResourceId = invite.ResourceId,
                    TenantName = invite.TenantName,
                    InvitedByEmail = invite.InvitedByEmail,
                    InvitedByAccessorId = invite.InvitedByAccessorId,
                    RoleName = invite.RoleName,
                    CreatedAt = invite.CreatedAt,
                    AcceptedAt = invite.AcceptedAt
                })
                .ToList();

            // Published even when the filtered list is empty, as an immutable copy of the list.
            subscription.Publish(new TenantAccessorPendingInvitationsReceived 
            { 
                PendingInvitations = pendingInvitations.ToImmutableList() 
            });
        }

        private async Task<string?> HandleInvitationResponseAsync(
            string invitationId, 
            CancellationToken cancellationToken,
            HandleInvitationResponseQueryAsync handleInvitationQueryAsync,
            TenantAccessorInvitationUserResponseType responseType)
        {
            // error becomes the published event's Error text, and failure is what gets thrown
            // after publishing. Both stay unset on success.
            string error = string.Empty;
            Exception? failure = null;
            if (!CheckIfJwtTokenIsPresent())
            {
                logger.LogWarning("Cannot make invitation related request. JWT is null.");
                error = "Failed to get JWT for logged-in user.";
                failure = new InvalidOperationException("Failed to get JWT for logged-in user.");
            }

            // Checked only when no JWT error was recorded, so the JWT message takes precedence.
            if (string.IsNullOrEmpty(error) && invitationId is null)
            {
                error = "Invitation Id is null";
                failure = new ArgumentNullException(nameof(invitationId), "Invitation Id is null");
            }

            InvitationResult? invitationResult = null;
            if (invitationId is not null)
            {
                invitationResult = await handleInvitationQueryAsync(jwtToken, invitationId, cancellationToken);
                // A non-empty server error message marks the call as failed and replaces any
                // earlier failure.
                if (!string.IsNullOrEmpty(invitationResult?.ErrorMessage))
                {
                    failure = new InvalidOperationException($"Invitation {invitationId} with response type {responseType} was not handled successfully");
                }

                // A mismatched or missing returned id is only logged and is not treated as a
                // failure.
                if (!string.Equals(invitationResult?.InvitationId, invitationId, StringComparison.OrdinalIgnoreCase))
                {
                    logger.LogError("Invitation Ids do not match. Expected: {Expected}, Actual: {Actual}", invitationId, invitationResult?.InvitationId);
                }
            }

            // Published before any throw, so listeners learn the outcome even on failure. Example:
            // a null result for request "x" with a JWT present gives Id "x" and an empty Error.
            subscription.Publish(new TenantAccessorInvitationUserReceived 
            { 
                Id = invitationResult?.InvitationId ?? invitationId ?? "",
                ResponseType = responseType,
                Error = invitationResult?.ErrorMessage ?? error
            });

            if (failure is not null)
            {
                // Throwing here stops the caller before the pending list is fetched again.
                throw failure;
            }

            // Null when the query returned nothing.
            return invitationResult?.InvitationId;
        }

        private bool CheckIfJwtTokenIsPresent()
        {
            if (string.IsNullOrEmpty(jwtToken))
            {
                logger.LogWarning("Cannot make invitation related request. JWT is null.");
                return false;
            }

            return true;
        }
    }
}
