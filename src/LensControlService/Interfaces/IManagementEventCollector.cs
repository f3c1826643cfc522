/*
 * Declares a collector that starts with a cancellation token, stops synchronously, and raises
 * EventArrived with ManagementEventArgs.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace LensControlService.Interfaces
{
	public interface IManagementEventCollector
	{
		Task Start(CancellationToken cancellation);
		void Stop();
		event EventHandler<ManagementEventArgs> EventArrived;
	}
}
