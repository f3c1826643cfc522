namespace LensControlService.Events.Devices.Settings;

/// <summary>The result of a requested device setting update.</summary>
public record DeviceSettingUpdated : IEvent
{
    /// <summary>
    /// LockSetting is nullable, so a result may leave the lock state unset.
    /// </summary>
    public string DeviceId { get; init; } = string.Empty;
    public string SettingName { get; init; } = string.Empty;
    public bool Status { get; init; }
    public string ErrorDesc { get; init; } = string.Empty;
    public bool? LockSetting { get; init; }
}
