using System.Text.Json.Serialization;

using LensControlService.BraroRa;


namespace LensControlService.LensServiceApi.Messages
{
    /// <summary>
    /// Represents an invitation to accept tenant accessor
    /// </summary>
    public record TenantAccessorPendingInvitationResponse
    {
        /// <summary>
        /// Gets the id.
        /// </summary>
        /// <value>
        /// The identifier.
        /// </value>
        [JsonRequired]
        public string Id { get; init; } = string.Empty;

        /// <summary>
        /// Gets the name of the tenant.
        /// </summary>
        /// <value>
        /// The name of the tenant.
        /// </value>
        [JsonRequired]
        public string TenantName { get; init; } = string.Empty;

        /// <summary>
        /// Gets the resource Id.
        /// </summary>
        /// <value>
        /// The resource Id.
        /// </value>
        [JsonRequired]
        public string ResourceId { get; init; } = string.Empty;

        /// <summary>
        /// Gets the email of the person who sent the invitation
        /// </summary>
        /// <value>
        /// The email of the person who sent the invitation.
        /// </value>
        [JsonRequired]
        public string InvitedByEmail { get; init; } = string.Empty;
    }
}
