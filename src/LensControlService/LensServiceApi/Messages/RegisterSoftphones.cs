using LensControlService.JsonMessageClient;

namespace LensControlService.LensServiceApi.Messages;

public record RegisterSoftphonesEntry
{
	public string Id { get; init; } = string.Empty;
	public string DisplayName { get; init; } = string.Empty;
}

/// <summary>
/// Message that informs the service as to the current list of software phones.
/// </summary>
public record RegisterSoftphones : LensClientApiMessage
{
	/// <summary>
	/// Starts as an empty list, so a default-built message registers no softphones.
	/// </summary>
	public List<RegisterSoftphonesEntry> Softphones { get; init; } = [];
}
