/*
 * Event reporting whether a named setting changed, and ErrorDesc defaults to empty.
 */
namespace LensControlService.Events;

public record MtrSettingUpdated : IEvent
{
    public required string Name { get; init; }

    public bool Status { get; init; }

    public string ErrorDesc { get; init; } = string.Empty;
}
