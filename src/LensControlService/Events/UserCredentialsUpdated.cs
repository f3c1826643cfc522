using Destructurama.Attributed;
using System;
using LensControlService.Utilities;

namespace LensControlService.Events;

/// <summary>
/// Represents an event indicating that the current user's credentials have been updated, including their tenant ID and JWT token.
/// </summary>
public record CurrentUserCredentialsUpdated : IEvent
{
    /// <summary>
    /// Gets the unique identifier for the tenant associated with the current user.
    /// </summary>
    public string TenantId { get; init; } = String.Empty;

    /// <summary>
    /// Gets the JWT (JSON Web Token) that asserts the user has authenticated.
    /// </summary>
    [LogMasked(Text = "******", ShowFirst = 20)]
    public string JwtToken { get; init; }
}
