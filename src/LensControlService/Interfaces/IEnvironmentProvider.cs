/*
 * Exposes two string values, Application and Lens.
 */
namespace LensControlService.Interfaces
{
	public interface IEnvironmentProvider
	{
		string Application { get; }
		string Lens { get; }
	}
}
