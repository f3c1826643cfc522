using LensControlService.JsonMessageClient;

namespace LensControlService.LensServiceApi.Messages;

/// <summary>
/// Notification that embedded agent is now in a call
/// </summary>
public record InCall : LensClientApiMessage
{
    /// <summary>
    /// True if the embedded agent is in a call, false if the embedded agent has ended the call.
    /// </summary>
	public required bool IsInCall { get; init; }
}
