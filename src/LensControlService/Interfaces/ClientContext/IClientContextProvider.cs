/*
 * Exposes the running client's Context value, identifying strings, product version and flags for
 * room, desktop and device inclusion.
 */
namespace LensControlService.Interfaces.ClientContext
{
	public interface IClientContextProvider
	{
		Context Context { get; }
		string ProxyAgent { get; }
		string AppName { get; }
		string Pid { get; }
		string Family { get; }
		string ProductVersion { get; }
		bool IsRoom { get; }
		bool IsLensDesktop { get; }
		bool IncludeAllDevices { get; }
	}
}
