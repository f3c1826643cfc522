/*
 * Defines the incoming JSON update that has three optional sections. Each section holds one
 * enabled value, kept as a string and tagged with a SettingName label.
 */
using System.Text.Json.Serialization;

namespace LensControlService.CloudConnectivity.LensMessaging.DataModel.Incoming;

public record MirivoUpdate
{
	[JsonPropertyName("enabled")]
	[SettingName(Name = "RoomControlPlugin")]
	public string Enabled { get; init; } = string.Empty;
}

public record AudioServiceUpdate
{
	[JsonPropertyName("enabled")]
	[SettingName(Name = "AudioServiceEnabled")]
	public string Enabled { get; init; } = string.Empty;
}

public record CameraSnapshotUpdate
{
	/// <summary>
	/// Unlike the other two sections, this value is nullable and has no initializer. An absent key
	/// therefore leaves it null rather than an empty string.
	/// </summary>
	[JsonPropertyName("enabled")]
	[SettingName(Name = "SnapshotEnabled")]
	public string? CameraSnapshotEnabled { get; init; }
}

public record MtrUpdate
{
	/// <summary>
	/// Each section is nullable, so a message that omits a section deserializes with that property
	/// left null.
	/// </summary>
	[JsonPropertyName("mirivo")]
	public MirivoUpdate? Mirivo { get; init; }

	[JsonPropertyName("audio_service")]
	public AudioServiceUpdate? AudioService { get; init; }

	[JsonPropertyName("camera_snapshot")]
	public CameraSnapshotUpdate? CameraSnapshot { get; init; }
}
