using System.Runtime.InteropServices;
using System.Threading;

namespace LensControlService.BluetoothDeviceWatcher.DeviceDetection
{
	/// <summary>
	/// Exposes the static Overlapped.Unpack and Overlapped.Free as instance members that take nint,
	/// so callers need neither pointer types nor an unsafe context.
	/// </summary>
	public interface IOverlappedWrapper
	{
		/// <summary>
		/// Inherited from unsafe static Overlapped method Unpack.
		/// Converts the specified unmanaged native Overlapped structure to an Overlapped structure.
		/// </summary>
		/// <param name="pNativeOverlapped">A pointer to an unmanaged native Overlapped.</param>
		/// <returns>An Overlapped that represents the specified native structure.</returns>
		Overlapped CallUnpack([In] nint pNativeOverlapped);

		/// <summary>
		/// Inherited from static class Overlapped method Free.
		/// Frees the unmanaged memory associated with the specified unmanaged native Overlapped structure.
		/// </summary>
		/// <param name="pNativeOverlapped">A pointer to the unmanaged native NativeOverlapped.</param>
		void CallFree([In] nint pNativeOverlapped);
	}
}
