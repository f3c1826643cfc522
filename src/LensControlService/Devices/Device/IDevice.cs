/*
 * Minimal device contract, an ID plus DeviceData properties, which the attached-device interface
 * extends.
 */
using LensControlService.Utilities;

namespace LensControlService.Devices.Device
{
    public interface IDevice
    {
        string DeviceId { get; }
        DeviceData Properties { get; }
    }
}
