/*
 * Event with no data, where the type alone is the message.
 */
namespace LensControlService.Events;

public record GetPrimaryDevice : IEvent;
