/*
 * Message record holding a set of network settings: one bool, Status802, and seventeen strings
 * covering connection, DNS, EAP, IPv4, IPv6 and NTP fields. The parameterless constructor starts
 * every string as empty. The copy constructor, PrintMembers and GetHashCode each delegate to the
 * base and then walk the same fields in declaration order, so adding a property means updating all
 * of them.
 */
using System.Collections.Generic;
using System.Text;
using System.Text.Json.Serialization;

namespace LensControlService.LensServiceApi.Messages;

public record NetworkInformation : LensClientApiMessage
{
	/// <summary>
	/// The JSON name begins with digits and contains a dot, which no C# identifier can, so the
	/// attribute maps it onto Status802; renaming the property leaves the JSON name unchanged.
	/// </summary>
	[JsonPropertyName("802.1xStatus")]
	public bool Status802 { get; init; }

	public string ConnectionMode { get; init; }

	public string ConnectionSpeed { get; init; }

	public string ConnectionType { get; init; }

	public string DnsAlternativeAddress { get; init; }

	public string DnsDomain { get; init; }

	public string DnsPrimaryAddress { get; init; }

	public string EapMethod { get; init; }

	public string Ipv4Address { get; init; }

	public string Ipv4AddressSource { get; init; }

	public string Ipv4Gateway { get; init; }

	public string Ipv4Subnet { get; init; }

	public string Ipv4Vlan { get; init; }

	public string Ipv6AddressSource { get; init; }

	public string Ipv6GlobalAddress { get; init; }

	public string Ipv6LinkLocalAddress { get; init; }

	public string Ipv6ULA { get; init; }

	public string NtpServer { get; init; }

	public override string ToString()
	{
		StringBuilder stringBuilder = new StringBuilder();
		stringBuilder.Append("NetworkInformation");
		stringBuilder.Append(" { ");
		// A true result from PrintMembers gives output like "NetworkInformation { Status802 =
		// False, ..., NtpServer = x }", with a space before the brace.
		if (PrintMembers(stringBuilder))
		{
			stringBuilder.Append(' ');
		}

		stringBuilder.Append('}');
		return stringBuilder.ToString();
	}

	protected override bool PrintMembers(StringBuilder builder)
	{
		// A comma separates base members from these only when the base wrote something; otherwise
		// the text starts directly with Status802.
		if (base.PrintMembers(builder))
		{
			builder.Append(", ");
		}
		builder.Append("Status802 = ");
		// bool.ToString yields "True" or "False".
		builder.Append(Status802.ToString());
		builder.Append(", ConnectionMode = ");
		// The cast selects Append(object), which appends nothing for null, so a null string prints
		// as an empty value after the equals sign.
		builder.Append((object?)ConnectionMode);
		builder.Append(", ConnectionSpeed = ");
		builder.Append((object?)ConnectionSpeed);
		builder.Append(", ConnectionType = ");
		builder.Append((object?)ConnectionType);
		builder.Append(", DnsAlternativeAddress = ");
		builder.Append((object?)DnsAlternativeAddress);
		builder.Append(", DnsDomain = ");
		builder.Append((object?)DnsDomain);
		builder.Append(", DnsPrimaryAddress = ");
		builder.Append((object?)DnsPrimaryAddress);
		builder.Append(", EapMethod = ");
		builder.Append((object?)EapMethod);
		builder.Append(", Ipv4Address = ");
		builder.Append((object?)Ipv4Address);
		builder.Append(", Ipv4AddressSource = ");
		builder.Append((object?)Ipv4AddressSource);
		builder.Append(", Ipv4Gateway = ");
		builder.Append((object?)Ipv4Gateway);
		builder.Append(", Ipv4Subnet = ");
		builder.Append((object?)Ipv4Subnet);
		builder.Append(", Ipv4Vlan = ");
		builder.Append((object?)Ipv4Vlan);
		builder.Append(", Ipv6AddressSource = ");
		builder.Append((object?)Ipv6AddressSource);
		builder.Append(", Ipv6GlobalAddress = ");
		builder.Append((object?)Ipv6GlobalAddress);
		builder.Append(", Ipv6LinkLocalAddress = ");
		builder.Append((object?)Ipv6LinkLocalAddress);
		builder.Append(", Ipv6ULA = ");
		builder.Append((object?)Ipv6ULA);
		builder.Append(", NtpServer = ");
		builder.Append((object?)NtpServer);
		return true;
	}

	public override int GetHashCode()
	{
		// Starting from the base hash, each field in turn is folded in as hash = hash *
		// -1521134295 + fieldHash. String hashes come from EqualityComparer<string>.Default, which
		// gives 0 for null, and bool hashes are 1 for true and 0 for false. For example, with a
		// base hash of 0 and Status802 true, the running hash is 1 after the first step and 1 *
		// -1521134295 + hash(ConnectionMode) after the second. Field order matters: swapping two
		// fields changes the result.
		return (((((((((((((((((base.GetHashCode() * -1521134295 + EqualityComparer<bool>.Default.GetHashCode(Status802)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(ConnectionMode)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(ConnectionSpeed)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(ConnectionType)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(DnsAlternativeAddress)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(DnsDomain)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(DnsPrimaryAddress)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(EapMethod)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(Ipv4Address)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(Ipv4AddressSource)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(Ipv4Gateway)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(Ipv4Subnet)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(Ipv4Vlan)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(Ipv6AddressSource)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(Ipv6GlobalAddress)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(Ipv6LinkLocalAddress)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(Ipv6ULA)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(NtpServer);
	}

	/// <summary>
	/// Used by with-expressions; it copies every field, so the copy and the source share the same
	/// string references.
	/// </summary>
	protected NetworkInformation(NetworkInformation original) : base(original)
	{
		Status802 = original.Status802;
		ConnectionMode = original.ConnectionMode;
		ConnectionSpeed = original.ConnectionSpeed;
		ConnectionType = original.ConnectionType;
		DnsAlternativeAddress = original.DnsAlternativeAddress;
		DnsDomain = original.DnsDomain;
		DnsPrimaryAddress = original.DnsPrimaryAddress;
		EapMethod = original.EapMethod;
		Ipv4Address = original.Ipv4Address;
		Ipv4AddressSource = original.Ipv4AddressSource;
		Ipv4Gateway = original.Ipv4Gateway;
		Ipv4Subnet = original.Ipv4Subnet;
		Ipv4Vlan = original.Ipv4Vlan;
		Ipv6AddressSource = original.Ipv6AddressSource;
		Ipv6GlobalAddress = original.Ipv6GlobalAddress;
		Ipv6LinkLocalAddress = original.Ipv6LinkLocalAddress;
		Ipv6ULA = original.Ipv6ULA;
		NtpServer = original.NtpServer;
	}

	public NetworkInformation()
	{
		// Empty strings rather than null mean that a property absent from the JSON keeps the empty
		// default, and ToString and hashing see empty text.
		ConnectionMode = string.Empty;
		ConnectionSpeed = string.Empty;
		ConnectionType = string.Empty;
		DnsAlternativeAddress = string.Empty;
		DnsDomain = string.Empty;
		DnsPrimaryAddress = string.Empty;
		EapMethod = string.Empty;
		Ipv4Address = string.Empty;
		Ipv4AddressSource = string.Empty;
		Ipv4Gateway = string.Empty;
		Ipv4Subnet = string.Empty;
		Ipv4Vlan = string.Empty;
		Ipv6AddressSource = string.Empty;
		Ipv6GlobalAddress = string.Empty;
		Ipv6LinkLocalAddress = string.Empty;
		Ipv6ULA = string.Empty;
		NtpServer = string.Empty;
	}
}
