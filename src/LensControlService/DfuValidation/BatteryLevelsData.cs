using System.Collections.Concurrent;

namespace LensControlService.DfuValidation;

/// <summary>
/// Caches bool flags that determine if the device battery levels are acceptable.
/// </summary>
public record BatteryLevelsData()
{
    /// <summary>
    /// A with-copy of this record shares these dictionaries, because record copies are shallow.
    /// </summary>
    public ConcurrentDictionary<string, bool> DeviceSBatteryLevelAcceptable { get; init; } = new();
    public ConcurrentDictionary<string, bool> DeviceLEBatteryLevelAcceptable { get; init; } = new();
    public ConcurrentDictionary<string, bool> DeviceREBatteryLevelAcceptable { get; init; } = new();
}
