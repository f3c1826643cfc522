/*
 * Declares process lookup by name or id. The lookup that returns a Process array is marked
 * obsolete in favour of the one that returns an IProcess array.
 */
using System;
using System.Diagnostics;

namespace LensControlService.Interfaces
{
	public interface IStaticProcess
	{
		[Obsolete("This method is obsolete, because it's not mockable in tests, please use GetMockableProcessesByName")]
		Process[] GetProcessesByName(string name);
		public IProcess[] GetMockableProcessesByName(string name);
		IProcess GetProcessById(int processId);
	}
}
