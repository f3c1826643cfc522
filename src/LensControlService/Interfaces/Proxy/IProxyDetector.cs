/*
 * Declares a single Detect call with no inputs and no result.
 */
namespace LensControlService.Interfaces.Proxy
{
	public interface IProxyDetector
	{
		void Detect();
	}
}
