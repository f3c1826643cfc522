/*
 * Declares the names used by the Galdevia Workplace integration: a numeric call-state enum, the
 * lowercase state strings, and versioned message type names grouped into outgoing requests,
 * incoming responses, and update, error and call messages.
 */
namespace CallControl.Plugin.GaldeviaWorkplace;

/// <summary>
/// No member sets a value after Unknown, so they count up from it: Alerting is 1 and Terminated is
/// 6.
/// </summary>
public enum GaldeviaCallState
{
  Unknown = 0,
  Alerting,
  Active,
  Held,
  Muted,
  Unmuted,
  Terminated
}

/// <summary>
/// Lowercase text values. Their names do not line up one-to-one with GaldeviaCallState; for
/// example, there is Established where the enum has Active, and Resume and Ended have no same-named
/// enum member.
/// </summary>
public static class GaldeviaCallStates
{
  public const string Alerting = "alerting";
  public const string Established = "established";
  public const string Held = "held";
  public const string Resume = "resume";
  public const string Muted = "muted";
  public const string Unmuted = "unmuted";
  public const string Ended = "ended";
}

/// <summary>
/// Every type name ends in the .v1 suffix. Names for per-call messages add a "call." segment after
/// the clientresources prefix.
/// </summary>
public static class GaldeviaMessageTypes
{
  // Outgoing Requests
  public const string RegisterRequest = "vnd.galdevia.clientresources.RegisterRequest.v1";
  public const string UnregisterRequest = "vnd.galdevia.clientresources.UnregisterRequest.v1";
  public const string DisconnectRequest = "vnd.galdevia.clientresources.DisconnectRequest.v1";
  public const string MuteRequest = "vnd.galdevia.clientresources.call.MuteRequest.v1";
  public const string HoldRequest = "vnd.galdevia.clientresources.call.HoldRequest.v1";
  public const string TerminateRequest = "vnd.galdevia.clientresources.call.TerminateRequest.v1";
  public const string AcceptRequest = "vnd.galdevia.clientresources.call.AcceptRequest.v1";
  public const string CreateRequest = "vnd.galdevia.clientresources.call.CreateRequest.v1";
  public const string DTMFRequest = "vnd.galdevia.clientresources.call.DTMFRequest.v1";

  // Incoming Responses
  public const string RegisterResponse = "vnd.galdevia.clientresources.RegisterResponse.v1";
  public const string DisconnectResponse = "vnd.galdevia.clientresources.DisconnectResponse.v1";
  public const string MuteResponse = "vnd.galdevia.clientresources.call.MuteResponse.v1";
  public const string HoldResponse = "vnd.galdevia.clientresources.call.HoldResponse.v1";
  public const string TerminateResponse = "vnd.galdevia.clientresources.call.TerminateResponse.v1";
  public const string AcceptResponse = "vnd.galdevia.clientresources.call.AcceptResponse.v1";
  public const string CreateResponse = "vnd.galdevia.clientresources.call.CreateResponse.v1";
  public const string DTMFResponse = "vnd.galdevia.clientresources.call.DTMFResponse.v1";

  // Telemetry & Errors
  public const string UpdatedEvent = "vnd.galdevia.clientresources.call.UpdatedEvent.v1";
  public const string ErrorMessage = "vnd.galdevia.clientresources.Error.v1";
  public const string CallMessage = "vnd.galdevia.clientresources.Call.v1";
  
}
