namespace LensControlService.CloudConnectivity.GraphQl.DataModel;

using System.Text.Json.Serialization;

/// <summary>
/// The response to reporting an invite accept.
/// </summary>
public record TenantAccessorAcceptUserInviteResponse
{
    /// <summary>
    /// Gets the user invitation response data.
    /// </summary>
    [JsonPropertyName("acceptUserInvite")]
    public TenantAccessorUserInviteResponse UserInviteData { get; init; }
}
