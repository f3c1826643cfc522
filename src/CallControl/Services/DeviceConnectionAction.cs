/*
 * Value returned by IDeviceConnectionRegistry register and unregister calls to tell the caller
 * which device action follows.
 */
namespace CallControl.Services
{
    public enum DeviceConnectionAction
    {
        None,
        Connect,
        Disconnect
    }
}
