/*
 * Describes the reply to a versions query: a list of library name, path and version entries, which
 * is empty when none arrive.
 */
using System.Text.Json.Serialization;

namespace LensControlService.BraroRa;

public record BusGetVersionsData
{
	[JsonPropertyName("lib_name")]
	public string LibraryName { get; init; } = string.Empty;

	[JsonPropertyName("lib_path")]
	public string LibraryPath { get; init; } = string.Empty;

	[JsonPropertyName("lib_version")]
	public string LibraryVersion { get; init; } = string.Empty;
}

public record BusGetVersionsResponse : BusResponse
{
	public List<BusGetVersionsData> Reply { get; init; } = [];
}
