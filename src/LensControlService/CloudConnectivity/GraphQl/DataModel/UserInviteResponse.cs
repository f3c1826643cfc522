namespace LensControlService.CloudConnectivity.GraphQl.DataModel;

/// <summary>
///     Wrapper for GraphQL tenant accessor response (contains only the Invite, not accessor_id).
/// </summary>
public record TenantAccessorUserInviteResponse
{
    /// <summary>
    ///     Gets the invite information from the response.
    /// </summary>
    public UserInvite? Invite { get; init; }
}
