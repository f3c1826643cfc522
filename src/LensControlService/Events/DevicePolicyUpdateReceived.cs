/*
 * Event record carrying one policy string, which defaults to empty rather than null.
 */
namespace LensControlService.Events;

public record DevicePolicyUpdateReceived : IEvent
{
    public string Policy { get; init; } = string.Empty;
}
