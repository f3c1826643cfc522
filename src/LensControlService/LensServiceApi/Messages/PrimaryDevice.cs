/*
 * Describes the primary device as a LensClientApiMessage nesting a PrimaryDeviceInfo, whose
 * defaults leave it unmuted with Unknown audio controls when fields are absent.
 */
using LensControlService.JsonMessageClient;
using LensControlService.Utilities;
using System.Text.Json.Serialization;

namespace LensControlService.LensServiceApi.Messages;

public record PrimaryDeviceInfo
{
	public string DeviceId { get; init; } = string.Empty;
	/// <summary>
	/// Uses the JSON name muted for this flag.
	/// </summary>
	[JsonPropertyName("muted")]
	public bool IsMuted { get; init; } = false;
	public string Name { get; init; } = string.Empty;
	public bool NotifyEndCall { get; init; } = false;
	public AgentAudioControl PlayPCAudio { get; init; } = AgentAudioControl.Unknown;
	public AgentAudioControl RecordVoiceNotes { get; init; } = AgentAudioControl.Unknown;
}

public record PrimaryDevice : LensClientApiMessage
{
	public PrimaryDeviceInfo PrimaryDeviceInfo { get; init; } = new();
}
