/*
 * INetwork implementation that filters interfaces the same way as MacNetwork. Its address picks
 * are limited to DHCP- or manually-assigned prefixes, and it reports the prefix origin as the
 * address source.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace LensControlService.Utilities.Networking
{
	public class WindowsNetwork : Interfaces.INetwork
	{
		public IEnumerable<NetworkInterface> GetActivePhysicalInterfaces()
		{
			return NetworkInterface.GetAllNetworkInterfaces().Where(i =>
				i.OperationalStatus == OperationalStatus.Up &&
				i.NetworkInterfaceType != NetworkInterfaceType.Loopback &&
				i.NetworkInterfaceType != NetworkInterfaceType.Tunnel &&
				!i.Description.ToLower().Contains("virtual")
			);
		}

		public Task<IPAddress[]> GetHostAddressesAsync(string hostNameOrAddress, CancellationToken cancellationToken = default)
		{
			return Dns.GetHostAddressesAsync(hostNameOrAddress, cancellationToken);
		}
		public UnicastIPAddressInformation? GetIpV4Address(UnicastIPAddressInformationCollection addresses)
		{
			// Addresses with other origins, such as WellKnown or RouterAdvertisement, are skipped,
			// and null is returned when nothing matches.
			return addresses.FirstOrDefault(a => (a.PrefixOrigin == PrefixOrigin.Dhcp || a.PrefixOrigin == PrefixOrigin.Manual) && a.Address.AddressFamily == AddressFamily.InterNetwork);
		}

		public string? GetIpV4AddressSource(UnicastIPAddressInformation address)
		{
			// Returns the enum name, for example "Dhcp" or "Manual" for addresses chosen by the
			// pickers above.
			return address.PrefixOrigin.ToString();
		}

		public UnicastIPAddressInformation? GetIpV6Address(UnicastIPAddressInformationCollection addresses)
		{
			// Applies the same origin filter to IPv6, so router-advertised addresses are not
			// chosen.
			return addresses.FirstOrDefault(a => (a.PrefixOrigin == PrefixOrigin.Dhcp || a.PrefixOrigin == PrefixOrigin.Manual) && a.Address.AddressFamily == AddressFamily.InterNetworkV6);
		}

		public string? GetIpV6AddressSource(UnicastIPAddressInformation address)
		{
			return address.PrefixOrigin.ToString();
		}
	}
}
