/*
 * Defines constant product-identifier strings, with separate desktop values for Windows, Windows
 * on Arm and macOS.
 */
namespace LensControlService.Interfaces.ClientContext
{
	public static class Pid
	{
		public const string Mtr = "MTR";
		public const string Zoom = "Zoom";
		public const string LensDesktopWindows = "lens-desktop-windows";
		public const string LensDesktopWindowsArm = "lens-desktop-windows-arm";
		public const string LensDesktopMac = "lens-desktop-mac";
	}
}
