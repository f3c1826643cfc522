namespace LensControlService.Events;

/// <summary>
/// Both strings are empty rather than null when not given at init.
/// </summary>
public record DeviceNameUpdateRequested : IEvent
{
    public string DeviceId { get; init; } = string.Empty;
    public string NewName { get; init; } = string.Empty;
}
