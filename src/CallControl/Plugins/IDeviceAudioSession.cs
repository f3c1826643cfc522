/*
 * One audio session on a device: its state and owning process id.
 */
namespace CallControl.Plugins
{
    public interface IDeviceAudioSession
    {
        DeviceAudioSessionState State { get; }
        /// <summary>
        /// GetProcessID is a property, not a method.
        /// </summary>
        uint GetProcessID { get; }
    }
}
