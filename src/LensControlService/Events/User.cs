using Destructurama.Attributed;
using System;
using LensControlService.Utilities;

namespace LensControlService.Events;

/// <summary>
/// Represents an event indicating that the current user's credentials have been received from the client, including their tenant ID and optional JWT token.
/// </summary>
public record CurrentUserCredentialsReceivedFromClient : IEvent
{
    /// <summary>
    /// Gets the unique identifier for the tenant associated with the current user.
    /// </summary>
    public string TenantId { get; init; } = String.Empty;

    /// <summary>
    /// Gets the JWT (JSON Web Token) that asserts a user has authenticated.
    /// </summary>
    [LogMasked(Text = "******", ShowFirst = 20)]
    public string JwtToken { get; init; }

    /// <summary>
    /// Gets the JWT (JSON Web Token) that asserts a user has authorised for the tenant.
    /// </summary>
    [LogMasked(Text = "***", ShowFirst = 3)]
    public string TenantToken { get; init; }
}
