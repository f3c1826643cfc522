/*
 * Describes the metadata attached to one setting in a settings-list response, mapped field by
 * field to its JSON names through the JsonPropertyName attributes. Equality and hashing are
 * replaced with field-by-field versions, so two instances that carry the same values compare equal
 * and produce matching hash codes. Array and list members go through the Utilities helpers or are
 * walked element by element. DefaultValue and Statuses take no part in either comparison.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using LensControlService.Utilities;

namespace LensControlService.BraroRa;

/// <summary>
/// A generic setting response metadata object (designed here for serialization puposes only).
/// </summary>
public record BusListSettingsMetadata
{
    [JsonPropertyName("compound")]
    public BusListSettingsMetadataCompound[]? Compound { get; init; } = default!;
    [JsonPropertyName("default_value")]
    public object? DefaultValue { get; init; } = default!;
    [JsonPropertyName("default_int_value")]
    public long? DefaultIntValue { get; init; } = default!;
    [JsonPropertyName("default_string_value")]
    public string? DefaultStringValue { get; init; } = default!;
    [JsonPropertyName("default_bool_value")]
    public bool? DefaultBoolValue { get; init; } = default!;
    [JsonPropertyName("default_enum_value")]
    public string? DefaultEnumValue { get; init; } = default!;
    [JsonPropertyName("default_struct_array_value")]
    public BusListSettingsValueCompound[][]? DefaultStructArrayValue { get; init; } = default!;
    [JsonPropertyName("is_action")]
    public bool? IsAction { get; init; } = default!;
    [JsonPropertyName("possible_values")]
    public List<string>? PossibleValues { get; init; } = new();
    [JsonPropertyName("range_min")]
    public long? MinRange { get; init; } = default!;
    [JsonPropertyName("range_max")]
    public long? MaxRange { get; init; } = default!;
    [JsonPropertyName("range_step")]
    public int? RangeStep { get; init; } = default!;
    [JsonPropertyName("read_only")]
    public bool ReadOnly { get; init; } = default!;
    [JsonPropertyName("auto_supported")]
    public bool IsAutoSupported { get; init; } = default!;
    [JsonPropertyName("type")]
    public string? Type { get; init; } = default!;
    /// <summary>
    /// Visible and Enabled start as true, so a payload that omits either field still deserializes
    /// as visible and enabled. Unlike most members, these two have setters and can be changed after
    /// construction.
    /// </summary>
    [JsonPropertyName("visible")]
    public bool Visible { get; set; } = true;
    [JsonPropertyName("enabled")]
    public bool Enabled { get; set; } = true;
    /// <summary>
    /// Statuses starts as an empty sequence rather than null, so callers can enumerate it without a
    /// null check.
    /// </summary>
    [JsonPropertyName("statuses")]
    public IEnumerable<SettingStatus> Statuses { get; set; } = Enumerable.Empty<SettingStatus>();

    /// <summary>
    /// Determine equality between two Lens Settings.
    /// </summary>
    /// <param name="other">Setting that this setting will be compared against for equality</param>
    /// <returns>True if the metadata are considered equal, false otherwise.</returns>
    public virtual bool Equals(BusListSettingsMetadata? other)
    {
        // Returns false when other is null. The array and list members go through the Utilities
        // helpers, and the scalars use ==. For nullable values, == treats two nulls as equal and a
        // null and a value as unequal.
        return
            other != default &&
            Utilities.Utilities.NullableSequenceEquals(Compound, other.Compound) &&
            Utilities.Utilities.NullableJaggedArrayEquals(DefaultStructArrayValue, other.DefaultStructArrayValue) &&
            Utilities.Utilities.NullableSequenceEquals(PossibleValues, other.PossibleValues) &&
            DefaultIntValue == other.DefaultIntValue &&
            DefaultStringValue == other.DefaultStringValue &&
            DefaultBoolValue == other.DefaultBoolValue &&
            DefaultEnumValue == other.DefaultEnumValue &&
            IsAction == other.IsAction &&
            MinRange == other.MinRange &&
            MaxRange == other.MaxRange &&
            RangeStep == other.RangeStep &&
            ReadOnly == other.ReadOnly &&
            IsAutoSupported == other.IsAutoSupported &&
            Type == other.Type &&
            Enabled == other.Enabled &&
            Visible == other.Visible;
    }

    /// <summary>
    /// Get the hashcode for this setting.
    /// </summary>
    /// <returns>Combined hashcode of all the values.</returns>
    public override int GetHashCode()
    {
        var combined = new HashCode();
        // The jagged array is flattened in order, skipping null rows. For example, rows [a,b] and
        // [c] add a, b and c in turn. A null array or a null row adds nothing.
        foreach (var val in DefaultStructArrayValue ?? Array.Empty<BusListSettingsValueCompound[]>())
        {
            foreach (var val2 in val ?? Array.Empty<BusListSettingsValueCompound>())
            {
                combined.Add(val2);
            }
        }
        foreach (var val in Compound ?? Array.Empty<BusListSettingsMetadataCompound>())
        {
            combined.Add(val);
        }
        // A null PossibleValues hashes the same as an empty list, because both add no elements.
        foreach (var val in PossibleValues ?? new List<string>())
        {
            combined.Add(val);
        }
        // The scalars added here are the same ones that Equals compares. Because HashCode is
        // order-sensitive, reordering these lines changes every hash value.
        combined.Add(DefaultIntValue);
        combined.Add(DefaultStringValue);
        combined.Add(DefaultBoolValue);
        combined.Add(DefaultEnumValue);
        combined.Add(IsAction);
        combined.Add(MinRange);
        combined.Add(MaxRange);
        combined.Add(RangeStep);
        combined.Add(ReadOnly);
        combined.Add(IsAutoSupported);
        combined.Add(Type);
        combined.Add(Enabled);
        combined.Add(Visible);
        return combined.ToHashCode();
    }
};
