/*
 * Records for asking to exchange a tenant token for a JWT, and for answering with the JWT or an
 * error message.
 */
using Destructurama.Attributed;

namespace LensControlService.Events;

public record GetJWTForTenantTokenRequested : IEvent
{
    /// <summary>
    /// Logged as its first 3 characters plus "***", so "abcdefgh" shows as "abc***".
    /// </summary>
    [LogMasked(Text = "***", ShowFirst = 3)] public string TenantToken { get; init; } = string.Empty;
}

public record GetJWTForTenantTokenResponse : IEvent
{
    [LogMasked(Text = "***", ShowFirst = 3)] public string TenantToken { get; init; } = string.Empty;
    [LogMasked(Text = "******", ShowFirst = 20)] public string JWT { get; init; } = string.Empty;
    public string ErrorMessage { get; init; } = string.Empty;
}
