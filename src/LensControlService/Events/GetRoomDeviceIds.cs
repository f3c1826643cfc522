namespace LensControlService.Events;

/// <summary>
/// Event to signal that the service has obtained device Ids from MTR and LDS
/// </summary>
public record GetRoomDeviceIds : IEvent
{
	/// <summary>
	/// Both ids must be given when the event is created.
	/// </summary>
	public required string MtrDeviceId { get; init; }

	public required string LcsDeviceId { get; init; }
}
