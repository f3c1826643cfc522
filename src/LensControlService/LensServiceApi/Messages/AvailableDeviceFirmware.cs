/*
 * Record message carrying a device's identifier and firmware list, both fixed at creation, plus a
 * newest-version string that stays settable afterward.
 */
using System.Collections.Generic;
using LensControlService.JsonMessageClient;
using LensControlService.LensServiceApi.Messages;

namespace LensControlService.LensServiceApi.Messages
{
    public record AvailableDeviceFirmware : LensClientApiMessage
    {
        #region Init-only Properties
        public string DeviceId { get; init; } = string.Empty;
        /// <summary>
        /// Record equality compares this list by reference, not by its contents.
        /// </summary>
        public List<Firmware> FirmwareList { get; init; } = [];
        #endregion // Init-only Properties

        #region Properties
        public string NewestFirmwareVersion { get; set; } = string.Empty;
        #endregion // Properties
    }
}
