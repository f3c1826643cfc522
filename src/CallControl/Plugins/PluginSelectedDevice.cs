/*
 * Immutable record of the device a plugin selected; records compare equal by value.
 */
namespace CallControl.Plugins;

public sealed record PluginSelectedDevice
{
    public Guid PluginId { get; init; }
    public string DeviceName { get; init; }
    public string DeviceId { get; init; }
    public string DevicePath { get; init; }
    public uint DevicePid { get; init; }
}
