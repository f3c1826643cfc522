/*
 * Declares a cancellable delay for a given TimeSpan.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace LensControlService.Interfaces
{
	public interface ITaskHelper
	{
		Task Delay(TimeSpan delay, CancellationToken cancellationToken);
	}
}
