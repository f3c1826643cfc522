/*
 * An event record carrying collected network details, with one NetworkInterfaceData per interface.
 * Every detail is set when the record is created and stays fixed afterwards.
 */
using LensControlService.Utilities;
namespace LensControlService.Events;
public record NetworkInformationCollected : IEvent
{
    /// <summary>
    /// Defaults to an empty collection, so a reader can enumerate it without a null check when the
    /// creator sets no interfaces.
    /// </summary>
    public IEnumerable<NetworkInterfaceData> Interfaces { get; init; } = [];
}

public record NetworkInterfaceData
{
    public bool Status802 { get; init; }
    /// <summary>
    /// Each text field defaults to an empty string, so an unset detail reads as empty text rather
    /// than null.
    /// </summary>
    public string ConnectionMode { get; init; } = string.Empty;
    public string ConnectionSpeed { get; init; } = string.Empty;
    public string ConnectionType { get; init; } = string.Empty;
    public string DnsAlternativeAddress { get; init; } = string.Empty;
    public string DnsDomain { get; init; } = string.Empty;
    public string DnsPrimaryAddress { get; init; } = string.Empty;
    public string EapMethod { get; init; } = string.Empty;
    public string Ipv4Address { get; init; } = string.Empty;
    public string Ipv4AddressSource { get; init; } = string.Empty;
    public string Ipv4Gateway { get; init; } = string.Empty;
    public string Ipv4Subnet { get; init; } = string.Empty;
    public string Ipv4Vlan { get; init; } = string.Empty;
    public string Ipv6AddressSource { get; init; } = string.Empty;
    public string Ipv6GlobalAddress { get; init; } = string.Empty;
    public string Ipv6LinkLocalAddress { get; init; } = string.Empty;
    public string Ipv6ULA { get; init; } = string.Empty;
    public string NtpServer { get; init; } = string.Empty;
}
