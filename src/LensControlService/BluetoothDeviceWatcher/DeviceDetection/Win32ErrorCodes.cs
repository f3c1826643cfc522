/*
 * Win32 error codes checked after native calls.
 */
namespace LensControlService.BluetoothDeviceWatcher.DeviceDetection
{
	public enum Win32ErrorCodes : ulong
	{
		ERROR_SUCCESS = 0,
		/// <summary>
		/// Overlapped request accepted; completes later.
		/// </summary>
		ERROR_IO_PENDING = 997,
		ERROR_ALREADY_EXISTS = 183,
		ERROR_MORE_DATA = 0xEA,
	}
}
