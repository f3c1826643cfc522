/*
 * Serves the real "Custom Button" setting and hides it whenever its possible values include the
 * app option, so the behavior and provider virtual settings stand in for it. On each change it
 * reapplies that rule and, when the setting is hidden, raises both virtual settings. It also
 * tracks whether the app option is the only possible value and raises the running-state setting
 * only when that flag flips.
 */
using LensControlService.DeviceLibraries;
using LensControlService.Devices.Settings.SettingConfigInheritanceBases;
using LensControlService.BraroRa;
using Device = LensControlService.Devices.Device;

namespace LensControlService.Devices.Settings
{
    internal class CustomButtonSettingConfig : CustomButtonSettingsConfigBase
    {
        private readonly IDeviceOperations deviceOperations;
        /// <summary>
        /// The flag starts false, so the first change where the app option is the sole value raises
        /// true, and a change that keeps it false raises nothing.
        /// </summary>
        private bool isMsTeamsRunning;

        public CustomButtonSettingConfig(string settingName, IDeviceOperations deviceOperations) : base(settingName)
        {
            this.deviceOperations = deviceOperations;
        }

        public override async Task<Setting?> GetAsync(string deviceId, Device.IAttachedDevice device)
        {
            var customButtonSetting = await deviceOperations.GetSettingAsync(device.PrimaryConnectionBusDeviceId, SettingName);
            ChangeVisibilityBasedOnTeamsOptionPresent(customButtonSetting);

            return customButtonSetting;
        }

        public override Setting OnSettingChanged(Setting changedSetting, Device.IAttachedDevice device)
        {
            ChangeVisibilityBasedOnTeamsOptionPresent(changedSetting);
            TryDetectAndUpdateMsTeamsRunningState(changedSetting, device);

            if (!changedSetting.Meta.Visible)
            {
                // Both virtual settings are rebuilt from the changed setting so their values
                // follow the device.
                InvokeSettingChanged(CreateVirtualSettingForProvidersOnly(changedSetting));
                InvokeSettingChanged(CreateVirtualSettingForBehaviorOnly(changedSetting));
            }
            return changedSetting;
        }

        public override void UpdateSettingList(string deviceId, Device.IAttachedDevice device, List<Setting> existingSettings, bool includesCurrentValues)
        {
            var customButtonSetting = existingSettings.FirstOrDefault(s => s.Name == SettingName);
            if (customButtonSetting is not null)
            {
                ChangeVisibilityBasedOnTeamsOptionPresent(customButtonSetting);
            }
        }

        private void ChangeVisibilityBasedOnTeamsOptionPresent(Setting setting)
        {
            // Visibility is set in both directions, so a setting that loses the app option becomes
            // visible again.
            setting.Meta.Visible = !setting.Meta.PossibleValues.Contains("Microsoft Teams");
        }

        private void TryDetectAndUpdateMsTeamsRunningState(Setting changedSetting, Device.IAttachedDevice device)
        {
            // When the app option is absent, the running flag is left as it is rather than reset.
            if (changedSetting.Meta.PossibleValues.Contains("Microsoft Teams"))
            {
                UpdateMsTeamsRunningState(changedSetting.Meta.PossibleValues.Count == 1);
            }
        }

        private void UpdateMsTeamsRunningState(bool state)
        {
            if (isMsTeamsRunning != state)
            {
                isMsTeamsRunning = state;
                // The event carries only a name and value, with no Meta.
                InvokeSettingChanged(new Setting { Name = "Custom Button Microsoft Teams Running State", Value = state, ValueBool = state });
            }
        }
    }
}
