/*
 * Reports Success and Version, plus a settable State that starts at Waiting.
 */
using LensControlService.Utilities;

namespace LensControlService.Devices.Device;

public class DeviceManagedDFUStatus
{
    public bool Success { get; init; }

    public DeviceDFUState State { get; set; } = DeviceDFUState.Waiting;

    public string Version { get; init; } = string.Empty;
}
