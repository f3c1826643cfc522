/*
 * Defines four readable blocking-condition texts: being in a call, a DFU or update running, and
 * battery power.
 */
namespace LensControlService.Interfaces
{
	public static class BlockingReasons
	{
		public const string InCall = "in call";
		public const string DeviceDfuInProgress = "device DFU in progress";
		public const string LensDesktopUpdateInProgress = "Lens Desktop update in progress";
		public const string OnBatteryPower = "on battery power";
	}
}
