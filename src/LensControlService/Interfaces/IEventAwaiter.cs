using System.Threading;
using System.Threading.Tasks;

namespace LensControlService.Interfaces
{
	/// <summary>
	/// There is no timeout parameter of its own, so the timeout that yields false comes with data.
	/// </summary>
	public interface IEventAwaiter
	{
		/// <summary>
		/// Method aimed to wait for the event to happen.
		/// </summary>
		/// <param name="data">Awaiter configuration with the event to listen on</param>
		/// <param name="cancellationToken">Event has been signaled</param>
		/// <returns>
		/// Event has been signaled - true
		/// Event timed out - false
		/// </returns>
		Task<bool> AwaitForEventAsync(AwaitForEventData data, CancellationToken cancellationToken);
	}
}
