/*
 * Event asking for one setting's value, picked by Name, which defaults to empty.
 */
namespace LensControlService.Events;

public record MtrSettingValueRequested : IEvent
{
    public string Name { get; init; } = string.Empty;
}
