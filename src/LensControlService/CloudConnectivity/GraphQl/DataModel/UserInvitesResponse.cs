namespace LensControlService.CloudConnectivity.GraphQl.DataModel;

/// <summary>
///     Contains the response when retrieving multiple user invites.
/// </summary>
public record UserInvitesResponse
{
    /// <summary>
    ///     Gets the invites in the response.
    /// </summary>
    public UserInvites? UserInvites { get; init; }
}

/// <summary>
///     Represents a list of user invites.
/// </summary>
public record UserInvites
{
    /// <summary>
    ///     Gets the invites in the response.
    /// </summary>
    public List<UserInvite>? Invites { get; init; }
}
