namespace LensControlService.LensServiceApi.Messages;

/// <summary>
/// The log configuration of the LensServer's Device API
/// </summary>
public record DeviceLibraryLogConfiguration : LensClientApiMessage
{
    public string Path { get; init; } = string.Empty;
    /// <summary>
    /// Defaults to zero when absent; no range is enforced here.
    /// </summary>
    public int LogLevel { get; init; }
}
