/*
 * Message carrying a single call event's details; defaults to empty info.
 */
using LensControlService.LensServiceApi.Messages.Api;

namespace LensControlService.LensServiceApi.Messages;

public record CallEvent : LensClientApiMessage
{
    public CallEventInfo CallEventInfo { get; init; } = new CallEventInfo();
}
