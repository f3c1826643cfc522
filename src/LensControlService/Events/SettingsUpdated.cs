/*
 * Event record listing updated application settings; Settings is required at creation.
 */
namespace LensControlService.Events;

public record AppSettingsUpdatedEvent : IEvent
{
    public required SettingPayload[] Settings { get; init; }
}
