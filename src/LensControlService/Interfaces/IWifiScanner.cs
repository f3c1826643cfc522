/*
 * Declares a Wi-Fi scan that reports a single boolean result.
 */
namespace LensControlService.Interfaces
{
	public interface IWifiScanner
	{
		bool ScanForAvailableWifi();
	}
}
