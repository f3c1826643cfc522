using LensControlService.DeviceLibraries;
using LensControlService.Devices.Device;
using LensControlService.Devices.Settings.SettingConfigInheritanceBases;
using LensControlService.BraroRa;

namespace LensControlService.Devices.Settings
{
    /// <summary>
    /// SettingConfig to the device setting Transparency Mode which is type Bool
    /// </summary>
    /// <param name="settingName">name of the setting</param>
    /// <param name="deviceOperations">device operation for the setting</param>
    internal class TransparencyModeBoolSettingConfig(string settingName, IDeviceOperations deviceOperations)
        : AncTransparencySettingsConfigBase(settingName, deviceOperations, "Transparency Mode Active")
    {
        /// <summary>
        /// Gets current TransparencyMode setting value from device.
        /// </summary>
        /// <param name="deviceId">DeviceId needed for polyApi</param>
        /// <param name="device">Device</param>
        /// <returns>Current device setting</returns>
        public override async Task<Setting> GetAsync(string deviceId, IAttachedDevice device)
        {
            // Reads the device's "Transparency Mode" setting rather than this config's own name.
            Setting existingSetting = await deviceOperations.GetSettingAsync(device.PrimaryConnectionBusDeviceId, "Transparency Mode");
            // SetAsync uses the same "Environment"/"Off" pair for the reverse conversion, so reads
            // and writes stay symmetric.
            Setting? result = await this.TryConvertValueEnumToBoolInSettingAsync(existingSetting, device, false, "Environment", "Off");
            return result!;
        }

        /// <summary>
        /// Handle special setting. On Setting value change
        /// </summary>
        /// <param name="data">SettingData of the changed</param>
        /// <param name="device">Device</param>
        /// <param name="cancellationToken">cancellationToken</param>
        /// <returns>True if it was handled</returns>
        public override async Task<bool?> SetAsync(DeviceSettingRequestData data, IAttachedDevice device, CancellationToken cancellationToken)
        {
            // Null means the value could not be converted back. In that case nothing is written
            // and false is returned.
            DeviceSettingRequestData? convertedData = SettingConfigInheritanceBases.AncTransparencySettingsConfigBase.ConvertSettingBackFromBoolToEnumVersion(data, "Environment", "Off");

            if (convertedData != null)
            {
                await deviceOperations.SetSettingAsync(convertedData, cancellationToken);
                // The ANC transparency state is touched only when the value parses as true.
                // bool.TryParse ignores case, so "True" and "true" qualify, while "false", "yes"
                // or a null value skip it.
                if (data.SettingValue != null && bool.TryParse(data.SettingValue.ToString(), out bool boolValue) && boolValue)
                {
                    await this.TrySettingAncTransparencyStateSetting(data, cancellationToken);
                }

                return true;
            }

            return false;
        }
    }
}
