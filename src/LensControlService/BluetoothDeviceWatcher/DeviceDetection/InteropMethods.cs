using System.Runtime.InteropServices;

namespace LensControlService.BluetoothDeviceWatcher.DeviceDetection
{
	/// <summary>
	/// Every native call the device-detection code makes goes through this interface, so it can be
	/// replaced as a whole. Handles and pointers travel as nint, and several native DWORD
	/// parameters are declared ulong here. The Call* wrappers of BOOL-returning functions report
	/// failure as false or zero. CallGetLastPInvokeError must be read straight after the failing
	/// call on the same thread, because any later p/invoke that records an error overwrites the
	/// stored value.
	/// </summary>
	public interface IInterop
	{
		/// <summary>
		/// Implementation of native CreateFile function
		/// </summary>
		/// <param name="fileName">The name of the file or device to be created or opened.</param>
		/// <param name="dwDesiredAccess">The requested access to the file or device, which can be summarized as read, write, both or neither zero).</param>
		/// <param name="dwShareMode">The requested sharing mode of the file or device, which can be read, write, both, delete, all of these or none (refer to the following table).</param>
		/// <param name="lpSecurityAttributes">Specifies additional parameters that allow working with child processes.</param>
		/// <param name="dwCreationDisposition">An action to take on a file or device that exists or does not exist.</param>
		/// <param name="dwFlagsAndAttributes">The file attributes and flags.</param>
		/// <param name="hTemplateFile">A valid handle to a template file with the GENERIC_READ access right.</param>
		nint CallCreateFile(string fileName,
							  ulong dwDesiredAccess,
							  ulong dwShareMode,
							  [In] nint lpSecurityAttributes,
							  ulong dwCreationDisposition,
							  ulong dwFlagsAndAttributes,
							  [In] nint hTemplateFile);

		/// <summary>
		/// Implementation of native CloseHandle function
		/// </summary>
		/// <param name="hObject">A valid handle to an open object</param>
		bool CallCloseHandle(nint hObject);

		/// <summary>
		/// Implementation of native DeviceIoControl function
		/// </summary>
		/// <param name="hDevice">A handle to the device on which the operation is to be performed.</param>
		/// <param name="dwIoControlCode">The control code for the operation. This value identifies the specific operation to be performed and the type of device on which to perform it.</param>
		/// <param name="lpInBuffer">A pointer to the input buffer that contains the data required to perform the operation.</param>
		/// <param name="nInBufferSize">The size of the buffer pointed to by the lpInBuffer parameter, in bytes</param>
		/// <param name="lpOutBuffer">A pointer to the output buffer ..</param>
		/// <param name="nOutBufferSize">The size of the buffer pointed to by the lpOutBuffer parameter, in bytes.</param>
		/// <param name="lpBytesReturned">A pointer to a variable that receives the size of the data stored in the output buffer, in bytes.</param>
		/// <param name="lpOverlapped">A pointer to an OVERLAPPED structure.</param>
		bool CallDeviceIoControl(nint hDevice,
								   ulong dwIoControlCode,
								   [In] nint lpInBuffer,
								   ulong nInBufferSize,
								   byte[] lpOutBuffer,
								   ulong nOutBufferSize,
								   ref int lpBytesReturned,
								   [In] nint lpOverlapped);

		/// <summary>
		/// Implementation of native CreateIoCompletionPort function
		/// </summary>
		/// <param name="fileHandle">An open file handle or INVALID_HANDLE_VALUE.</param>
		/// <param name="existingCompletionPort">A handle to an existing I/O completion port or NULL</param>
		/// <param name="completionKey">The per-file completion key for I/O completion packets from all I/O operations that occur on fileHandle.</param>
		/// <param name="numberOfConcurrentThreads">The maximum number of threads that the operating system can allow to concurrently process I/O completion packets for the I/O completion port</param>
		/// <returns>If the function succeeds, the return value is the handle to an I/O completion port; otherwise, the return value is NULL. To get extended error information, call GetLastError.</returns>
		nint CallCreateIoCompletionPort([In] nint fileHandle,
											  [In] nint existingCompletionPort,
											  uint completionKey,
											  uint numberOfConcurrentThreads);

		/// <summary>
		/// Implementation of native GetQueuedCompletionStatus function
		/// </summary>
		/// <param name="completionPort">A handle to the completion port</param>
		/// <param name="ptrBytesTransferred">A pointer to a variable that receives the number of bytes transferred during an I/O operation that has completed.</param>
		/// <param name="ptrCompletionKey"></param>
		/// <param name="lpOverlapped"></param>
		/// <param name="dwMilliseconds">The number of milliseconds that the caller is willing to wait for a completion packet to appear at the completion port.</param>
		bool CallGetQueuedCompletionStatus([In] nint completionPort,
										   out uint ptrBytesTransferred,
										   out uint ptrCompletionKey,
										   [In] nint lpOverlapped,
										   uint dwMilliseconds);

		/// <summary>
		/// Implementation of native PostQueuedCompletionStatus function
		/// </summary>
		/// <param name="completionPort">A handle to an I/O completion port to which the I/O completion packet is to be posted.</param>
		/// <param name="dwNumberOfBytesTransferred">The value to be returned through the lpNumberOfBytesTransferred parameter of the GetQueuedCompletionStatus function.</param>
		/// <param name="dwCompletionKey">The value to be returned through the lpCompletionKey parameter of the GetQueuedCompletionStatus function.</param>
		/// <param name="lpOverlapped">The value to be returned through the lpOverlapped parameter of the GetQueuedCompletionStatus function.</param>
		bool CallPostQueuedCompletionStatus([In] nint completionPort,
											   uint dwNumberOfBytesTransferred,
											   uint dwCompletionKey,
											   [In] nint lpOverlapped);

		/// <summary>
		/// Wrapper for "Marshal.GetLastPInvokeError" which can only be called once by the application to retrieve the last error stored in a global static variable by the most recent p/invoke call.
		/// </summary>
		/// <returns>error represented by an int</returns>
		int CallGetLastPInvokeError();

		/// <summary>
		/// Implementation of native CmRegisterNotification function
		/// </summary>
		/// <param name="pFilter"></param>
		/// <param name="pContext"></param>
		/// <param name="pCallback"></param>
		/// <param name="pNotifyContext"></param>
		Interop.Configret CallCmRegisterNotification(nint pFilter,
											 nint pContext,
											 [In] Interop.CmNotifyCallback pCallback,
											 out nint pNotifyContext);

		/// <summary>
		/// Implementation of native CmUnregisterNotification function
		/// </summary>
		/// <param name="pContext"></param>
		Interop.Configret CallCmUnregisterNotification(nint pContext);

		/// <summary>
		/// Implementation of native CmGetDeviceInterfaceListSize function
		/// </summary>
		/// <param name="pulLen"></param>
		/// <param name="interfaceClassGuid"></param>
		/// <param name="pDeviceID"></param>
		/// <param name="ulFlags"></param>
		Interop.Configret CallCmGetDeviceInterfaceListSize(out uint pulLen,
												   Guid interfaceClassGuid,
												   string? pDeviceID,
												   Interop.CmGetDeviceInterfaceList ulFlags);

		/// <summary>
		/// Implementation of native CmGetDeviceInterfaceList function
		/// </summary>
		/// <param name="interfaceClassGuid"></param>
		/// <param name="pDeviceID"></param>
		/// <param name="buffer"></param>
		/// <param name="bufferLen"></param>
		/// <param name="ulFlags"></param>
		Interop.Configret CallCmGetDeviceInterfaceList(Guid interfaceClassGuid,
											   string? pDeviceID,
											   byte[] buffer,
											   uint bufferLen,
											   Interop.CmGetDeviceInterfaceList ulFlags);

		/// <summary>
		/// Implementation of native BluetoothFindFirstRadio function
		/// </summary>
		/// <param name="pBtFRp"></param>
		/// <param name="phRadio"></param>
		nint CallBluetoothFindFirstRadio(ref Interop.BluetoothFindRadioParams pBtFRp,
											  out nint phRadio);

		/// <summary>
		/// Implementation of native BluetoothFindRadioClose function
		/// </summary>
		/// <param name="hFind">A handle to an enumeration Bluetooth Find interface</param>
		bool CallBluetoothFindRadioClose(nint hFind);

		/// <summary>
		/// Implementation of native BluetoothGetDeviceInfo function
		/// </summary>
		/// <param name="pBtDi"></param>
		/// <param name="hRadio"></param>
		uint CallBluetoothGetDeviceInfo(nint hRadio, ref Interop.BluetoothDeviceInfo pBtDi);

		/// <summary>
		/// Implementation of native StartTrace function
		/// </summary>
		/// <param name="traceHandle">Receives the trace session handle</param>
		/// <param name="instanceName">A unique name that identifies the session</param>
		/// <param name="properties">A properties-structure that contains detailed information about the session</param>
		uint CallStartTrace(out ulong traceHandle, string instanceName, ref Interop.EventTraceProperties properties);

		/// <summary>
		/// Implementation of native ControlTrace function
		/// </summary>
		/// <param name="traceId">An trace session handle (numerical or as 64 bit value)</param>
		/// <param name="instanceName">A unique name that identifies the session</param>
		/// <param name="properties">A properties-structure that contains detailed information about the session</param>
		/// <param name="controlCode">A code argument from EventTraceControl</param>
		ulong CallControlTrace(ulong traceId, string instanceName, ref Interop.EventTraceProperties properties, ulong controlCode);

		/// <summary>
		/// Implementation of native EnableTrace function
		/// </summary>
		/// <param name="traceHandle">The handle for an existing logger from StartTrace or OpenTrace</param>
		/// <param name="providerId">The provider ID or group ID and provider ID of the provider to be enabled or disabled</param>
		/// <param name="controlCode">A control code that enables or disables a trace provider</param>
		/// <param name="level">The trace level that enables or disables the specified provider</param>
		ulong CallEnableTrace(ulong traceHandle, in Guid providerId, uint controlCode, byte level);
		/// <summary>
		/// Two-call pattern: a first call with a null buffer and zero length reports the needed
		/// size through requiredSize. That size is in characters, not bytes, so the caller
		/// allocates requiredSize * 2 bytes; for example, 120 characters need 240 bytes. A null
		/// dirPath searches the system INF directory. The buffer receives UTF-16 file names
		/// separated by NUL characters, with an extra NUL at the end. The native BOOL comes back as
		/// int, nonzero on success.
		/// </summary>
		int CallSetupGetInfFileList(string? dirPath, uint infStyle, byte[] buffer, uint bufferLen, out uint requiredSize);
		/// <summary>
		/// Same two-call pattern as the file list: pass a null handle with returnBufferSize 0 to
		/// learn the needed size, here in bytes. Then call again with a buffer of exactly that
		/// size. The filled buffer is the input that CallSetupQueryInfOriginalFileInformation
		/// expects. searchControl takes a SearchControl value. The native BOOL comes back as int,
		/// nonzero on success.
		/// </summary>
		int CallSetupGetInfInformation(string infSpec,
									   uint searchControl,
									   SafeHandle returnBuffer,
									   uint returnBufferSize,
									   out uint requiredSize);
		/// <summary>
		/// infInformation must be a buffer filled by CallSetupGetInfInformation. infIndex 0 selects
		/// the first INF described in it. A zero alternatePlatformInfo queries for the current
		/// platform. originalFileInfo must point to an SP_ORIGINAL_FILE_INFO whose cbSize is
		/// already written, because the native side checks it before filling in the names.
		/// </summary>
		int CallSetupQueryInfOriginalFileInformation(SafeHandle infInformation,
													 uint infIndex,
													 nint alternatePlatformInfo,
													 SafeHandle originalFileInfo);
	}
}
