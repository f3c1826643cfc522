namespace LensControlService.Events;

/// <summary>Marks a record as an event that can be published on the event bus.</summary>
public interface IEvent
{
}
