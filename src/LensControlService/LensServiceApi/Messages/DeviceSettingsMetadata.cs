namespace LensControlService.LensServiceApi.Messages;

/// <summary>
///     Represents a collection of setting metadata of a device. See <see cref="SettingMetadata"/> for details about setting metadata.
/// </summary>
public record DeviceSettingsMetadata : LensClientApiMessage
{
    /// <summary>
    ///     The ID of the device this setting metadata is about.
    /// </summary>
    public string DeviceId { get; init; } = string.Empty;
    
    /// <summary>
    ///     The list of setting metadata.
    /// </summary>
    public IEnumerable<SettingMetadata> Settings { get; init; } = new List<SettingMetadata>();
}
