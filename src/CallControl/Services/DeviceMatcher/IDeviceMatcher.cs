using CallControl.Plugins;
using CallControl.Utilities;
using LensControlService.LensServiceApi.Messages;

namespace CallControl.Services.DeviceMatcher
{
    /// <summary>
    /// Service responsible for matching LCS devices with system audio devices.
    /// </summary>
    public interface IDeviceMatcher
    {
        /// <summary>
        /// Match LCS device by device name or device ID
        /// </summary>
        /// <param name="deviceName">Device name to search for</param>
        /// <param name="deviceId">Device ID to search for</param>
        /// <param name="connectionType">Connection type filter (All = no filter)</param>
        /// <returns>Result containing matched LCS device or error message</returns>
        Result<Device, string> MatchLcsDeviceByNameOrId(
            string deviceName,
            string deviceId,
            SupportedDeviceConnectionType connectionType = SupportedDeviceConnectionType.All);

        /// <summary>
        /// Match LCS device by connection type only (picks first match)
        /// </summary>
        /// <param name="connectionType">Connection type to match</param>
        /// <returns>Result containing matched LCS device or error message</returns>
        Result<Device, string> MatchLcsDeviceByConnectionType(SupportedDeviceConnectionType connectionType);

        /// <summary>
        /// Match LCS device by system audio device
        /// </summary>
        /// <param name="systemDevice">System audio device to match</param>
        /// <returns>Result containing matched LCS device or error message</returns>
        Result<Device, string> MatchLcsDeviceBySystemDevice(IDevice systemDevice);

        /// <summary>
        /// Match system audio device by device ID or name
        /// </summary>
        /// <param name="deviceId">Device ID to search for</param>
        /// <param name="deviceName">Device name to search for</param>
        /// <returns>Result containing matched system device or error message</returns>
        Result<IDevice, string> MatchSystemDeviceByIdOrName(string deviceId, string deviceName);

        /// <summary>
        /// Match system audio device by LCS device
        /// </summary>
        /// <param name="lcsDevice">LCS device to match</param>
        /// <returns>Result containing matched system device or error message</returns>
        Result<IDevice, string> MatchSystemDeviceByLcsDevice(Device lcsDevice);
    }
}
