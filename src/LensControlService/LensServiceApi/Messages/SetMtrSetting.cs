/*
 * Message record naming a setting and carrying its value as an untyped object. Both are required,
 * so an object initializer must set Name and Value. Value is read and written in JSON through
 * CompoundSettingValueJsonObjectConverter. The record members handle the base first and then the
 * two properties.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Text;
using System.Text.Json.Serialization;

using LensControlService.Utilities.Json;

namespace LensControlService.LensServiceApi.Messages;

public record SetMtrSetting : LensClientApiMessage
{
	public required string Name { get; init; }

	[JsonConverter(typeof(CompoundSettingValueJsonObjectConverter))]
	public required object Value { get; init; }

	public override string ToString()
	{
		StringBuilder stringBuilder = new StringBuilder();
		stringBuilder.Append("SetMtrSetting");
		stringBuilder.Append(" { ");
		if (PrintMembers(stringBuilder))
		{
			stringBuilder.Append(' ');
		}

		stringBuilder.Append('}');
		return stringBuilder.ToString();
	}

	protected override bool PrintMembers(StringBuilder builder)
	{
		if (base.PrintMembers(builder))
		{
			builder.Append(", ");
		}
		builder.Append("Name = ");
		builder.Append((object?)Name);
		builder.Append(", Value = ");
		// Append(object) uses Value.ToString(), so the printed form depends on the runtime type of
		// Value.
		builder.Append(Value);
		return true;
	}

	public override int GetHashCode()
	{
		return (base.GetHashCode() * -1521134295 + EqualityComparer<string>.Default.GetHashCode(Name)) * -1521134295 + EqualityComparer<object>.Default.GetHashCode(Value);
	}

	/// <summary>
	/// SetsRequiredMembers lets this copy constructor, used by with-expressions, stand without an
	/// initializer. It copies the Value reference, so a mutable Value is shared between copies.
	/// </summary>
	[SetsRequiredMembers]
	protected SetMtrSetting(SetMtrSetting original) : base(original)
	{
		Name = original.Name;
		Value = original.Value;
	}

	public SetMtrSetting()
	{
	}
}
