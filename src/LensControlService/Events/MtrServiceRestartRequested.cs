/*
 * Event with no payload, used as a request to restart the service.
 */
namespace LensControlService.Events;

public record MtrServiceRestartRequested : IEvent;
