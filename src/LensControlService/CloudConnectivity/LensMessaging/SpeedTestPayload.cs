/*
 * Records that serialize to a nested JSON event carrying network speed-test results: payload, then
 * value, then eventData, then metadata, then bandwidth. JsonPropertyName fixes each key, and the
 * defaults fill in the constant envelope fields, so a caller only needs to set the device id and
 * the measurements.
 */
namespace LensControlService.CloudConnectivity.LensMessaging
{
    using System.Text.Json.Serialization;
    using LensControlService.CloudConnectivity.LensMessaging.DataModel;

    public record SpeedTestPayload
    {
        [JsonPropertyName("attr")]
        public string Attr { get; init; } = "hubv3";

        [JsonPropertyName("version")]
        public string Version { get; init; } = "0.0.1";

        [JsonPropertyName("value")]
        public SpeedTestValue? Value { get; init; }
    }

    public record SpeedTestValue : ProxyAgentData
    {
        /// <summary>
        /// DateTime.UtcNow is read when the record is constructed, not when it is serialized, so a
        /// value built early carries its creation time.
        /// </summary>
        [JsonPropertyName("eventTime")]
        public DateTime EventTime { get; init; } = DateTime.UtcNow;

        [JsonPropertyName("eventType")]
        public string EventType { get; init; } = "DeviceInfo.deviceInfoUpdate";

        [JsonPropertyName("eventVersion")]
        public string EventVersion { get; init; } = "0.0.1";

        [JsonPropertyName("eventData")]
        public SpeedTestEventData? EventData { get; init; }
    }

    public record SpeedTestEventData
    {
        /// <summary>
        /// Defaults to an empty string, so the device id must be set explicitly or the event goes
        /// out without one.
        /// </summary>
        [JsonPropertyName("deviceId")]
        public string DeviceId { get; init; } = string.Empty;

        [JsonPropertyName("updateType")]
        public string UpdateType { get; init; } = "CHANGED";

        [JsonPropertyName("metadata")]
        public SpeedTestMetadata? Metadata { get; init; }
    }

    public record SpeedTestMetadata
    {
        [JsonPropertyName("bandwidth")]
        public SpeedTestBandwidth? Bandwidth { get; init; }
    }

    public record SpeedTestBandwidth
    {
        /// <summary>
        /// Like EventTime, this defaults to the construction time; set it when the test actually
        /// finishes to record the real end time.
        /// </summary>
        [JsonPropertyName("endTime")]
        public DateTime EndTime { get; init; } = DateTime.UtcNow;

        [JsonPropertyName("downloadMbps")]
        public double DownloadMbps { get; init; }

        [JsonPropertyName("uploadMbps")]
        public double UploadMbps { get; init; }

        [JsonPropertyName("pingLatencyMs")]
        public int PingLatencyMs { get; init; }

        [JsonPropertyName("pingJitterMs")]
        public int PingJitterMs { get; init; }

        [JsonPropertyName("pingLossPercent")]
        public int PingLossPercent { get; init; }
    }
}
