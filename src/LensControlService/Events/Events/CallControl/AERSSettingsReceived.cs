using LensControlService.Events.Data;

namespace LensControlService.Events.Events.CallControl;

/// <summary>AERS settings response.</summary>
public record AERSSettingsReceived : IEvent
{
    /// <summary>Gets the device path.</summary>
    public string DevicePath { get; init; } = string.Empty;

    /// <summary>Gets the settings for AERS.</summary>
    public AERSEventSetting[] Settings { get; init; } = [];
}
