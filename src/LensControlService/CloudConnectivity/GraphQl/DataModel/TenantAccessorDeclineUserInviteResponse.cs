namespace LensControlService.CloudConnectivity.GraphQl.DataModel;

using System.Text.Json.Serialization;

/// <summary>
/// Declining an invite.
/// </summary>
public record TenantAccessorDeclineUserInviteResponse
{
    /// <summary>
    /// Gets the user invitation response data.
    /// </summary>
    [JsonPropertyName("rejectUserInvite")]
    public TenantAccessorUserInviteResponse UserInviteData { get; init; }
}
