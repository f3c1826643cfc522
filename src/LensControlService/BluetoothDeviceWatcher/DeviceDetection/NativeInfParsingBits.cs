/*
 * Setup API constants for the INF lookup in the LowerFilters watchdog.
 */
namespace LensControlService.BluetoothDeviceWatcher.DeviceDetection
{
	public enum InfStyle : uint
	{
		INF_STYLE_NONE = 0x00000000,
		INF_STYLE_OLDNT = 0x00000001, // Windows NT 3.51 or 4.0 INF
		/// <summary>
		/// The watchdog lists installed INF files with this style.
		/// </summary>
		INF_STYLE_WIN4 = 0x00000002, // Windows 95 INF
	}

	public enum SearchControl : uint
	{
		INFINFO_INF_SPEC_IS_HINF = 0x00000001,
		INFINFO_INF_NAME_IS_ABSOLUTE = 0x00000002,
		/// <summary>
		/// The watchdog reads each listed INF's information with this search mode.
		/// </summary>
		INFINFO_DEFAULT_SEARCH = 0x00000003,
		INFINFO_REVERSE_DEFAULT_SEARCH = 0x00000004,
		INFINFO_INF_PATH_LIST_SEARCH = 0x00000005,
	}

	public enum WinDef : uint
	{
		MAX_PATH = 260,
	}
}
