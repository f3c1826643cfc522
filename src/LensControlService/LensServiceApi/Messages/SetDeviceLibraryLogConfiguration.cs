using LensControlService.Utilities;

namespace LensControlService.LensServiceApi.Messages;

/// <summary>
///     Used to redirect console logs for library messages to a different output file.
/// </summary>
public record SetDeviceLibraryLogConfiguration : LensClientApiMessage
{
    /// <summary>
    ///     Path to redirect console logs to. If the path does not exist it will be created.
    /// </summary>
    public string Path { get; init; } = string.Empty;

    /// <summary>
    ///     Log level for logging. 0 = NONE, 1 = ERROR, 2 = WARNING, 3 = INFO, 4 = DEBUG
    /// </summary>
    public int LogLevel { get; init; }
}
