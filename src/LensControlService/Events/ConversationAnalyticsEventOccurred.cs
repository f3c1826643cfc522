/*
 * Reuses ConversationAnalyticsEventInfo's members unchanged and marks them as an IEvent.
 */
using LensControlService.LensServiceApi.Messages;

namespace LensControlService.Events;

public record ConversationAnalyticsEventOccurred : ConversationAnalyticsEventInfo, IEvent;
