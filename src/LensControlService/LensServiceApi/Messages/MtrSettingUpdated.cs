namespace LensControlService.LensServiceApi.Messages;

/// <summary>
/// Represents whether the setting was updated sucessfully or not
/// </summary>
public record MtrSettingUpdated : LensClientApiMessage
{
    /// <summary>
    /// The name of the setting
    /// </summary>
    public required string Name { get; init; }

    /// <summary>
    /// The status
    /// </summary>
    public bool Status { get; init; }

    /// <summary>
    /// The error desc
    /// </summary>
    public string ErrorDesc { get; init; } = string.Empty;
}
