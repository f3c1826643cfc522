namespace LensControlService.LensServiceApi.Messages;

using LensControlService.BraroRa;

/// <summary>
/// Represents a setting
/// </summary>
public record MtrSetting : LensClientApiMessage
{
    /// <summary>
    /// The setting
    /// </summary>
    public required Setting Setting { get; init; }
}
