/*
 * Message wrapping one conversation analytics sample; the info defaults to an empty instance.
 */
using LensControlService.LensServiceApi.Messages.Api;

namespace LensControlService.LensServiceApi.Messages;

public record ConversationAnalyticsEvent : LensClientApiMessage
{
    public ConversationAnalyticsEventInfo ConversationAnalyticsEventInfo { get; init; } = new ConversationAnalyticsEventInfo();
}
