/*
 * Reply to a reset request. The DO_RESET name and response type are defaults, and the payload
 * reports whether the reset succeeded or gives error text.
 */
namespace LensControlService.CloudConnectivity.LensMessaging.DataModel
{
    public record ResetResponseMessage : ILensMessage
    {
        #region ILensMessage interface

        public string Name { get; init; } = "DO_RESET";
        public string Type { get; init; } = "response";
        public string FrameId { get; init; }

        #endregion

        public ResetResponsePayload Payload { get; init; }
    }

    public record ResetResponsePayload
    {
        public bool Success { get; init; }
        public string Error { get; init; }
    }
}
