/*
 * Contract for mapping device data to the executor file that handles it, with a separate lookup
 * for stuck devices and a support check.
 */
using LensControlService.Utilities;

namespace LensControlService.Executors;

public interface IDfuSupportedDevicesHelper
{
    ExecutorData QueryDfuExecutorFileNameForDevice(DeviceData deviceData);
    ExecutorData QueryDfuExecutorFileNameForStuckDfuDevice(DeviceData deviceData);
    bool IsDeviceSupportedByExecutors(DeviceData deviceData);
}
