/*
 * Exposes the native PolyBus library's exported functions to managed code through the IPolyBusDll
 * interface. Each private extern declares one export with its marshalling, and each public method
 * forwards its arguments unchanged to that extern and returns its result untouched, so callers can
 * depend on the interface and substitute it. The result type is an alias for ValnenexBusDllResult,
 * so both libraries share one set of codes. The IntPtr that poly_bus_request writes into response
 * has the type that poly_bus_get_utf8 and poly_bus_free take, and the context written by
 * poly_initialize_context_ex2 is what poly_cleanup_context takes.
 */
using System.Runtime.InteropServices;
using System.Text;
using LensControlService.DeviceLibraries.ValnenexBus.Dll;
using PolyBusDllResult = LensControlService.DeviceLibraries.ValnenexBus.Dll.ValnenexBusDllResult;

namespace LensControlService.DeviceLibraries.PolyBus.Dll;

/// <summary>
/// Implementation of PolyBus dll interface
/// </summary>
class PolyBusDll : IPolyBusDll
{
    /// <summary>
    /// Every DllImport below names this constant, so the library location is changed in one place;
    /// it is a relative path, resolved by the runtime's native library probing.
    /// </summary>
    const string LibraryName = "clockwork/PolyBus.dll";
    /// <summary>
    /// The byte array is blittable, so the runtime pins it and passes its address; whatever the
    /// native code writes into it is visible in jsBuffer after the call, and return_bytes is passed
    /// by reference so the native side can write back into it.
    /// </summary>
    [DllImport(LibraryName, EntryPoint = "poly_bus_get_devices")]
    private static extern PolyBusDllResult poly_bus_get_devices_(byte[] jsBuffer, uint json_buffer_size, ref uint return_bytes, int Flags);

    /// <summary>
    /// A delegate marshalled as a function pointer is only kept alive for the duration of the call,
    /// so the caller must hold a reference to it for as long as it stays registered, or the garbage
    /// collector can reclaim it while native code still calls it.
    /// </summary>
    [DllImport(LibraryName, EntryPoint = "poly_bus_register_notification_callback")]
    private static extern PolyBusDllResult poly_bus_register_notification_callback_([MarshalAs(UnmanagedType.FunctionPtr)] BusDeviceNotificationCallback Notification);

    [DllImport(LibraryName, EntryPoint = "poly_bus_unregister_notification_callback")]
    private static extern PolyBusDllResult poly_bus_unregister_notification_callback_([MarshalAs(UnmanagedType.FunctionPtr)] BusDeviceNotificationCallback Notification);

    [DllImport(LibraryName, EntryPoint = "poly_bus_request", CallingConvention = CallingConvention.Cdecl)]
    private static extern PolyBusDllResult poly_bus_request_(byte[] request, ref IntPtr response);

    [DllImport(LibraryName, EntryPoint = "poly_bus_get_utf8", CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr poly_bus_get_utf8_(IntPtr response);

    [DllImport(LibraryName, EntryPoint = "poly_bus_free", CallingConvention = CallingConvention.Cdecl)]
    private static extern PolyBusDllResult poly_bus_free_(IntPtr response);

    [DllImport(LibraryName, EntryPoint = "poly_initialize_context_ex2", CallingConvention = CallingConvention.Cdecl)]
    private static extern PolyBusDllResult poly_initialize_context_ex2_(ref IntPtr apiNativeContext, uint flags, byte[] filterData);

    [DllImport(LibraryName, EntryPoint = "poly_cleanup_context", CallingConvention = CallingConvention.Cdecl)]
    private static extern PolyBusDllResult poly_cleanup_context_(IntPtr apiNativeContext);

    [DllImport(LibraryName, EntryPoint = "get_logging_level", CallingConvention = CallingConvention.Cdecl)]
    private static extern PolyBusDllResult get_logging_level_(ref int logLevel);

    [DllImport(LibraryName, EntryPoint = "set_logging_level", CallingConvention = CallingConvention.Cdecl)]
    private static extern PolyBusDllResult set_logging_level_(ref int logLevel);

    [DllImport(LibraryName, EntryPoint = "get_log_output_path", CallingConvention = CallingConvention.Cdecl)]
    private static extern PolyBusDllResult get_log_output_path_(StringBuilder logPath);

    [DllImport(LibraryName, EntryPoint = "set_log_output_path", CallingConvention = CallingConvention.Cdecl)]
    private static extern PolyBusDllResult set_log_output_path_(StringBuilder logPath);

    /// <inheritdoc/>
    public PolyBusDllResult poly_bus_get_devices(byte[] jsBuffer, uint json_buffer_size, ref uint return_bytes, int Flags)
    {
        return poly_bus_get_devices_(jsBuffer, json_buffer_size, ref return_bytes, Flags);
    }

    /// <inheritdoc/>
    public PolyBusDllResult poly_bus_register_notification_callback(BusDeviceNotificationCallback Notification)
    {
        return poly_bus_register_notification_callback_(Notification);
    }

    /// <inheritdoc/>
    public PolyBusDllResult poly_bus_unregister_notification_callback(BusDeviceNotificationCallback Notification)
    {
        return poly_bus_unregister_notification_callback_(Notification);
    }

    /// <inheritdoc/>
    public PolyBusDllResult poly_bus_request(byte[] request, ref IntPtr response)
    {
        return poly_bus_request_(request, ref response);
    }

    /// <inheritdoc/>
    public string poly_bus_get_utf8(IntPtr response)
    {
        // PtrToStringUTF8 yields null when the pointer is zero; the fallback turns that into an
        // empty string, so callers never receive null from this method.
        return Marshal.PtrToStringUTF8(poly_bus_get_utf8_(response)) ?? string.Empty;
    }

    /// <inheritdoc/>
    public PolyBusDllResult poly_bus_free(IntPtr response)
    {
        return poly_bus_free_(response);
    }

    /// <inheritdoc/>
    public PolyBusDllResult poly_initialize_context_ex2(ref IntPtr apiNativeContext, uint flags, byte[] filterData)
    {
        return poly_initialize_context_ex2_(ref apiNativeContext, flags, filterData);
    }

    /// <inheritdoc/>
    public PolyBusDllResult poly_cleanup_context(IntPtr apiNativeContext)
    {
        return poly_cleanup_context_(apiNativeContext);
    }

    /// <inheritdoc/>
    public PolyBusDllResult get_logging_level(ref int logLevel)
    {
        return get_logging_level_(ref logLevel);
    }

    /// <inheritdoc/>
    public PolyBusDllResult set_logging_level(ref int logLevel)
    {
        return set_logging_level_(ref logLevel);
    }

    /// <inheritdoc/>
    public PolyBusDllResult get_log_output_path(StringBuilder logPath)
    {
        return get_log_output_path_(logPath);
    }

    /// <inheritdoc/>
    public PolyBusDllResult set_log_output_path(StringBuilder logPath)
    {
        return set_log_output_path_(logPath);
    }

}
