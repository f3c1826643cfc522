using LensControlService.LensServiceApi.Messages;

namespace LensControlService.Events;

/// <summary>The user's response to a tenant accessor invitation.</summary>
public record TenantAccessorInvitationUserReceived : IEvent
{
    public string Id { get; init; } = string.Empty;
    /// <summary>
    /// Defaults to the enum's zero value when not set explicitly.
    /// </summary>
    public TenantAccessorInvitationUserResponseType ResponseType { get; init; }
    /// <summary>
    /// Starts empty, never null, when the sender does not set it.
    /// </summary>
    public string Error { get; init; } = string.Empty;
}

/// <summary>The user's answer to a tenant accessor invitation, to be sent to Lens Cloud; its result is <see cref="TenantAccessorInvitationUserReceived"/>.</summary>
public record TenantAccessorInvitationUserResponded : IEvent
{
    public string Id { get; init; } = string.Empty;
    /// <summary>
    /// Defaults to the enum's zero value when not set explicitly.
    /// </summary>
    public TenantAccessorInvitationUserResponseType ResponseType { get; init; }
}
