#nullable enable

namespace LensControlService.BraroRa;

using System.Text.Json.Serialization;
using LensControlService.Utilities;

public record BusListSettingsResponse : BusResponse
{
	public BusListSettingsReply Reply { get; init; } = new();
}
