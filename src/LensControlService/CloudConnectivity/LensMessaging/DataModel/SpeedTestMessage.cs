/*
 * Telemetry message for speed test results. Each instance gets a fresh random frame id unless an
 * initializer supplies one.
 */
namespace LensControlService.CloudConnectivity.LensMessaging.DataModel
{
    public record SpeedTestMessage : ILensMessage
    {
        #region ILensMessage interface

        public string Name { get; init; } = "LENS_APP";
        public string FrameId { get; init; }  = Guid.NewGuid().ToString();
        public string Type { get; init; } = "telemetry";

        #endregion

        public string AppName { get; init; }

        public SpeedTestPayload Payload { get; init; }
    }
}
