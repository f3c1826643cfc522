/*
 * Request message carrying a tenant identifier and two tokens; Destructurama attributes mask both
 * tokens in log output.
 */
using Destructurama.Attributed;

namespace LensControlService.LensServiceApi.Messages;

public record GetCallUsage : LensClientApiMessage
{
    public string TenantId { get; init; } = string.Empty;

    [LogMasked(Text = "******", ShowFirst = 20)]
    public string JwtToken { get; init; }

    [LogMasked(Text = "***", ShowFirst = 3)]
    public string TenantToken { get; init; }
}
