/*
 * Inherits every member of LinkQualityEventInfo and implements IEvent, so it can be sent as an
 * event.
 */
using LensControlService.LensServiceApi.Messages;

namespace LensControlService.Events;

public record LinkQualityEventOccurred : LinkQualityEventInfo, IEvent;
