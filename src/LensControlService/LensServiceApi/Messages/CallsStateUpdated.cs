/*
 * Message reporting whether a call is in progress.
 */
namespace LensControlService.LensServiceApi.Messages;

public record CallsStateUpdated : LensClientApiMessage
{
    public bool CallInProgress { get; init; }
}
