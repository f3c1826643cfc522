/*
 * Carries a call status and its source, read and written under snake_case JSON names.
 */
using System.Text.Json.Serialization;

namespace LensControlService.CloudConnectivity.LensMessaging.DataModel
{
    public record DeviceCallConnectionUpdateData
    {
        [JsonPropertyName("call_status")]
        public string? CallStatus { get; set; }

        [JsonPropertyName("source")]
        public string? Source { get; set; }
    }
}
