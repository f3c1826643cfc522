using System.Text.Json.Serialization;

namespace LensControlService.LensServiceApi.Messages.Dfu
{
    /// <summary>
    /// Silent update settings for the application and devices.
    /// </summary>
    public record SilentUpdateMode : LensClientApiMessage
    {

        /// <summary>
        /// Whether Application should be updated silently.
        /// </summary>
        [JsonRequired]
        public bool SilentAppUpdate { get; init; }

        /// <summary>
        /// Whether devices should be updated silently.
        /// </summary>
        [JsonRequired]
        public bool SilentDevicesUpdate { get; init; }
    }
}
