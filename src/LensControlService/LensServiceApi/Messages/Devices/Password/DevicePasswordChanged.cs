using System.Text.Json.Serialization;

namespace LensControlService.LensServiceApi.Messages.Devices.Password
{
    /// <summary>
    /// Device password changed event message
    /// </summary>
    /// <seealso cref="LensControlService.LensServiceApi.Messages.LensClientApiMessage" />
    public record DevicePasswordChanged : LensClientApiMessage
    {
        /// <summary>
        /// Gets the device identifier.
        /// </summary>
        /// <value>
        /// The device identifier.
        /// </value>
        [JsonRequired]
        public string DeviceId { get; init; } = string.Empty;
        /// <summary>
        /// Gets the state.
        /// </summary>
        /// <value>
        /// The state.
        /// </value>
        [JsonRequired]
        public bool Status { get; init; } = false;

        /// <summary>
        /// Gets the error desc.
        /// </summary>
        /// <value>
        /// The error desc.
        /// </value>
        [JsonRequired]
        public string ErrorDesc { get; init; } = string.Empty;
    }
}
