/*
 * Defines the JSON shape of a bus setting and of the request that sets one. A Setting holds its
 * value in one of several typed fields. It compares and hashes by content so that settings can be
 * matched inside lists, and its string form passes values through the data masker.
 */
using System.Text.Json.Serialization;

namespace LensControlService.BraroRa;

public record Setting
{
	[JsonPropertyName("meta")]
	public BusListSettingsMetadata Meta { get; init; } = new BusListSettingsMetadata();

	[JsonPropertyName("value")]
	public object? Value { get; init; } = null;

	[JsonPropertyName("value_int")]
	public long? ValueInt { get; init; } = null;

	[JsonPropertyName("value_string")]
	public string? ValueString { get; init; } = null;

	[JsonPropertyName("value_bool")]
	public bool? ValueBool { get; init; } = null;

	[JsonPropertyName("value_enum")]
	public string? ValueEnum { get; init; } = null;

	[JsonPropertyName("value_struct_array")]
	public BusListSettingsValueCompound[][]? ValueStructArray { get; init; } = null;

	[JsonPropertyName("name")]
	public string Name { get; init; } = string.Empty;

	[JsonPropertyName("auto_mode")]
	public bool AutoMode { get; init; } = false;

	[JsonPropertyName("value_compound")]
	public List<BusListSettingsValueCompound> ValueCompound { get; init; } = null;

	public virtual bool Equals(Setting? settingToCompare)
	{
		if (settingToCompare == null)
			return false;

		// Array and list fields are compared element by element, so two separately deserialized
		// settings with the same contents are equal; Value itself is never compared.
		if (!Utilities.Utilities.NullableJaggedArrayEquals<BusListSettingsValueCompound>(ValueStructArray, settingToCompare.ValueStructArray))
			return false;

		if (!Utilities.Utilities.NullableSequenceEquals<BusListSettingsValueCompound>(ValueCompound, settingToCompare.ValueCompound))
			return false;

		if ((Meta != settingToCompare.Meta) || (ValueInt != settingToCompare.ValueInt) || (ValueString != settingToCompare.ValueString) || (ValueBool != settingToCompare.ValueBool) ||
			(ValueEnum != settingToCompare.ValueEnum) || (Name != settingToCompare.Name) || (AutoMode != settingToCompare.AutoMode))
			return false;

		return true;
	}

	// Equals operator override is impossible, classes are stored in lists and lists use Equals method

	public override int GetHashCode()
	{
		HashCode hash = new();

		// Elements are hashed instead of collection references, to match the element-wise Equals;
		// a null collection or row adds nothing, so it hashes like an empty one.
		foreach (var line in ValueStructArray ?? [])
			foreach (var value in line ?? [])
				hash.Add(value);

		foreach (var value in ValueCompound ?? [])
			hash.Add(value);

		hash.Add(Name);
		hash.Add(Meta);
		hash.Add(ValueInt);
		hash.Add(ValueString);
		hash.Add(ValueBool);
		hash.Add(ValueEnum);
		hash.Add(AutoMode);

		return hash.ToHashCode();
	}

	public bool Empty
	{
		// Only value fields count, so a setting with a Name and Meta but no value is still Empty.
		get { return (Value == null) && (ValueInt == null) && (ValueString == null) && (ValueBool == null) && (ValueEnum == null) && (ValueStructArray == null) && (ValueCompound == null); }
	}

	public override string ToString()
	{
		// Value takes priority over ValueCompound, and typed fields such as ValueInt are never
		// printed, so a setting holding only those renders as "null".
		if (Value != null)
			return Utilities.Logging.DataMaskerHelper.MaskSensitiveData(Value.ToString(), Name);
		else if (ValueCompound != null)
			return Utilities.Logging.DataMaskerHelper.MaskSensitiveData("[" + string.Join(',', ValueCompound.Select(value => $"\"{value.Name}\": \"{value.Value}\"")) + "]");
		else
			return "null";
	}
}

public record BusSetSettingParams
{
	public string Name { get; init; } = string.Empty;

	public object? Value { get; init; } = null;

	/// <summary>
	/// Compound values are sent under the JSON key settings.
	/// </summary>
	[JsonPropertyName("settings")]
	public IEnumerable<object>? ValueCompound { get; init; } = null;

	[JsonPropertyName("auto_mode")]
	public bool AutoMode { get; init; } = false;
}

public record BusSetSettingRequest : BusRequest
{
	public BusSetSettingParams Params { get; init; } = new BusSetSettingParams();
}
