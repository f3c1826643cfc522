/*
 * Event asking for call usage for a tenant, with both tokens masked when destructured into logs.
 */
using Destructurama.Attributed;

namespace LensControlService.Events;

public record GetCallUsageRequested : IEvent
{
    public string TenantId { get; init; } = string.Empty;

    /// <summary>
    /// Logs show the first 20 characters, then the mask text.
    /// </summary>
    [LogMasked(Text = @"******", ShowFirst = 20)]
    public string JwtToken { get; init; }

    [LogMasked(Text = @"***", ShowFirst = 3)]
    public string TenantToken { get; init; }
}
