/*
 * Record holding a device identifier read from JSON under the IOT_DEVICE_ID key.
 */
using System.Text.Json.Serialization;

namespace LensControlService.Utilities.MacLegacyDatabase
{
    public record MacLegacyData
    {
        [JsonPropertyName("IOT_DEVICE_ID")]
        public string IotDeviceId { get; init; } = string.Empty;
    }
}
