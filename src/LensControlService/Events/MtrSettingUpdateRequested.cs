/*
 * Event asking to change one named setting, and the object Value must be supplied.
 */
namespace LensControlService.Events;

public record MtrSettingUpdateRequested : IEvent
{
    public string Name { get; init; } = string.Empty;

    public required object Value { get; init; }
}
