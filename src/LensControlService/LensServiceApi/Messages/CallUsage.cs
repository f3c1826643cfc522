/*
 * Message holding call durations per app and a success flag; the list starts empty.
 */
using System.Collections.Immutable;
using LensControlService.LensServiceApi.Messages.Api;

namespace LensControlService.LensServiceApi.Messages;

public record CallUsage : LensClientApiMessage
{
    public IImmutableList<CallDurationForApp> CallDurationByApp { get; init; } = ImmutableList<CallDurationForApp>.Empty;

    public bool IsSuccess { get; init; }
}
