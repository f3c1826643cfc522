/*
 * Event with no payload, used as a request for the whole settings list.
 */
namespace LensControlService.Events;

public record MtrSettingsRequested : IEvent;
