/*
 * Declares cancellable async resolution of a host name or address to IP addresses.
 */
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace LensControlService.Interfaces
{
	public interface IDnsWrapper
	{
		Task<IPAddress[]> GetHostAddressesAsync(string hostNameOrAddress,
			CancellationToken cancellationToken);
	}
}
