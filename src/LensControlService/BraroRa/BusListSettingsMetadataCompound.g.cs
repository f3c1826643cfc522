#nullable enable

namespace LensControlService.BraroRa;

using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using LensControlService.Utilities;

public record BusListSettingsMetadataCompound
{
	[JsonPropertyName("default_value")]
	public object? DefaultValue { get; init; }
	[JsonPropertyName("default_int_value")]
	public long? DefaultIntValue { get; init; }
	[JsonPropertyName("default_string_value")]
	public string? DefaultStringValue { get; init; }
	[JsonPropertyName("default_bool_value")]
	public bool? DefaultBoolValue { get; init; }
	[JsonPropertyName("default_enum_value")]
	public string? DefaultEnumValue { get; init; }
	[JsonPropertyName("default_struct_array_value")]
	public BusListSettingsValueCompound[][]? DefaultStructArrayValue { get; init; }
	[JsonPropertyName("get_param")]
	public bool? GetParam { get; init; }
	[JsonPropertyName("is_action")]
	public bool? IsAction { get; init; }
	[JsonPropertyName("is_readable")]
	public bool? IsReadable { get; init; }
	[JsonPropertyName("is_writable")]
	public bool? IsWritable { get; init; }
	[JsonPropertyName("name")]
	public string? Name { get; init; }
	[JsonPropertyName("possible_values")]
	public List<string> PossibleValues { get; init; } = new();
	[JsonPropertyName("range_min")]
	public long? MinRange { get; init; }
	[JsonPropertyName("range_max")]
	public long? MaxRange { get; init; }
	[JsonPropertyName("range_step")]
	public int? RangeStep { get; init; }
	[JsonPropertyName("type")]
	public string? Type { get; init; }

	public virtual bool Equals(BusListSettingsMetadataCompound? other)
	{
		if (other is null)
		{
			return false;
		}

		return DefaultIntValue == other.DefaultIntValue
			&& DefaultStringValue == other.DefaultStringValue
			&& DefaultBoolValue == other.DefaultBoolValue
			&& DefaultEnumValue == other.DefaultEnumValue
			&& Utilities.NullableJaggedArrayEquals(DefaultStructArrayValue, other.DefaultStructArrayValue)
			&& GetParam == other.GetParam
			&& IsAction == other.IsAction
			&& IsWritable == other.IsWritable
			&& Name == other.Name
			&& Utilities.NullableSequenceEquals<string>(PossibleValues, other.PossibleValues)
			&& MinRange == other.MinRange
			&& MaxRange == other.MaxRange
			&& RangeStep == other.RangeStep
			&& Type == other.Type;
	}

	public override int GetHashCode()
	{
		var hash = new HashCode();
		foreach (var row in DefaultStructArrayValue ?? Array.Empty<BusListSettingsValueCompound[]>())
		{
			foreach (var item in row ?? Array.Empty<BusListSettingsValueCompound>())
			{
				hash.Add(item);
			}
		}
		foreach (var value in PossibleValues ?? new List<string>())
		{
			hash.Add(value);
		}
		hash.Add(DefaultIntValue);
		hash.Add(DefaultStringValue);
		hash.Add(DefaultBoolValue);
		hash.Add(DefaultEnumValue);
		hash.Add(GetParam);
		hash.Add(IsAction);
		hash.Add(IsWritable);
		hash.Add(Name);
		hash.Add(MinRange);
		hash.Add(MaxRange);
		hash.Add(RangeStep);
		hash.Add(Type);
		return hash.ToHashCode();
	}
}
