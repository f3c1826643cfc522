/*
 * Event record signalling that the identified DFU task can be processed.
 */
namespace LensControlService.Events;
public record DfuTaskReadyForProcessing : IEvent
{
    public string DfuTaskId { get; init; } = string.Empty;
}
