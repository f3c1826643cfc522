/*
 * Defines four constant application-name tokens, one for each known client application kind.
 */
namespace LensControlService.Interfaces.ClientContext
{
	public static class AppName
	{
		public const string Mtr = "MTR_APP";
		public const string Zoom = "ZOOM_APP";
		public const string PcRoom = "PCROOM_APP";
		public const string LensDesktop = "OZ_APP";
	}
}
