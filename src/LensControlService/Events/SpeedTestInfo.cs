/*
 * An event carrying a speed test's throughput and ping results.
 */
using LensControlService.Utilities;

namespace LensControlService.Events;

public record SpeedTestInfo : IEvent
{
    /// <summary>
    /// Defaults to the local clock time at creation when no end time is supplied.
    /// </summary>
    public DateTime EndTime { get; init; } = DateTime.Now;
    public double DownloadMbps { get; init; }
    public double UploadMbps { get; init; }
    public int PingLatencyMs { get; init; }
    public int PingJitterMs { get; init; }
    public int PingLossPercent { get; init; }
}
