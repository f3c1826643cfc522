using System.Text.Json.Serialization;

namespace CallControl.Plugin.GaldeviaWorkplace
{
    // ========================================================================
    // HOST → SERVER Messages (Galdevia generates callDirection and sends these)
    // ========================================================================

    /// <summary>
    /// Host-side registration request to the legacy plugin server.
    /// Sent when Galdevia's callDirection registers with the legacy plugin.
    /// </summary>
    public class RegisterRequest
    {
        /// <summary>
        /// The single JSON key is the versioned message type and the payload sits beneath it, so
        /// renaming this key changes which message goes over the wire. The other request wrappers
        /// follow the same pattern.
        /// </summary>
        [JsonPropertyName("vnd.galdevia.clientresources.RegisterRequest.v1")]
        public RegisterRequestData Data { get; set; } = new();
    }

    /// <summary>
    /// Host-side unregistration request to the legacy plugin server.
    /// Sent when Galdevia's callDirection unregisters.
    /// </summary>
    public class UnregisterRequest
    {
        [JsonPropertyName("vnd.galdevia.clientresources.UnregisterRequest.v1")]
        public UnregisterRequestData Data { get; set; } = new();
    }

    /// <summary>
    /// Host-side request to accept a call.
    /// </summary>
    public class AcceptRequest
    {
        [JsonPropertyName("vnd.galdevia.clientresources.call.AcceptRequest.v1")]
        public AcceptRequestData Data { get; set; } = new();
    }

    /// <summary>
    /// Host-side request to place a call on hold.
    /// </summary>
    public class HoldRequest
    {
        [JsonPropertyName("vnd.galdevia.clientresources.call.HoldRequest.v1")]
        public HoldRequestData Data { get; set; } = new();
    }

    /// <summary>
    /// Host-side request to terminate (hang up) a call.
    /// </summary>
    public class TerminateRequest
    {
        [JsonPropertyName("vnd.galdevia.clientresources.call.TerminateRequest.v1")]
        public TerminateRequestData Data { get; set; } = new();
    }

    /// <summary>
    /// Host-side request to mute/unmute a call.
    /// </summary>
    public class MuteRequest
    {
        [JsonPropertyName("vnd.galdevia.clientresources.call.MuteRequest.v1")]
        public MuteRequestData Data { get; set; } = new();
    }

    /// <summary>
    /// Host-side request to create a new call.
    /// </summary>
    public class CreateCallRequest
    {
        [JsonPropertyName("vnd.galdevia.clientresources.call.CreateRequest.v1")]
        public CreateCallRequestData Data { get; set; } = new();
    }

    /// <summary>
    /// This wraps the DTMF payload under its own versioned key, in the same way as the other host
    /// requests.
    /// </summary>
    public class DTMFRequest
    {
        [JsonPropertyName("vnd.galdevia.clientresources.call.DTMFRequest.v1")]
        public DTMFRequestData Data { get; set; } = new();
    }

    /// <summary>
    /// CallId may be null, but the DTMF string and transactionId default to empty strings, so an
    /// unset value is written as "" rather than null.
    /// </summary>
    public class DTMFRequestData
    {
        [JsonPropertyName("callId")]
        public string? CallId { get; set; }

        [JsonPropertyName("dtmfString")]
        public string DtmfString { get; set; } = string.Empty;

        [JsonPropertyName("transactionId")]
        public string TransactionId { get; set; } = string.Empty;
    }

    // ========================================================================
    // SERVER → HOST Messages (Galdevia responds with these)
    // ========================================================================

    /// <summary>
    /// Server response message with optional event data.
    /// Galdevia's callDirection will detect which field is populated and extract it.
    /// </summary>
    public class GaldeviaResponse
    {
        /// <summary>
        /// Every field is nullable and a given message is expected to fill only the ones it
        /// carries. The reader tells the message kind apart by which field is set.
        /// </summary>
        [JsonPropertyName("transactionId")]
        public string? TransactionId { get; set; }

        /// <summary>
        /// This is typed as object, so System.Text.Json accepts any JSON shape here and gives back
        /// a JsonElement instead of a typed model.
        /// </summary>
        [JsonPropertyName("vnd.galdevia.clientresources.RegisterResponse.v1")]
        public object? RegisterResponse { get; set; }

        [JsonPropertyName("vnd.galdevia.clientresources.Error.v1")]
        public ErrorResponse? Error { get; set; }

        [JsonPropertyName("vnd.galdevia.clientresources.call.UpdatedEvent.v1")]
        public CallUpdatedEvent? UpdatedEvent { get; set; }

        /// <summary>
        /// Here the call info sits at the top level, whereas the update, accept, hold and mute
        /// fields nest it one level deeper inside CallUpdatedEvent.
        /// </summary>
        [JsonPropertyName("vnd.galdevia.clientresources.Call.v1")]
        public GaldeviaCallInfo? Call { get; set; }

        /// <summary>
        /// The accept, hold and mute responses reuse CallUpdatedEvent, so each of them carries its
        /// result as a nested Call.v1 object.
        /// </summary>
        [JsonPropertyName("vnd.galdevia.clientresources.call.AcceptResponse.v1")]
        public CallUpdatedEvent? AcceptedEvent { get; set; }

        [JsonPropertyName("vnd.galdevia.clientresources.call.HoldResponse.v1")]
        public CallUpdatedEvent? HoldEvent { get; set; }

        [JsonPropertyName("vnd.galdevia.clientresources.call.MuteResponse.v1")]
        public CallUpdatedEvent? MuteEvent { get; set; }
    }

    /// <summary>
    /// Registration acknowledgment from legacy plugin server.
    /// </summary>
    public class RegisterResponse
    {
        [JsonPropertyName("vnd.galdevia.clientresources.RegisterResponse.v1")]
        public RegisterResponseData? Data { get; set; }
    }

    public class RegisterResponseData
    {
        [JsonPropertyName("transactionId")]
        public string? TransactionId { get; set; }
    }

    /// <summary>
    /// Call state update event sent to Galdevia's callDirection.
    /// </summary>
    public class CallUpdatedEvent
    {
        [JsonPropertyName("vnd.galdevia.clientresources.Call.v1")]
        public GaldeviaCallInfo? Call { get; set; }
    }

    /// <summary>
    /// Call information structure used by Galdevia's callDirection.
    /// </summary>
    public class GaldeviaCallInfo
    {
        [JsonPropertyName("callId")]
        public string? CallId { get; set; }

        [JsonPropertyName("callState")]
        public string? CallState { get; set; }

        /// <summary>
        /// Muted and the video flags are strings rather than bools. With default System.Text.Json
        /// options, a JSON true or false here fails to deserialize.
        /// </summary>
        [JsonPropertyName("muted")]
        public string? Muted { get; set; }

        [JsonPropertyName("remote")]
        public string? Remote { get; set; }

        [JsonPropertyName("remoteIdentityPrivacy")]
        public string? RemoteIdentityPrivacy { get; set; }

        [JsonPropertyName("remotePartyName")]
        public string? RemotePartyName { get; set; }

        [JsonPropertyName("remotePartyNumber")]
        public string? RemotePartyNumber { get; set; }

        [JsonPropertyName("subject")]
        public string? Subject { get; set; }

        [JsonPropertyName("videoDirection")]
        public string? VideoDirection { get; set; }

        [JsonPropertyName("videoPossible")]
        public string? VideoPossible { get; set; }
    }
}
