using System.Text.Json.Serialization;

namespace LensControlService.CloudConnectivity.GraphQl.DataModel;

/// <summary>
///     Represents a user invite with details about the invitation, role, and tenant information.
/// </summary>
public record UserInvite
{
    /// <summary>
    ///     Gets the unique identifier of the user invite.
    /// </summary>
    public string? Id { get; init; }

    /// <summary>
    ///     Gets the email address of the invited user.
    /// </summary>
    public string? Email { get; init; }

    /// <summary>
    ///     Gets the timestamp when the invite was created.
    /// </summary>
    [JsonPropertyName("created_at")]
    public DateTime? CreatedAt { get; init; }

    /// <summary>
    ///     Gets the type of resource the user is invited to access.
    /// </summary>
    [JsonPropertyName("resource_type")]
    public string? ResourceType { get; init; }

    /// <summary>
    ///     Gets the unique identifier of the resource the user is invited to access.
    /// </summary>
    [JsonPropertyName("resource_id")]
    public string? ResourceId { get; init; }

    /// <summary>
    ///     Gets the role assigned to the invited user.
    /// </summary>
    [JsonPropertyName("role_name")]
    public string? RoleName { get; init; }

    /// <summary>
    ///     Gets the accessor ID of the user who sent the invite.
    /// </summary>
    [JsonPropertyName("invited_by_accessor_id")]
    public string? InvitedByAccessorId { get; init; }

    /// <summary>
    ///     Gets the email address of the user who sent the invite.
    /// </summary>
    [JsonPropertyName("invited_by_email")]
    public string? InvitedByEmail { get; init; }

    /// <summary>
    ///     Gets the tenant name associated with the invite.
    /// </summary>
    [JsonPropertyName("tenant_name")]
    public string? TenantName { get; init; }

    /// <summary>
    ///     Gets the timestamp when the invite was accepted, if applicable.
    /// </summary>
    [JsonPropertyName("accepted_at")]
    public DateTime? AcceptedAt { get; init; }
}
