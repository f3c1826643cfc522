/*
 * Wraps the native Windows calls used by the Bluetooth device watcher as IInterop instance
 * methods, each a Call method forwarding to a private DllImport. Where the native signature
 * differs, the wrapper narrows integer widths, reorders arguments or converts byte lengths to
 * character counts. The structs mirror native layouts and put their own size in their first field
 * in their constructors, which the native side checks before filling them. Every import sets
 * SetLastError, so CallGetLastPInvokeError reports the most recent failed call on the same thread
 * and must come right after it.
 */
using System.Runtime.InteropServices;

namespace LensControlService.BluetoothDeviceWatcher.DeviceDetection
{
	/// <summary>
	/// The Windows functions (kernel32, cfgmgr32, bthprops, advapi32 event tracing, setupapi) that the Bluetooth device watcher calls, and their types
	/// </summary>
	public class Interop : IInterop
	{
		/// <summary>
		/// The driver's pair request notification: CTL_CODE(FILE_DEVICE_UNKNOWN, 0x800, METHOD_BUFFERED, FILE_ANY_ACCESS)
		/// </summary>
		public const ulong IOCTL_POLY_DEVICE_PAIR_REQUESTED_NOTIFICATION =
			(0x22u << 16) | ((uint)IoCtlFileAccess.FILE_ANY_ACCESS << 14) | (0x800u << 2) | (uint)IoMethodBuffer.METHOD_BUFFERED;

		/// <summary>
		/// Return codes of the cfgmgr32 calls; CM_Get_Device_Interface_List returns CR_BUFFER_SMALL
		/// when the list has grown since its size was queried, so a caller can query the size again
		/// and retry.
		/// </summary>
		public enum Configret : uint
		{
			CR_SUCCESS = 0x00000000,
			CR_BUFFER_SMALL = 0x0000001A,
		}

		/// <summary>
		/// Values of the action argument of CmNotifyCallback; arrival and removal come from
		/// interface-class filters, and the query-remove and remove values come from device-handle
		/// filters.
		/// </summary>
		public enum CmNotifyAction : uint
		{
			CM_NOTIFY_ACTION_DEVICEINTERFACEARRIVAL = 0,
			CM_NOTIFY_ACTION_DEVICEINTERFACEREMOVAL = 1,
			CM_NOTIFY_ACTION_DEVICEQUERYREMOVE = 2,
			CM_NOTIFY_ACTION_DEVICEQUERYREMOVEFAILED = 3,
			CM_NOTIFY_ACTION_DEVICEREMOVEPENDING = 4,
			CM_NOTIFY_ACTION_DEVICEREMOVECOMPLETE = 5,
		}

		public enum CmNotifyFilterType : uint
		{
			CM_NOTIFY_FILTER_TYPE_DEVICEINTERFACE = 0,
			CM_NOTIFY_FILTER_TYPE_DEVICEHANDLE = 1,
		}

		/// <summary>
		/// PRESENT limits the returned list to interfaces that exist now.
		/// </summary>
		public enum CmGetDeviceInterfaceList : uint
		{
			CM_GET_DEVICE_INTERFACE_LIST_PRESENT = 0,
		}

		/// <summary>
		/// Passed as controlCode to CallEnableTrace, which gives it to EnableTrace as its first
		/// argument.
		/// </summary>
		public enum ProviderEnableActions : uint
		{
			Disable = (uint)EventTraceFlags.EVENT_CONTROL_CODE_DISABLE_PROVIDER,
			Enable = (uint)EventTraceFlags.EVENT_CONTROL_CODE_ENABLE_PROVIDER,
		}

		public enum ControlActions : uint
		{
			Stop = (uint)EventTraceFlags.EVENT_TRACE_CONTROL_STOP,
		}

		public static class Error
		{
			/// <summary>
			/// StartTrace returns this when a session with the same name already exists.
			/// </summary>
			public const uint AlreadyExists = (uint)Win32ErrorCodes.ERROR_ALREADY_EXISTS;
		}

		/// <summary>
		/// Native code keeps only a function pointer to this delegate, so the instance must stay
		/// referenced until CallCmUnregisterNotification returns, or the collector may free it
		/// while callbacks can still arrive.
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		public delegate int CmNotifyCallback(nint hNotify, nint context, CmNotifyAction action, nint eventData, int eventDataSize);

		/// <summary>
		/// CM_NOTIFY_FILTER for a device interface class or a device handle
		/// </summary>
		[StructLayout(LayoutKind.Explicit, Size = 416)]
		public struct CmNotifyFilter
		{
			/// <summary>
			/// The Size attribute and the cbSize stored by both constructors must stay equal,
			/// because the native side checks cbSize against the layout it expects.
			/// </summary>
			[FieldOffset(0)] public uint cbSize;
			[FieldOffset(4)] public uint flags;
			[FieldOffset(8)] public CmNotifyFilterType filterType;
			[FieldOffset(12)] public uint reserved;
			/// <summary>
			/// classGuid and target share offset 16 like the native union; only the member matching
			/// filterType counts, and writing one overwrites the start of the other.
			/// </summary>
			[FieldOffset(16)] public Guid classGuid;
			[FieldOffset(16)] public nint target;

			/// <summary>
			/// Fields left unset stay zero, so flags is 0 and the filter covers only this one
			/// interface class.
			/// </summary>
			public CmNotifyFilter(Guid interfaceClassGuid)
			{
				cbSize = 416;
				filterType = CmNotifyFilterType.CM_NOTIFY_FILTER_TYPE_DEVICEINTERFACE;
				classGuid = interfaceClassGuid;
			}

			/// <summary>
			/// Filters notifications for one open device handle instead of an interface class.
			/// </summary>
			public CmNotifyFilter(nint deviceHandle)
			{
				cbSize = 416;
				filterType = CmNotifyFilterType.CM_NOTIFY_FILTER_TYPE_DEVICEHANDLE;
				target = deviceHandle;
			}
		}

		/// <summary>
		/// The head of CM_NOTIFY_EVENT_DATA
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		public struct CmNotifyEventData
		{
			/// <summary>
			/// Only these two fields are mapped; the union after them starts at offset 8 of
			/// eventData and its length depends on filterType, so readers have to rely on
			/// eventDataSize.
			/// </summary>
			public CmNotifyFilterType filterType;
			public uint reserved;
		}

		[StructLayout(LayoutKind.Sequential)]
		public struct BluetoothFindRadioParams
		{
			public uint dwSize;

			public BluetoothFindRadioParams()
			{
				// This constructor runs only for new BluetoothFindRadioParams();
				// default(BluetoothFindRadioParams) leaves dwSize at 0, and the native call
				// rejects a wrong size.
				dwSize = (uint)Marshal.SizeOf<BluetoothFindRadioParams>();
			}
		}

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		public struct BluetoothDeviceInfo
		{
			public uint dwSize;
			/// <summary>
			/// The six address bytes sit in the low bytes of this value, as the pairing check
			/// builds it from the payload with BitConverter, least significant first.
			/// </summary>
			public ulong address;
			public uint classOfDevice;
			/// <summary>
			/// Each of these is marshaled as a 4-byte Win32 BOOL, not a 1-byte bool.
			/// </summary>
			[MarshalAs(UnmanagedType.Bool)] public bool connected;
			[MarshalAs(UnmanagedType.Bool)] public bool remembered;
			[MarshalAs(UnmanagedType.Bool)] public bool authenticated;
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)] public ushort[] lastSeen;
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)] public ushort[] lastUsed;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 248)] public string name;

			public BluetoothDeviceInfo()
			{
				// As with the radio parameters, default(BluetoothDeviceInfo) skips this and leaves
				// dwSize 0 and the arrays null, which the marshaler cannot copy into their fixed
				// slots.
				dwSize = (uint)Marshal.SizeOf<BluetoothDeviceInfo>();
				lastSeen = new ushort[8];
				lastUsed = new ushort[8];
				name = string.Empty;
			}
		}

		/// <summary>
		/// EVENT_TRACE_PROPERTIES followed by the session name and the log file name
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		public unsafe struct EventTraceProperties
		{
			private const int MaxNameLength = 1024;

			// WNODE_HEADER
			public uint wnodeBufferSize;
			public uint providerId;
			public ulong historicalContext;
			public long timeStamp;
			public Guid guid;
			public uint clientContext;
			public uint flags;

			/// <summary>
			/// From here the layout follows EVENT_TRACE_PROPERTIES after its WNODE_HEADER; order
			/// and widths must match exactly, since the offsets below are taken from the start of
			/// this struct.
			/// </summary>
			public uint bufferSize;
			public uint minimumBuffers;
			public uint maximumBuffers;
			public uint maximumFileSize;
			public uint logFileMode;
			public uint flushTimer;
			public uint enableFlags;
			public int ageLimit;
			public uint numberOfBuffers;
			public uint freeBuffers;
			public uint eventsLost;
			public uint buffersWritten;
			public uint logBuffersLost;
			public uint realTimeBuffersLost;
			public nint loggerThreadId;
			/// <summary>
			/// Byte offsets from the struct start to the two name buffers, which Create fills from
			/// Marshal.OffsetOf so that StartTrace finds the names appended after the native
			/// struct.
			/// </summary>
			public uint logFileNameOffset;
			public uint loggerNameOffset;
			/// <summary>
			/// Inline buffers that start zeroed, so a copied name is always followed by a
			/// terminating zero.
			/// </summary>
			public fixed char loggerName[MaxNameLength];
			public fixed char logFileName[MaxNameLength];

			public static EventTraceProperties Create(string logFile, string sessionName)
			{
				// wnodeBufferSize counts the whole struct including both name buffers, which tells
				// the native side how much memory it may use.
				var properties = new EventTraceProperties
				{
					wnodeBufferSize = (uint)sizeof(EventTraceProperties),
					clientContext = 1, // query performance counter time stamps
					flags = (uint)WnodeFlags.WNODE_FLAG_TRACED_GUID,
					loggerNameOffset = (uint)Marshal.OffsetOf<EventTraceProperties>(nameof(loggerName)),
					logFileNameOffset = (uint)Marshal.OffsetOf<EventTraceProperties>(nameof(logFileName)),
				};
				// At most MaxNameLength - 1 characters are copied: a 2000-character name keeps its
				// first 1023, and index 1023 stays zero as terminator.
				sessionName.AsSpan(0, Math.Min(sessionName.Length, MaxNameLength - 1)).CopyTo(new Span<char>(properties.loggerName, MaxNameLength));
				logFile.AsSpan(0, Math.Min(logFile.Length, MaxNameLength - 1)).CopyTo(new Span<char>(properties.logFileName, MaxNameLength));
				return properties;
			}
		}

		/// <summary>
		/// SP_ORIGINAL_FILE_INFO
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		public struct SpOriginalFileInfo
		{
			public uint cbSize;
			public PathBuffer originalInfName;
			public PathBuffer originalCatalogName;

			/// <summary>
			/// cbSize covers both path buffers; as with the other structs,
			/// default(SpOriginalFileInfo) leaves it 0.
			/// </summary>
			public SpOriginalFileInfo()
			{
				cbSize = (uint)Marshal.SizeOf<SpOriginalFileInfo>();
			}
		}

		/// <summary>
		/// WCHAR[MAX_PATH], read from its first character
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Size = (int)WinDef.MAX_PATH * 2)]
		public struct PathBuffer
		{
			/// <summary>
			/// The one managed field; the rest of the reserved bytes can only be reached through a
			/// reference or pointer to this character.
			/// </summary>
			public char FixedElementField;
		}

		/// <summary>
		/// Memory from Marshal.AllocHGlobal, freed when disposed
		/// </summary>
		public sealed class UnmanagedMemoryHandle : SafeHandle
		{
			/// <summary>
			/// Its handle is zero and therefore invalid, so disposing this shared instance frees
			/// nothing.
			/// </summary>
			public static readonly UnmanagedMemoryHandle Null = new(nint.Zero);

			/// <summary>
			/// ownsHandle is true, so after SetHandle the handle owns the memory and frees it once,
			/// on Dispose or finalization.
			/// </summary>
			public UnmanagedMemoryHandle(nint memory) : base(nint.Zero, true)
			{
				SetHandle(memory);
			}

			public override bool IsInvalid => handle == nint.Zero;

			/// <summary>
			/// SafeHandle calls this only when IsInvalid is false, so FreeHGlobal never receives
			/// zero.
			/// </summary>
			protected override bool ReleaseHandle()
			{
				Marshal.FreeHGlobal(handle);
				return true;
			}
		}

		/// <summary>
		/// Only the low 32 bits of each ulong argument reach the native DWORD parameters.
		/// </summary>
		public nint CallCreateFile(string fileName, ulong dwDesiredAccess, ulong dwShareMode, [In] nint lpSecurityAttributes, ulong dwCreationDisposition, ulong dwFlagsAndAttributes, [In] nint hTemplateFile)
			=> CreateFile(fileName, (uint)dwDesiredAccess, (uint)dwShareMode, lpSecurityAttributes, (uint)dwCreationDisposition, (uint)dwFlagsAndAttributes, hTemplateFile);

		public bool CallCloseHandle(nint hObject) => CloseHandle(hObject);

		public bool CallDeviceIoControl(nint hDevice, ulong dwIoControlCode, [In] nint lpInBuffer, ulong nInBufferSize, byte[] lpOutBuffer, ulong nOutBufferSize, ref int lpBytesReturned, [In] nint lpOverlapped)
			=> DeviceIoControl(hDevice, (uint)dwIoControlCode, lpInBuffer, (uint)nInBufferSize, lpOutBuffer, (uint)nOutBufferSize, ref lpBytesReturned, lpOverlapped);

		public nint CallCreateIoCompletionPort([In] nint fileHandle, [In] nint existingCompletionPort, uint completionKey, uint numberOfConcurrentThreads)
			=> CreateIoCompletionPort(fileHandle, existingCompletionPort, completionKey, numberOfConcurrentThreads);

		public bool CallGetQueuedCompletionStatus([In] nint completionPort, out uint ptrBytesTransferred, out uint ptrCompletionKey, [In] nint lpOverlapped, uint dwMilliseconds)
		{
			// Keys posted through CallPostQueuedCompletionStatus are 32-bit, so narrowing the
			// pointer-sized key back to uint returns them unchanged.
			bool result = GetQueuedCompletionStatus(completionPort, out ptrBytesTransferred, out nuint completionKey, lpOverlapped, dwMilliseconds);
			ptrCompletionKey = (uint)completionKey;
			return result;
		}

		public bool CallPostQueuedCompletionStatus([In] nint completionPort, uint dwNumberOfBytesTransferred, uint dwCompletionKey, [In] nint lpOverlapped)
			=> PostQueuedCompletionStatus(completionPort, dwNumberOfBytesTransferred, dwCompletionKey, lpOverlapped);

		/// <summary>
		/// Reads the error saved after the last SetLastError import on this thread; any P/Invoke in
		/// between replaces it.
		/// </summary>
		public int CallGetLastPInvokeError() => Marshal.GetLastPInvokeError();

		public Configret CallCmRegisterNotification(nint pFilter, nint pContext, [In] CmNotifyCallback pCallback, out nint pNotifyContext)
			=> CM_Register_Notification(pFilter, pContext, pCallback, out pNotifyContext);

		public Configret CallCmUnregisterNotification(nint pContext) => CM_Unregister_Notification(pContext);

		/// <summary>
		/// pulLen counts characters, including the list's final extra terminator, not bytes.
		/// </summary>
		public Configret CallCmGetDeviceInterfaceListSize(out uint pulLen, Guid interfaceClassGuid, string? pDeviceID, CmGetDeviceInterfaceList ulFlags)
			=> CM_Get_Device_Interface_List_Size(out pulLen, ref interfaceClassGuid, pDeviceID, ulFlags);

		/// <summary>
		/// bufferLen is in bytes and the native call wants characters, so a 512-byte buffer is
		/// passed as 256.
		/// </summary>
		public Configret CallCmGetDeviceInterfaceList(Guid interfaceClassGuid, string? pDeviceID, byte[] buffer, uint bufferLen, CmGetDeviceInterfaceList ulFlags)
			=> CM_Get_Device_Interface_List(ref interfaceClassGuid, pDeviceID, buffer, bufferLen / sizeof(char), ulFlags);

		public nint CallBluetoothFindFirstRadio(ref BluetoothFindRadioParams pBtFRp, out nint phRadio) => BluetoothFindFirstRadio(ref pBtFRp, out phRadio);

		public bool CallBluetoothFindRadioClose(nint hFind) => BluetoothFindRadioClose(hFind);

		public uint CallBluetoothGetDeviceInfo(nint hRadio, ref BluetoothDeviceInfo pBtDi) => BluetoothGetDeviceInfo(hRadio, ref pBtDi);

		public uint CallStartTrace(out ulong traceHandle, string instanceName, ref EventTraceProperties properties)
			=> StartTrace(out traceHandle, instanceName, ref properties);

		public ulong CallControlTrace(ulong traceId, string instanceName, ref EventTraceProperties properties, ulong controlCode)
			=> ControlTrace(traceId, instanceName, ref properties, (uint)controlCode);

		/// <summary>
		/// Reorders the arguments to EnableTrace's native order and passes 0 as the enable flags,
		/// so only the level selects events.
		/// </summary>
		public ulong CallEnableTrace(ulong traceHandle, in Guid providerId, uint controlCode, byte level)
			=> EnableTrace(controlCode, 0, level, in providerId, traceHandle);

		/// <summary>
		/// Same byte-to-character conversion as the device interface list: bufferLen 1024 is passed
		/// as 512.
		/// </summary>
		public int CallSetupGetInfFileList(string? dirPath, uint infStyle, byte[] buffer, uint bufferLen, out uint requiredSize)
			=> SetupGetInfFileList(dirPath, infStyle, buffer, bufferLen / sizeof(char), out requiredSize);

		/// <summary>
		/// Here returnBufferSize goes through unchanged, since the native call counts this buffer
		/// in bytes.
		/// </summary>
		public int CallSetupGetInfInformation(string infSpec, uint searchControl, SafeHandle returnBuffer, uint returnBufferSize, out uint requiredSize)
			=> SetupGetInfInformation(infSpec, searchControl, returnBuffer, returnBufferSize, out requiredSize);

		public int CallSetupQueryInfOriginalFileInformation(SafeHandle infInformation, uint infIndex, nint alternatePlatformInfo, SafeHandle originalFileInfo)
			=> SetupQueryInfOriginalFileInformation(infInformation, infIndex, alternatePlatformInfo, originalFileInfo);

		/// <summary>
		/// The explicit W entry points with CharSet.Unicode pass strings as UTF-16 without ANSI
		/// conversion.
		/// </summary>
		[DllImport("kernel32.dll", EntryPoint = "CreateFileW", CharSet = CharSet.Unicode, SetLastError = true)]
		private static extern nint CreateFile(string fileName, uint desiredAccess, uint shareMode, nint securityAttributes, uint creationDisposition, uint flagsAndAttributes, nint templateFile);

		[DllImport("kernel32.dll", SetLastError = true)]
		[return: MarshalAs(UnmanagedType.Bool)]
		private static extern bool CloseHandle(nint handle);

		[DllImport("kernel32.dll", SetLastError = true)]
		[return: MarshalAs(UnmanagedType.Bool)]
		private static extern bool DeviceIoControl(nint device, uint ioControlCode, nint inBuffer, uint inBufferSize, byte[] outBuffer, uint outBufferSize, ref int bytesReturned, nint overlapped);

		[DllImport("kernel32.dll", SetLastError = true)]
		private static extern nint CreateIoCompletionPort(nint fileHandle, nint existingCompletionPort, nuint completionKey, uint numberOfConcurrentThreads);

		[DllImport("kernel32.dll", SetLastError = true)]
		[return: MarshalAs(UnmanagedType.Bool)]
		private static extern bool GetQueuedCompletionStatus(nint completionPort, out uint bytesTransferred, out nuint completionKey, nint overlapped, uint milliseconds);

		[DllImport("kernel32.dll", SetLastError = true)]
		[return: MarshalAs(UnmanagedType.Bool)]
		private static extern bool PostQueuedCompletionStatus(nint completionPort, uint bytesTransferred, nuint completionKey, nint overlapped);

		[DllImport("cfgmgr32.dll", SetLastError = true)]
		private static extern Configret CM_Register_Notification(nint filter, nint context, CmNotifyCallback callback, out nint notifyContext);

		[DllImport("cfgmgr32.dll", SetLastError = true)]
		private static extern Configret CM_Unregister_Notification(nint notifyContext);

		[DllImport("cfgmgr32.dll", EntryPoint = "CM_Get_Device_Interface_List_SizeW", CharSet = CharSet.Unicode, SetLastError = true)]
		private static extern Configret CM_Get_Device_Interface_List_Size(out uint length, ref Guid interfaceClassGuid, string? deviceId, CmGetDeviceInterfaceList flags);

		[DllImport("cfgmgr32.dll", EntryPoint = "CM_Get_Device_Interface_ListW", CharSet = CharSet.Unicode, SetLastError = true)]
		private static extern Configret CM_Get_Device_Interface_List(ref Guid interfaceClassGuid, string? deviceId, byte[] buffer, uint bufferLength, CmGetDeviceInterfaceList flags);

		/// <summary>
		/// The Bluetooth functions are exported from bthprops.cpl.
		/// </summary>
		[DllImport("bthprops.cpl", SetLastError = true)]
		private static extern nint BluetoothFindFirstRadio(ref BluetoothFindRadioParams findParams, out nint radio);

		[DllImport("bthprops.cpl", SetLastError = true)]
		[return: MarshalAs(UnmanagedType.Bool)]
		private static extern bool BluetoothFindRadioClose(nint find);

		[DllImport("bthprops.cpl", SetLastError = true)]
		private static extern uint BluetoothGetDeviceInfo(nint radio, ref BluetoothDeviceInfo deviceInfo);

		[DllImport("advapi32.dll", EntryPoint = "StartTraceW", CharSet = CharSet.Unicode, SetLastError = true)]
		private static extern uint StartTrace(out ulong traceHandle, string instanceName, ref EventTraceProperties properties);

		[DllImport("advapi32.dll", EntryPoint = "ControlTraceW", CharSet = CharSet.Unicode, SetLastError = true)]
		private static extern uint ControlTrace(ulong traceHandle, string instanceName, ref EventTraceProperties properties, uint controlCode);

		/// <summary>
		/// EnableTrace takes no strings, so it has no W entry point.
		/// </summary>
		[DllImport("advapi32.dll", SetLastError = true)]
		private static extern uint EnableTrace(uint enable, uint enableFlag, uint enableLevel, in Guid controlGuid, ulong traceHandle);

		[DllImport("setupapi.dll", EntryPoint = "SetupGetInfFileListW", CharSet = CharSet.Unicode, SetLastError = true)]
		private static extern int SetupGetInfFileList(string? directoryPath, uint infStyle, byte[]? returnBuffer, uint returnBufferSize, out uint requiredSize);

		[DllImport("setupapi.dll", EntryPoint = "SetupGetInfInformationW", CharSet = CharSet.Unicode, SetLastError = true)]
		private static extern int SetupGetInfInformation(string infSpec, uint searchControl, SafeHandle returnBuffer, uint returnBufferSize, out uint requiredSize);

		[DllImport("setupapi.dll", EntryPoint = "SetupQueryInfOriginalFileInformationW", CharSet = CharSet.Unicode, SetLastError = true)]
		private static extern int SetupQueryInfOriginalFileInformation(SafeHandle infInformation, uint infIndex, nint alternatePlatformInfo, SafeHandle originalFileInfo);
	}
}
