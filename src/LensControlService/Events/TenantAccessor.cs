/*
 * Event records for pending tenant invitations: a data-free request event, a received event
 * holding an immutable list of invitation details, and a result record pairing an invitation id
 * with an optional error message.
 */
using System.Collections.Immutable;

namespace LensControlService.Events;

public record TenantAccessorPendingInvitationsReceived : IEvent
{
    /// <summary>
    /// Defaults to the shared empty list, so consumers can enumerate it without a null check.
    /// </summary>
    public ImmutableList<TenantAccessorPendingInvitationReceived> PendingInvitations { get; init; } =
        ImmutableList<TenantAccessorPendingInvitationReceived>.Empty;
}

public record TenantAccessorPendingInvitationReceived
{
    public string InvitationId { get; init; } = string.Empty;
    public string Email { get; init; } = string.Empty;
    /// <summary>
    /// Nullable, like AcceptedAt, so a missing timestamp stays null rather than becoming
    /// DateTime.MinValue.
    /// </summary>
    public DateTime? CreatedAt { get; init; }
    public string ResourceType { get; init; } = string.Empty;
    public string ResourceId { get; init; } = string.Empty;
    public string RoleName { get; init; } = string.Empty;
    public string InvitedByAccessorId { get; init; } = string.Empty;
    public string InvitedByEmail { get; init; } = string.Empty;
    public string TenantName { get; init; } = string.Empty;
    public DateTime? AcceptedAt { get; init; }
}

/// <summary>
/// Not an IEvent; ErrorMessage is null unless one is supplied.
/// </summary>
public record InvitationResult(string InvitationId, string? ErrorMessage = null);

public record TenantAccessorPendingInvitationsRequested() : IEvent;
