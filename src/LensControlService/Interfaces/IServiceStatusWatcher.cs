/*
 * Declares a cancellable async run, a Stop, and a status-changed event that carries a string.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace LensControlService.Interfaces
{
	public interface IServiceStatusWatcher
	{
		event Action<string> ServiceStatusChanged;
		Task RunAsync(CancellationToken cancellationToken);

		void Stop();
	}
}
