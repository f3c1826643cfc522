/*
 * Exposes a single LegacyDeviceId string.
 */
namespace LensControlService.Interfaces
{
	public interface IMacLegacyRepository
	{
		string LegacyDeviceId { get; }
	}
}
