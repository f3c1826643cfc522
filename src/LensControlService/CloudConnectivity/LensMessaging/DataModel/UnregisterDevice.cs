/*
 * Unregister request whose payload carries the device id. Each instance gets a new random frame id
 * by default.
 */
namespace LensControlService.CloudConnectivity.LensMessaging.DataModel
{
    public record UnregisterDeviceRequest : ILensMessage
    {
        #region ILensMessage interface

        public string Name { get; init; } = "unregister-device";

        public string FrameId { get; init; } = Guid.NewGuid().ToString();

        public string Type { get; init; } = "request";

        #endregion

        /// <summary>
        /// Can be set after construction, unlike the init-only members above.
        /// </summary>
        public PayloadSchema Payload { get; set; }

        public class PayloadSchema
        {
            public string DeviceId { get; set; }
        }
    }
}
