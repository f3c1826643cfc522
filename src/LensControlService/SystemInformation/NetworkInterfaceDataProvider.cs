/*
 * Turns the active physical network interfaces reported by INetwork into per-interface report
 * records, and picks one private IPv4 address for the host. GetNetworkInterfaceData combines each
 * interface's IP properties with host-wide IP global properties and writes the "NA" marker
 * wherever a value is missing. GetPrivateIPv4Address looks only at the first active interface and
 * reports both a failure and no match as an empty string.
 */
using LensControlService.CloudConnectivity.LensMessaging.DataModel;
using LensControlService.Interfaces;
using Microsoft.Extensions.Logging;
using System.Net.NetworkInformation;

namespace LensControlService.SystemInformation;

public class NetworkInterfaceDataProvider : INetworkInterfaceDataProvider
{
    /// <summary>
    /// Placeholder for any field the interface does not expose; Ipv4Vlan, EapMethod and NtpServer
    /// always get it.
    /// </summary>
    private const string NotAvailable = "NA";

    private readonly INetwork network;
    private readonly ILogger<NetworkInterfaceDataProvider> logger;

    public NetworkInterfaceDataProvider(INetwork network, ILoggerFactory loggerFactory)
    {
        this.network = network;
        logger = loggerFactory.CreateLogger<NetworkInterfaceDataProvider>();
    }

    /// <summary>
    /// Returns a deferred Select query: the global properties are read once here, but the
    /// per-interface lambda runs, and calls GetIPProperties again, each time the caller enumerates
    /// the result.
    /// </summary>
    public IEnumerable<NetworkInfoInterfaceData> GetNetworkInterfaceData()
    {
        IEnumerable<NetworkInterface> networkInterfaces = network.GetActivePhysicalInterfaces();
        IPGlobalProperties ipGlobal = IPGlobalProperties.GetIPGlobalProperties();

        return networkInterfaces.Select(networkInterface =>
        {
            IPInterfaceProperties p = networkInterface.GetIPProperties();

            // Only the first gateway is reported, and it goes into Ipv4Gateway whatever its
            // address family.
            GatewayIPAddressInformation? gateway = p.GatewayAddresses.FirstOrDefault();
            var ipv4Address = network.GetIpV4Address(p.UnicastAddresses);
            // A source is looked up only when an address was found; a missing address and a null
            // source both give NA.
            var ipv4Source = ipv4Address != null ? network.GetIpV4AddressSource(ipv4Address) ?? NotAvailable : NotAvailable;
            var ipv6Address = network.GetIpV6Address(p.UnicastAddresses);
            var ipv6Source = ipv6Address != null ? network.GetIpV6AddressSource(ipv6Address) ?? NotAvailable : NotAvailable;
            // Link-local and unique-local addresses are picked from all IPv6 unicast addresses,
            // independently of the address chosen by GetIpV6Address.
            IEnumerable<UnicastIPAddressInformation> ipv6Addresses = p.UnicastAddresses.Where(a => a.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6);
            UnicastIPAddressInformation? ipv6LinkLocalAddress = ipv6Addresses.FirstOrDefault(a => a.Address.IsIPv6LinkLocal);
            UnicastIPAddressInformation? ipv6UniqueLocalAddress = ipv6Addresses.FirstOrDefault(a => a.Address.IsIPv6UniqueLocal);

            var dnsPrimary = p.DnsAddresses.FirstOrDefault();
            // DNS servers beyond the second are ignored; with zero or one server the alternative
            // becomes NA.
            var dnsAlternative = p.DnsAddresses.Count > 1 ? p.DnsAddresses[1] : null;

            // Speed is divided by one million with integer division, so 1000000000 gives "1000
            // Mbps" and 1500000 gives "1 Mbps", while -1 becomes NA; Status802 is true only for
            // Wireless80211 interfaces.
            return new NetworkInfoInterfaceData
            {
                ConnectionMode = networkInterface.IsReceiveOnly ? "simplex" : "full - duplex",
                ConnectionSpeed = networkInterface.Speed == -1 ? NotAvailable : $"{networkInterface.Speed / 1000000} Mbps",
                ConnectionType = $"{networkInterface.NetworkInterfaceType}",
                DnsPrimaryAddress = dnsPrimary != null ? $"{dnsPrimary}" : NotAvailable,
                DnsAlternativeAddress = dnsAlternative != null ? $"{dnsAlternative}" : NotAvailable,
                DnsDomain = ipGlobal.DomainName,
                Ipv4AddressSource = ipv4Source,
                Ipv4Address = ipv4Address != null ? $"{ipv4Address.Address}" : NotAvailable,
                Ipv4Gateway = gateway != null ? $"{gateway.Address}" : NotAvailable,
                Ipv4Subnet = ipv4Address?.IPv4Mask != null ? $"{ipv4Address.IPv4Mask}" : NotAvailable,
                Ipv4Vlan = NotAvailable,
                Ipv6AddressSource = ipv6Source,
                Ipv6GlobalAddress = ipv6Address != null ? $"{ipv6Address.Address}" : NotAvailable,
                Ipv6LinkLocalAddress = ipv6LinkLocalAddress != null ? $"{ipv6LinkLocalAddress.Address}" : NotAvailable,
                Ipv6ULA = ipv6UniqueLocalAddress != null ? $"{ipv6UniqueLocalAddress.Address}" : NotAvailable,
                Status802 = networkInterface.NetworkInterfaceType == NetworkInterfaceType.Wireless80211,
                EapMethod = NotAvailable,
                NtpServer = NotAvailable
            };
        });
    }

    /// <summary>
    /// Takes only the first active physical interface and returns its first IPv4 unicast address
    /// whose prefix came from DHCP or manual configuration, so addresses with any other prefix
    /// origin are skipped; no interface or no match gives an empty string.
    /// </summary>
    public string GetPrivateIPv4Address()
    {
        try
        {
            var address = network.GetActivePhysicalInterfaces()?
                    .FirstOrDefault()?
                    .GetIPProperties()
                    .UnicastAddresses.FirstOrDefault(a =>
                        (a.PrefixOrigin == PrefixOrigin.Dhcp || a.PrefixOrigin == PrefixOrigin.Manual) &&
                        a.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork);

            return address is not null ? $"{address.Address}" : string.Empty;
        }
        catch (Exception ex)
        {
            // Any failure while reading interfaces is logged and ends in the same empty string as
            // no match.
            logger.LogError(ex, "Failed to get system IP address");
        }

        return string.Empty;
    }
}
