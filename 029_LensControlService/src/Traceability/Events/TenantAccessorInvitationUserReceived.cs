using LensControlService.LensServiceApi.Messages;

namespace LensControlService.Events;

/// <summary>The user's response to a tenant accessor invitation.</summary>
public record TenantAccessorInvitationUserReceived : IEvent
{
    public string Id { get; init; } = string.Empty;
    public TenantAccessorInvitationUserResponseType ResponseType { get; init; }
    public string Error { get; init; } = string.Empty;
}
