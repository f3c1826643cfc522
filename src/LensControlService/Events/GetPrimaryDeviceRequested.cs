/*
 * Payload-free event whose type alone signals a primary device request.
 */
namespace LensControlService.Events;

public record GetPrimaryDeviceRequested : IEvent;
