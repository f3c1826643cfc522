using LensControlService.DeviceLibraries;
using LensControlService.Devices.Device;
using LensControlService.Devices.Settings.SettingConfigInheritanceBases;
using LensControlService.BraroRa;

namespace LensControlService.Devices.Settings
{
    /// <summary>
    /// SettingConfig to the device setting Transparency Mode
    /// </summary>
    /// <param name="settingName">name of the setting</param>
    /// <param name="deviceOperations">device operation for the setting</param>
    internal class TransparencyModeSettingConfig(string settingName, IDeviceOperations deviceOperations)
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
            // Unlike the sibling configs, this reads by this config's own SettingName.
            Setting existingSetting = await deviceOperations.GetSettingAsync(device.PrimaryConnectionBusDeviceId, this.SettingName);
            Setting? result = await this.TryConvertValueEnumToBoolInSettingAsync(existingSetting, device, false, "Environment", "Off");
            // Its return value is discarded and the raw device setting is returned unchanged.
            await this.TrySwitchingToAdvancedModeAsync(existingSetting, device, result == null);
            return existingSetting;
        }

        /// <summary>
        /// Utilize destinationList to adjust multiple settings vvalues if needed
        /// </summary>
        /// <param name="deviceId">DeviceId needed for polyApi</param>
        /// <param name="device">Device</param>
        /// <param name="existingSettings">Reference for full setting list</param>
        /// <param name="includesCurrentValues">(ANY PLUGIN DEVICES ONLY) Flag for settingsValue with 'true' value - includesValues without cached communicationStates</param>
        /// <returns>Task</returns>
        public override async Task UpdateSettingListAsync(string deviceId, IAttachedDevice device, List<Setting> existingSettings, bool includesCurrentValues)
        {
            // Matches by exact, case-sensitive name. If the setting is absent, the list is left as
            // it is.
            Setting? existingSetting = existingSettings.FirstOrDefault(s => s.Name == this.SettingName);
            if (existingSetting != null)
            {
                // Convers value setting from ValueEnum to bool and change setting name to Transparency Mode Active
                Setting? result = await this.TryConvertValueEnumToBoolInSettingAsync(existingSetting, device, false, "Environment", "Off");
                if (result != null)
                {
                    // The converted setting is appended next to the original, which stays in the
                    // list.
                    existingSettings.Add(result);
                }
                else
                {
                    // Try switching to Advanced and gets 'Transparency Mode Advanced'
                    Setting? transparencyModeAdvSetting = await this.TrySwitchingToAdvancedModeAsync(existingSetting, device, true);
                    // At most one derived setting is added per call: the converted one or the
                    // advanced one.
                    if (transparencyModeAdvSetting != null)
                    {
                        existingSettings.Add(transparencyModeAdvSetting);
                    }
                }
            }
        }

        /// <summary>
        /// OnSettingChangedAsync function passes switched ANC Transparency setting to the UI
        /// </summary>
        /// <param name="changedSetting">Changed setting</param>
        /// <param name="device">Device</param>
        /// <returns>Setting</returns>
        public override async Task<Setting?> OnSettingChangedAsync(Setting changedSetting, IAttachedDevice device)
        {
            // The changed setting itself is always returned unchanged. Only the derived settings
            // are raised as events.
            Setting? result = await this.TryConvertValueEnumToBoolInSettingAsync(changedSetting, device, false, "Environment", "Off");
            if (result != null)
            {
                this.InvokeSettingChanged(result);
            }
            else
            {
                // Convert basicSetting to true and get the current value on advanced
                Setting? ancTransparencyStateSetting = await deviceOperations.GetSettingAsync(device.PrimaryConnectionBusDeviceId, "ANC Transparency State");
                // If "ANC Transparency State" cannot be read, a null ValueEnum is passed on.
                Setting? advancedSetting = this.TrySwitchingToAdvancedMode(changedSetting, ancTransparencyStateSetting?.ValueEnum, null, true);
                Setting? ancModeSetting = await deviceOperations.GetSettingAsync(device.PrimaryConnectionBusDeviceId, "ANC Mode");
                Setting? ancAdvSetting = this.TrySwitchingToAdvancedMode(ancModeSetting, ancTransparencyStateSetting?.ValueEnum, "Anc Mode Active", true);
                // Both advanced settings are raised together, ANC first, or neither is raised.
                if (advancedSetting != null && ancAdvSetting != null)
                {
                    // Send both advanced settings to the UI
                    this.InvokeSettingChanged(ancAdvSetting);
                    this.InvokeSettingChanged(advancedSetting);
                }
            }

            return changedSetting;
        }
    }
}
