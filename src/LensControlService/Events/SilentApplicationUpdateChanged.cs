namespace LensControlService.Events;

/// <summary>
/// Event triggered when SilentApplicationUpdate is updated
/// </summary>
public record SilentApplicationUpdateChanged : IEvent
{
    /// <summary>
    /// Not nullable, so an unset value arrives as false.
    /// </summary>
    public bool SilentApplicationSoftwareUpdate { get; init; }
}
