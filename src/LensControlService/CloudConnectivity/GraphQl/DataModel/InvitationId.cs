namespace LensControlService.CloudConnectivity.GraphQl.DataModel;

/// <summary>
/// Id of an invitation.
/// </summary>
public record InvitationId(string Value);
