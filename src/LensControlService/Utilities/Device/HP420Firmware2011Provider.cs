namespace LensControlService.Utilities.Device
{
    /// <summary>
    /// Provides hardcoded firmware information for HP420 cameras with firmware version 2011.
    /// </summary>
    public static class HP420Firmware2011Provider
    {
        private const string Hp420Pid = "794a";
        private const string FirmwareVersion2011 = "2011";

        /// <summary>
        /// Checks if the device is an HP420 camera with firmware version 2011.
        /// </summary>
        /// <param name="deviceData">The device data to check.</param>
        /// <returns>True if this is an HP420 camera with firmware 2011, false otherwise.</returns>
        public static bool IsHp420CameraWithFirmware2011(DeviceData deviceData)
        {
            // Ordinal, case-sensitive comparison, so a Pid of "794A" or a version of "2011.0" does
            // not match.
            return deviceData.Pid == Hp420Pid && deviceData.FirmwareVersion == FirmwareVersion2011;
        }

        /// <summary>
        /// Creates corrected firmware info for HP420 camera with firmware 2011.
        /// This replaces the version with the correct hardcoded value.
        /// </summary>
        /// <param name="firmwareInfo">The original firmware info.</param>
        /// <returns>Corrected firmware info with hardcoded version.</returns>
        public static SteppedFirmwareInfo GetFirmwareInfoForHp420CameraWithFirmware2011(SteppedFirmwareInfo firmwareInfo)
        {
            // Builds a new object and leaves the input unchanged. Only Id, ReleaseNotes and Url
            // carry over, and everything else takes the parameterless-constructor defaults.
            return new SteppedFirmwareInfo
            {
                Id = firmwareInfo.Id,
                ReleaseNotes = firmwareInfo.ReleaseNotes,
                Url = firmwareInfo.Url,
                Version = FirmwareVersion2011
            };
        }
    }
}
