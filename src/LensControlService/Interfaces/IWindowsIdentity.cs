/*
 * Declares getting the current WindowsIdentity and a current name string.
 */
using LensControlService.Interfaces.ClientContext;
using System.Security.Principal;

namespace LensControlService.Interfaces
{
	public interface IWindowsIdentity
	{
		string GetCurrentName { get; }
		WindowsIdentity GetCurrent();
	}
}
