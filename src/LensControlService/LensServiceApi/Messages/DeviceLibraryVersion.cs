namespace LensControlService.LensServiceApi.Messages;

/// <summary>
/// Represents the version of the Device Library being used by the LensServer for the Device API
/// </summary>
public record DeviceLibraryVersion : LensClientApiMessage
{
    /// <summary>
    /// Empty string rather than null when no version is given.
    /// </summary>
    public string Version { get; init; } = string.Empty;
}
