/*
 * Message record with no properties of its own, so its text and hash come entirely from
 * LensClientApiMessage.
 */
using System.Text;

namespace LensControlService.LensServiceApi.Messages;

public record SimulateSnapshotConsentRequest : LensClientApiMessage
{
	public override string ToString()
	{
		StringBuilder stringBuilder = new StringBuilder();
		stringBuilder.Append("SimulateSnapshotConsentRequest");
		stringBuilder.Append(" { ");
		if (PrintMembers(stringBuilder))
		{
			stringBuilder.Append(' ');
		}

		stringBuilder.Append('}');
		return stringBuilder.ToString();
	}

	/// <summary>
	/// If the base writes no members, this returns false and ToString prints
	/// "SimulateSnapshotConsentRequest { }" without an extra space.
	/// </summary>
	protected override bool PrintMembers(StringBuilder builder) => base.PrintMembers(builder);

	public override int GetHashCode() => base.GetHashCode();

	protected SimulateSnapshotConsentRequest(SimulateSnapshotConsentRequest original) : base(original)
	{
	}

	public SimulateSnapshotConsentRequest()
	{
	}
}
