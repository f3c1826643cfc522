namespace LensControlService.Utilities.Device
{
    /// <summary>
    /// Provides hardcoded firmware information for HP960 cameras with firmware version 821.
    /// </summary>
    public static class HP960Firmware821Provider
    {
        private const string Hp960Pid = "760";
        private const string FirmwareVersion821 = "821";

        /// <summary>
        /// Checks if the device is an HP960 camera with firmware version 821.
        /// </summary>
        /// <param name="deviceData">The device data to check.</param>
        /// <returns>True if this is an HP960 camera with firmware 821, false otherwise.</returns>
        public static bool IsHp960CameraWithFirmware821(DeviceData deviceData)
        {
            // Ordinal, case-sensitive comparison, so a Pid of "0760" or a version of "821.0" does
            // not match.
            return deviceData.Pid == Hp960Pid && deviceData.FirmwareVersion == FirmwareVersion821;
        }

        /// <summary>
        /// Creates corrected firmware info for HP960 camera with firmware 821.
        /// This replaces the version with the correct hardcoded value.
        /// </summary>
        /// <param name="firmwareInfo">The original firmware info.</param>
        /// <returns>Corrected firmware info with hardcoded version.</returns>
        public static SteppedFirmwareInfo GetFirmwareInfoForHp960CameraWithFirmware821(SteppedFirmwareInfo firmwareInfo)
        {
            // Builds a new object and leaves the input unchanged. Only Id, ReleaseNotes and Url
            // carry over, and everything else takes the parameterless-constructor defaults.
            return new SteppedFirmwareInfo
            {
                Id = firmwareInfo.Id,
                ReleaseNotes = firmwareInfo.ReleaseNotes,
                Url = firmwareInfo.Url,
                Version = FirmwareVersion821
            };
        }
    }
}
