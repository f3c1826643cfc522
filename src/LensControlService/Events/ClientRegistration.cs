/*
 * Event records carrying a single name, defaulting to empty instead of null.
 */
namespace LensControlService.Events;

public record ClientRegistered : IEvent
{
    public string Name { get; init; } = string.Empty;
}

public record ClientUnregistered : IEvent
{
    public string Name { get; init; } = string.Empty;
}
