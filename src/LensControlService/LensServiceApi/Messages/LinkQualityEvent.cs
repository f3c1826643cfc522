/*
 * Carries a device link quality report as a LensClientApiMessage, nesting the details in a
 * LinkQualityEventInfo whose strings default to empty.
 */
using LensControlService.JsonMessageClient;
using System.Text.Json.Serialization;

namespace LensControlService.LensServiceApi.Messages;

public record LinkQualityEventInfo
{
	public int Periodicity { get; init; }
	public float RSSI { get; init; }
	public int LFOM { get; init; }
	public string RawLinkQuality { get; init; } = string.Empty;
	public string EventTime { get; init; } = string.Empty;
	public string LinkQualityVersion { get; init; } = string.Empty;
	/// <summary>
	/// Read and written under the JSON name deviceId rather than the property name.
	/// </summary>
	[JsonPropertyName("deviceId")]
	public string DevicePath { get; init; } = string.Empty;
	public string CallId { get; init; } = string.Empty;
	public string Type { get; init; } = string.Empty;
}

public record LinkQualityEvent : LensClientApiMessage
{
	public LinkQualityEventInfo LinkQualityEventInfo { get; init; } = new();
}
