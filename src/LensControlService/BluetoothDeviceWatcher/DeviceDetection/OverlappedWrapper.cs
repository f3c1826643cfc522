/*
 * Instance wrapper over the static Overlapped.Unpack and Overlapped.Free, reachable through
 * IOverlappedWrapper.
 */
using System.Runtime.InteropServices;
using System.Threading;

namespace LensControlService.BluetoothDeviceWatcher.DeviceDetection
{
	public class OverlappedWrapper : IOverlappedWrapper
	{
		public unsafe Overlapped CallUnpack([In] nint pNativeOverlapped)
		{
			return Overlapped.Unpack((NativeOverlapped*)pNativeOverlapped);
		}

		/// <summary>
		/// After Free, the native pointer is no longer valid.
		/// </summary>
		public unsafe void CallFree([In] nint pNativeOverlapped)
		{
			Overlapped.Free((NativeOverlapped*)pNativeOverlapped);
		}
	}
}
