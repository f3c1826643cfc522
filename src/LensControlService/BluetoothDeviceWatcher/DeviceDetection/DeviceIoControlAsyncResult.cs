/*
 * Defines an IAsyncResult holder that adds a request id and a byte buffer, and a Win32Exception
 * subtype built from an error code.
 */
using System.ComponentModel;

namespace LensControlService.BluetoothDeviceWatcher.DeviceDetection;

public class DeviceIoControlAsyncResult : IAsyncResult
{
    public bool IsCompleted { get; private set; }
    public WaitHandle? AsyncWaitHandle { get; private set; }
    public object? AsyncState { get; private set; }
    public bool CompletedSynchronously { get; private set; }

    public int RequestId { get; set; }
    /// <summary>
    /// Defaults to an empty array rather than null.
    /// </summary>
    public byte[] Buffer { get; set; } = Array.Empty<byte>();
}


internal class ControlDeviceUnavailable : Win32Exception
{
    public ControlDeviceUnavailable(int code)
        : base(code)
    {
    }
}
