#nullable enable

namespace LensControlService.BraroRa;

using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using LensControlService.Utilities;

public record BusListSettingsValueCompound
{
	[JsonPropertyName("value")]
	public object? Value { get; init; }
	[JsonPropertyName("name")]
	public string Name { get; init; } = string.Empty;
	[JsonPropertyName("type")]
	public string Type { get; init; } = string.Empty;
	[JsonPropertyName("value_int")]
	public long? ValueInt { get; init; }
	[JsonPropertyName("value_string")]
	public string? ValueString { get; init; }
	[JsonPropertyName("value_bool")]
	public bool? ValueBool { get; init; }
	[JsonPropertyName("value_enum")]
	public string? ValueEnum { get; init; }
	[JsonPropertyName("value_enum_array")]
	public List<string> ValueEnumArray { get; init; } = new();

	public virtual bool Equals(BusListSettingsValueCompound? other)
	{
		if (other is null)
		{
			return false;
		}

		return ValueInt == other.ValueInt
			&& ValueString == other.ValueString
			&& ValueBool == other.ValueBool
			&& ValueEnum == other.ValueEnum
			&& Utilities.NullableSequenceEquals<string>(ValueEnumArray, other.ValueEnumArray)
			&& Name == other.Name;
	}

	public override int GetHashCode()
	{
		var hash = new HashCode();
		foreach (var value in ValueEnumArray ?? new List<string>())
		{
			hash.Add(value);
		}
		hash.Add(ValueInt);
		hash.Add(ValueString);
		hash.Add(ValueBool);
		hash.Add(ValueEnum);
		hash.Add(Name);
		return hash.ToHashCode();
	}
}
