/*
 * Declares a disposable service controller wrapper: name, start mode and status, listing services
 * as wrappers, start, stop, and waiting for a status with or without a timeout.
 */
using System;
using System.ServiceProcess;

namespace LensControlService.Interfaces
{
	public interface IServiceControllerWrapper : IDisposable
	{
		string ServiceName { get; }
		ServiceStartMode StartType { get; }
		ServiceControllerStatus Status { get; }
		IServiceControllerWrapper[] GetServices();
		void Start();
		void Stop();
		void WaitForStatus(ServiceControllerStatus status);
		void WaitForStatus(ServiceControllerStatus status, TimeSpan timeout);
	}
}
