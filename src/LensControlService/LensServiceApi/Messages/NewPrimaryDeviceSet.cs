using LensControlService.JsonMessageClient;

namespace LensControlService.LensServiceApi.Messages;

/// <summary>
/// Message that is delivered to the client when the primary device is changed.
/// </summary>
public record NewPrimaryDeviceSet : LensClientApiMessage
{
	/// <summary>
	/// Defaults to an empty string rather than null, so the field is always a string.
	/// </summary>
	public string DeviceId { get; init; } = string.Empty;
}
