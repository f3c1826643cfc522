/*
 * Win32 constants for opening a device with CreateFile and sending DeviceIoControl requests, named
 * as in the Windows headers.
 */
namespace LensControlService.BluetoothDeviceWatcher.DeviceDetection
{
	internal enum IoCtlFileAccess : uint
	{
		FILE_ANY_ACCESS = 0x00000000,
	}

	internal enum IoMethodBuffer : uint
	{
		/// <summary>
		/// An IOCTL code carries one of these in its low two bits.
		/// </summary>
		METHOD_BUFFERED = 0x00000000,
		METHOD_IN_DIRECT = 0x00000001,
		METHOD_OUT_DIRECT = 0x00000002,
		METHOD_NEITHER = 0x00000003
	}

	internal enum GenericAccessRights : ulong
	{
		/// <summary>
		/// Single-bit rights; combine them with bitwise OR for read and write access.
		/// </summary>
		GENERIC_READ = 0x80000000,
		GENERIC_WRITE = 0x40000000,
		GENERIC_EXECUTE = 0x20000000,
		GENERIC_ALL = 0x10000000,
	}

	internal enum FileConstants : ulong
	{
		CREATE_NEW = 1,
		CREATE_ALWAYS = 2,
		OPEN_EXISTING = 3,
		OPEN_ALWAYS = 4,
		TRUNCATE_EXISTING = 5,
	}

	internal enum FileDirAccessRights : ulong
	{
		FILE_SHARE_READ = 0x00000001,
		FILE_SHARE_WRITE = 0x00000002,
	}

	internal enum FileCreationFlags : ulong
	{
		/// <summary>
		/// Opens the handle for asynchronous I/O, whose completions can be collected through an I/O
		/// completion port.
		/// </summary>
		FILE_FLAG_OVERLAPPED = 0x40000000,
	}
}
