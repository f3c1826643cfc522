/*
 * Holds a connection's type, bitrate and version. Bitrate is 0 when unset.
 */
namespace LensControlService.CloudConnectivity.LensMessaging.DataModel
{
    public record DeviceConnectionStats
    {
        public string? Type { get; init; }
        public double Bitrate { get; init; }
        public string? Version { get; init; }
    }

}
