using LensControlService.BraroRa;

namespace LensControlService.LensServiceApi.Messages;

/// <summary>
///     Represents a collection of settings of a device.
/// </summary>
public record DeviceSettings : LensClientApiMessage
{
    /// <summary>
    ///     The ID of the device these settings are for.
    /// </summary>
    public string DeviceId { get; init; } = string.Empty;
    
    /// <summary>
    ///     The list of settings.
    /// </summary>
    public IEnumerable<Setting> Settings { get; init; } = new List<Setting>();
}
