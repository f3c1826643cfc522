/*
 * Declares the managed face of the native bus library: a UTF-8 notification callback type, bit
 * flags for context initialisation, and an interface whose methods return ValnenexBusDllResult
 * codes. A request writes a native handle into a ref argument, and the get_utf8 and free methods
 * each take such a handle.
 */
using System.Runtime.InteropServices;
using LensControlService.Utilities.Logging;
using Microsoft.Extensions.Logging;
using System.Text;

namespace LensControlService.DeviceLibraries.ValnenexBus.Dll
{
	/// <summary>
	/// The callback uses Cdecl with the message marshalled as UTF-8, and a delegate passed for
	/// registration must stay referenced while registered so the garbage collector does not reclaim
	/// it.
	/// </summary>
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	public delegate void BusDeviceNotificationCallback([MarshalAs(UnmanagedType.LPUTF8Str)] string message);

	/// <summary>
	/// Flags combine with |, so DisableLegacyConnections | DisableTC10Connection is 3, and
	/// ModuleListFilterInclude is 256.
	/// </summary>
	[Flags]
	public enum ValnenexBusInitializeContextExFlags : uint
	{
		None = 0,
		DisableLegacyConnections = 1 << 0, // A.K.A. Native
		DisableTC10Connection = 1 << 1,
		DisableDisplayConnection = 1 << 2,
		ModuleListFilterInclude = 1 << 8
	}

	public interface IPolyBusDll
	{
		ValnenexBusDllResult poly_bus_get_devices(byte[] jsBuffer, uint json_buffer_size, ref uint return_bytes, int Flags);
		ValnenexBusDllResult poly_bus_register_notification_callback(BusDeviceNotificationCallback Notification);
		ValnenexBusDllResult poly_bus_unregister_notification_callback(BusDeviceNotificationCallback Notification);
		ValnenexBusDllResult poly_bus_request(byte[] request, ref nint response);
		string poly_bus_get_utf8(nint response);
		ValnenexBusDllResult poly_bus_free(nint response);
		ValnenexBusDllResult poly_initialize_context_ex2(ref nint apiNativeContext, uint flags, byte[] filterData);
		ValnenexBusDllResult poly_cleanup_context(nint apiNativeContext);
		ValnenexBusDllResult get_logging_level(ref int logLevel);
		ValnenexBusDllResult set_logging_level(ref int logLevel);
		ValnenexBusDllResult get_log_output_path(StringBuilder logPath);
		ValnenexBusDllResult set_log_output_path(StringBuilder logPath);
	}
}
