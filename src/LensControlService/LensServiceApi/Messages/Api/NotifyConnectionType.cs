using System.Text.Json.Serialization;
using LensControlService.Utilities;

namespace LensControlService.LensServiceApi.Messages.Api
{



    /// <summary>
    /// Describes Bluetooth, USB, or Virtual state.
    /// </summary>
    /// <seealso cref="LensControlService.LensServiceApi.Messages.DeviceResponse" />
    public record ConnectionDetails
    {
        /// <summary>
        /// <see cref="DeviceConnection"/>
        /// </summary>
        [JsonRequired]
        public DeviceConnection Type { get; init; }


        /// <summary>
        /// Describes which UC for Microsoft Clients or SDK version (WDK/WSDK)
        /// Handles monitoring of the device.
        /// </summary>
        [JsonRequired]
        public string HandledBy { get; init; } = string.Empty;
    }
}
