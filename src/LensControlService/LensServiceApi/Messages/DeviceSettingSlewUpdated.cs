namespace LensControlService.LensServiceApi.Messages;

/// <summary>
/// Represents a status update about a device setting slew.
/// </summary>
public record DeviceSettingSlewUpdated : LensClientApiMessage
{
    /// <summary>
    /// The ID of the device this applies to.
    /// </summary>
    public string DeviceId { get; init; } = string.Empty;
    
    /// <summary>
    /// The name of the setting this applies to.
    /// </summary>
    public string SettingName { get; init; } = string.Empty;
    
    /// <summary>
    /// Indicates whether the slew is active or finished.
    /// </summary>
    public bool Active { get; init; }
    
    /// <summary>
    /// Indicates whether the slew succeeded or failed.
    /// </summary>
    public bool Status { get; init; }
    
    /// <summary>
    /// The error description. This will be empty if the slew succeeded.
    /// </summary>
    public string ErrorDesc { get; init; } = string.Empty;
    
    /// <summary>
    /// The current value of the setting.
    /// </summary>
    public long? Value { get; init; }
}
