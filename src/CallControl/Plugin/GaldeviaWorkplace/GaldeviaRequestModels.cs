/*
 * Request and error bodies for the Galdevia Workplace link, with the camelCase JSON names that
 * System.Text.Json uses given by JsonPropertyName. Every request carries a transactionId, and
 * call-scoped requests add a callId. CreateCallRequestData carries the dialing details. The
 * nullable strings may be left unset, while the bool and int members always hold a value, false or
 * 0 by default.
 */
using System.Text.Json.Serialization;

namespace CallControl.Plugin.GaldeviaWorkplace
{
    public class RegisterRequestData
    {
        [JsonPropertyName("applicationId")]
        public string? ApplicationId { get; set; }

        [JsonPropertyName("transactionId")]
        public string? TransactionId { get; set; }
    }

    public class UnregisterRequestData
    {
        [JsonPropertyName("transactionId")]
        public string? TransactionId { get; set; }
    }

    public class AcceptRequestData
    {
        [JsonPropertyName("callId")]
        public string? CallId { get; set; }

        [JsonPropertyName("transactionId")]
        public string? TransactionId { get; set; }
    }

    public class TerminateRequestData
    {
        [JsonPropertyName("callId")]
        public string? CallId { get; set; }

        [JsonPropertyName("transactionId")]
        public string? TransactionId { get; set; }
    }

    public class HoldRequestData
    {
        [JsonPropertyName("callId")]
        public string? CallId { get; set; }

        /// <summary>
        /// The held flag is carried as a string, not as a JSON boolean.
        /// </summary>
        [JsonPropertyName("held")]
        public string? Held { get; set; }

        [JsonPropertyName("transactionId")]
        public string? TransactionId { get; set; }
    }

    public class MuteRequestData
    {
        [JsonPropertyName("callId")]
        public string? CallId { get; set; }

        /// <summary>
        /// Likewise, muted is a string in the JSON.
        /// </summary>
        [JsonPropertyName("muted")]
        public string? Muted { get; set; }

        [JsonPropertyName("transactionId")]
        public string? TransactionId { get; set; }
    }

    public class CreateCallRequestData
    {
        [JsonPropertyName("remotePartyNumber")]
        public string? RemotePartyNumber { get; set; }

        [JsonPropertyName("video")]
        public bool Video { get; set; }

        [JsonPropertyName("subject")]
        public string? Subject { get; set; }

        [JsonPropertyName("conferencePasscode")]
        public string? ConferencePasscode { get; set; }

        [JsonPropertyName("lineAppearanceOwner")]
        public string? LineAppearanceOwner { get; set; }

        /// <summary>
        /// Stays 0 when the caller sets no line appearance.
        /// </summary>
        [JsonPropertyName("lineAppearanceId")]
        public int LineAppearanceId { get; set; }

        [JsonPropertyName("transactionId")]
        public string? TransactionId { get; set; }
    }

    /// <summary>
    /// Error body with errorCode and errorDescription, either of which may be absent.
    /// </summary>
    public class ErrorResponse
    {
        [JsonPropertyName("errorCode")]
        public string? ErrorCode { get; set; }

        [JsonPropertyName("errorDescription")]
        public string? ErrorDescription { get; set; }
    }
}
