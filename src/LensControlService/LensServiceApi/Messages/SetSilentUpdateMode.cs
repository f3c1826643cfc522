/*
 * Message record with two flags, SilentAppUpdate and SilentDevicesUpdate, both false unless set in
 * an initializer or by deserialization. Its members handle the base record first and then the
 * flags in declaration order.
 */
using System.Collections.Generic;
using System.Text;

namespace LensControlService.LensServiceApi.Messages;

public record SetSilentUpdateMode : LensClientApiMessage
{
	public bool SilentAppUpdate { get; init; }

	public bool SilentDevicesUpdate { get; init; }

	public override string ToString()
	{
		StringBuilder stringBuilder = new StringBuilder();
		stringBuilder.Append("SetSilentUpdateMode");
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
		builder.Append("SilentAppUpdate = ");
		builder.Append(SilentAppUpdate.ToString());
		builder.Append(", SilentDevicesUpdate = ");
		builder.Append(SilentDevicesUpdate.ToString());
		return true;
	}

	public override int GetHashCode()
	{
		// Example with base hash h, SilentAppUpdate true and SilentDevicesUpdate false: (h *
		// -1521134295 + 1) * -1521134295 + 0. In an unchecked context, overflow wraps.
		return (base.GetHashCode() * -1521134295 + EqualityComparer<bool>.Default.GetHashCode(SilentAppUpdate)) * -1521134295 + EqualityComparer<bool>.Default.GetHashCode(SilentDevicesUpdate);
	}

	protected SetSilentUpdateMode(SetSilentUpdateMode original) : base(original)
	{
		SilentAppUpdate = original.SilentAppUpdate;
		SilentDevicesUpdate = original.SilentDevicesUpdate;
	}

	public SetSilentUpdateMode()
	{
	}
}
