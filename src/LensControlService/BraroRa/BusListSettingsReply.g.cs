#nullable enable

namespace LensControlService.BraroRa;

using System.Collections.Generic;
using System.Text.Json.Serialization;
using LensControlService.Utilities;

public record BusListSettingsReply
{
	[JsonPropertyName("settings")]
	public List<Setting> Settings { get; init; } = new();
}
