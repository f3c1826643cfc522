using System;

namespace LensControlService.Interfaces
{
	/// <summary>
	/// Abstraction of System.Management ManagementEventWatcher class
	/// </summary>
	public interface IManagementEventWatcher : IDisposable
	{
		event EventHandler<ManagementEventArgs> EventArrived;

		/// <summary>
		/// Both are synchronous here, unlike the collector, whose Start is awaited.
		/// </summary>
		void Start();
		void Stop();
	}
}
