/*
 * Declares a cdecl callback that unmanaged code can invoke, passing AudioResponseData by
 * reference.
 */
using System.Runtime.InteropServices;

namespace CallControl.Plugin.Zoom;

[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public delegate void AudioCallBack(
  ref AudioResponseData audioData
);
