using System.Text.Json.Serialization;
using LensControlService.Utilities;
using LensControlService.BraroRa;
using System;

namespace LensControlService.LensServiceApi.Messages.Miscellaneous
{
    /// <summary>
    /// Event for the cloud speed test to report the result of the most recent speed test.
    /// </summary>
    public record CloudSpeedTestResult : LensClientApiMessage
    {
        /// <summary>
        /// End date and time of the last speedtest.
        /// </summary>
        public DateTime EndTime { get; init; }

        /// <summary>
        /// The speed of the test has reached in MB per second.
        /// </summary>
        public double DownloadMbps { get; init; }

        /// <summary>
        /// The speed of the test has reached in MB per second.
        /// </summary>
        public double UploadMbps { get; init; }

        /// <summary>
        /// Average latency in Milliseconds
        /// </summary>
        public int PingLatencyMs { get; init; }

        /// <summary>
        /// Average jitter in milliseconds
        /// </summary>
        public int PingJitterMs { get; init; }

        /// <summary>
        /// Percent of pings that had to be retried as a percent 
        /// </summary>
        public int PingLossPercent { get; init; }
    }
}
