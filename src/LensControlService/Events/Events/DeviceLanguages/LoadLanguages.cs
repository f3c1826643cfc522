using LensControlService.Utilities.Device;

namespace LensControlService.Events.Events.DeviceLanguages;

/// <summary>Signals that a device language setting should be loaded.</summary>
public record LoadLanguages : IEvent
{
    /// <summary>Gets the firmware version of the device.</summary>
    public string FirmwareVersion { get; init; } = string.Empty;

    /// <summary>Gets the device id.</summary>
    public string DeviceId { get; init; } = string.Empty;

    /// <summary>Gets the primary connection bus device id.</summary>
    public string PrimaryConnectionBusDeviceId { get; init; } = string.Empty;

    /// <summary>Gets a value indicating whether the language of a device's firmware is forbidden to be changed.</summary>
    public bool IsLanguageChangeForbidden { get; init; }

    /// <summary>Gets the lens product id.</summary>
    public string LensProductId { get; init; } = string.Empty;

    /// <summary>Gets the current value of the setting.</summary>
    public LanguageCode CurrentValue { get; init; }
}
