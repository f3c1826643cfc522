/*
 * Declares a disposable searcher whose Get returns management objects.
 */
using System;
using System.Collections.Generic;

namespace LensControlService.Interfaces
{
	public interface IManagementObjectSearcher : IDisposable
	{
		IEnumerable<IManagementObject> Get();
	}
}
