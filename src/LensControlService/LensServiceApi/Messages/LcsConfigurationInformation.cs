/*
 * Message record carrying a single string, ConfigurationFlavor, on top of the LensClientApiMessage
 * base. ToString, PrintMembers, GetHashCode and the copy constructor each handle the base first
 * and then the one property, so a new property must be added to all four of them.
 */
using System.Collections.Generic;
using System.Text;

namespace LensControlService.LensServiceApi.Messages;

public record LcsConfigurationInformation : LensClientApiMessage
{
	public string ConfigurationFlavor { get; init; }

	public override string ToString()
	{
		StringBuilder stringBuilder = new StringBuilder();
		stringBuilder.Append("LcsConfigurationInformation");
		stringBuilder.Append(" { ");
		// A true result means members were written, which adds the space before the closing brace.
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
		builder.Append("ConfigurationFlavor = ");
		builder.Append((object?)ConfigurationFlavor);
		return true;
	}

	public override int GetHashCode() => base.GetHashCode() * -1521134295 + EqualityComparer<string>.Default.GetHashCode(ConfigurationFlavor);

	protected LcsConfigurationInformation(LcsConfigurationInformation original) : base(original)
	{
		ConfigurationFlavor = original.ConfigurationFlavor;
	}

	public LcsConfigurationInformation()
	{
		ConfigurationFlavor = string.Empty;
	}
}
