/*
 * Resolves a host name or address to its IP addresses by passing the call and token straight to
 * Dns.GetHostAddressesAsync.
 */
using LensControlService.Interfaces;
using System.Net;

namespace LensControlService.Utilities.Wrappers {
    public class DnsWrapper : IDnsWrapper {
        public Task<IPAddress[]> GetHostAddressesAsync(string hostNameOrAddress, CancellationToken cancellationToken) {
            return Dns.GetHostAddressesAsync(hostNameOrAddress, cancellationToken);
        }
    }
}
