using System.Collections.Immutable;

namespace LensControlService.LensServiceApi.Messages
{
    /// <summary>
    /// Asks for the pending tenant accessor invitations of the logged-in user.
    /// </summary>
    public record GetTenantAccessorPendingInvitations : LensClientApiMessage;

    /// <summary>
    /// The user accepts a tenant accessor invitation.
    /// </summary>
    public record TenantAccesorUserAcceptInvitation : LensClientApiMessage
    {
        /// <summary>
        /// Id of the invitation being accepted. It goes onto the bus unchanged, together with the
        /// Accepted response type.
        /// </summary>
        public string Id { get; init; } = string.Empty;
    }

    /// <summary>
    /// The user declines a tenant accessor invitation.
    /// </summary>
    public record TenantAccesorUserDeclineInvitation : LensClientApiMessage
    {
        public string Id { get; init; } = string.Empty;
    }

    /// <summary>
    /// The pending tenant accessor invitations of the logged-in user.
    /// </summary>
    public record TenantAccessorPendingInvitationsResponse : LensClientApiMessage
    {
        /// <summary>
        /// Nullable, so a missing list (null) stays distinct from an empty one.
        /// </summary>
        public ImmutableList<TenantAccessorPendingInvitationResponse>? PendingInvitations { get; init; }
    }

    /// <summary>
    /// The result of the user's response to a tenant accessor invitation.
    /// </summary>
    public record TenantAccessorInvitationUserResponse : LensClientApiMessage
    {
        public string Id { get; init; } = string.Empty;

        public TenantAccessorInvitationUserResponseType ResponseType { get; init; }

        /// <summary>
        /// Empty string when no error is reported.
        /// </summary>
        public string Error { get; init; } = string.Empty;
    }
}
