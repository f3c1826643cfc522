namespace LensControlService.Events;

/// <summary>Requests that the possible values of a device setting be replaced.</summary>
public record DeviceSettingPossibleValuesUpdateRequested : IEvent
{
    /// <summary>Gets the device id.</summary>
    public string DeviceId { get; init; } = string.Empty;

    /// <summary>Gets the setting name.</summary>
    public string SettingName { get; init; } = string.Empty;

    /// <summary>Gets the new possible values.</summary>
    public List<string> PossibleValues { get; init; } = [];
}
