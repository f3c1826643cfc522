using LensControlService.Utilities;

namespace LensControlService.Events;

/// <summary>
/// Represents a change in the device's silent firmware update mode, indicating whether silent updates are enabled or disabled.
/// </summary>
public record SilentDfuModeChanged : IEvent
{
    /// <summary>
    /// Gets a value indicating whether silent device updates are enabled.
    /// </summary>
    public bool SilentDevicesUpdate { get; init; }
}
