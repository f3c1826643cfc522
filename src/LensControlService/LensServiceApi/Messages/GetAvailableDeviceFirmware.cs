/*
 * Record message requesting available firmware for one device identifier, deriving from
 * JsonMessage directly.
 */
using LensControlService.JsonMessageClient;

namespace LensControlService.LensServiceApi.Messages
{
    public record GetAvailableDeviceFirmware : JsonMessage
    {
        #region Init-only Properties
        public string DeviceId { get; init; } = string.Empty;
        #endregion // Init-only Properties
    }
}
