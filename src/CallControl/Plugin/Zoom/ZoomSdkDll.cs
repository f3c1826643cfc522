/*
 * Wraps the native Zoom client SDK library behind IZoomSdkDll. Each public method forwards its
 * arguments straight to one P/Invoke entry point using the Cdecl calling convention and returns
 * the native result unchanged. The class keeps no state. Because callers depend on the interface,
 * another IZoomSdkDll implementation can replace the native library. The runtime loads the DLL on
 * the first call into it, so a missing library only surfaces then, as DllNotFoundException.
 */
using System.Runtime.InteropServices;

namespace CallControl.Plugin.Zoom
{
    public class ZoomSdkDll : IZoomSdkDll
    {
        /// <summary>
        /// The runtime resolves this name through the normal DLL search order when an import is
        /// first called.
        /// </summary>
        private const string LibraryName = "ZoomClientSdk.dll";

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "GetSDKAvailableFeatures")]
        private static extern long Native_GetSDKAvailableFeatures();

        /// <summary>
        /// Passed by ref so the native side can fill in the caller's struct.
        /// </summary>
        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "GetZoomClientVersion")]
        private static extern ZoomSdkErrorCode Native_GetZoomClientVersion(ref ZoomClientVersion zoomClientVersion);

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "DestroySdkChannel")]
        private static extern ZoomSdkErrorCode Native_DestroySdkChannel();

        /// <summary>
        /// A bool return is marshaled by default as a 4-byte Win32 BOOL.
        /// </summary>
        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "RegisterMsg")]
        private static extern bool Native_RegisterMsg(long features);

        /// <summary>
        /// The delegate is marshaled as a native function pointer. The runtime does not keep it
        /// alive on behalf of native code, so the caller must hold a reference for as long as the
        /// callback stays registered.
        /// </summary>
        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "SetAudioCallBack")]
        private static extern ZoomSdkErrorCode Native_SetAudioCallBack([MarshalAs(UnmanagedType.FunctionPtr)] AudioCallBack pfnAudioFunc);

        /// <summary>
        /// The command struct is passed by value, so changes made on the native side do not reach
        /// the caller.
        /// </summary>
        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "SetAudioCmd")]
        private static extern ZoomSdkErrorCode Native_SetAudioCmd(ZoomAudioCmdData cmd);

        /// <summary>
        /// Each string is passed as a null-terminated UTF-16 pointer that is valid only for the
        /// duration of the call.
        /// </summary>
        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "SetAudioDevice")]
        private static extern bool Native_SetAudioDevice([MarshalAs(UnmanagedType.LPWStr)] string deviceName, [MarshalAs(UnmanagedType.LPWStr)] string usb_vid, [MarshalAs(UnmanagedType.LPWStr)] string usb_pid);

        /// <summary>
        /// Same as SetAudioDevice, with an additional device GUID argument.
        /// </summary>
        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "SetAudioDeviceV2")]
        private static extern bool Native_SetAudioDeviceV2([MarshalAs(UnmanagedType.LPWStr)] string deviceName, [MarshalAs(UnmanagedType.LPWStr)] string deviceGUID, [MarshalAs(UnmanagedType.LPWStr)] string usb_vid, [MarshalAs(UnmanagedType.LPWStr)] string usb_pid);

        public ZoomSdkErrorCode SetAudioCallBack(AudioCallBack pfnAudioFunc)
        {
            return Native_SetAudioCallBack(pfnAudioFunc);
        }

        public ZoomSdkErrorCode GetZoomClientVersion(ref ZoomClientVersion zoomClientVersion)
        {
            return Native_GetZoomClientVersion(ref zoomClientVersion);
        }

        public long GetSDKAvailableFeatures()
        {
            return Native_GetSDKAvailableFeatures();
        }

        public bool RegisterMsg(long zoomFeatures)
        {
            return Native_RegisterMsg(zoomFeatures);
        }

        public bool SetAudioDevice(string deviceName, string usb_vid, string usb_pid)
        {
            return Native_SetAudioDevice(deviceName, usb_vid, usb_pid);
        }

        public bool SetAudioDeviceV2(string deviceName, string deviceGUID, string usb_vid, string usb_pid)
        {
            return Native_SetAudioDeviceV2(deviceName, deviceGUID, usb_vid, usb_pid);
        }

        public ZoomSdkErrorCode SetAudioCmd(ZoomAudioCmdData cmd)
        {
            return Native_SetAudioCmd(cmd);
        }

        public ZoomSdkErrorCode DestroySdkChannel()
        {
            return Native_DestroySdkChannel();
        }
    }
}
