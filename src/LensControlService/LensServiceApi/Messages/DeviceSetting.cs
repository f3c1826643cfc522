using LensControlService.BraroRa;

namespace LensControlService.LensServiceApi.Messages;

/// <summary>
///     Represents a setting for a specific device.
/// </summary>
public record DeviceSetting : LensClientApiMessage
{
    /// <summary>
    ///     The ID of the device this applies to.
    /// </summary>
    public string DeviceId { get; set; } = string.Empty;
    
    /// <summary>
    ///     The setting value.
    /// </summary>
    public Setting Setting { get; init; }
}
