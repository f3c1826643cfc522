namespace LensControlService.LensServiceApi.Messages;

/// <summary>
/// Requests a specific MTR or OS valnenex device setting
/// </summary>
public record GetMtrSetting : LensClientApiMessage
{
    /// <summary>
    /// The name of the setting that is requested
    /// </summary>
    public required string Name { get; init; }
}
