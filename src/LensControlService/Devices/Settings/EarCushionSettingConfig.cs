/*
 * On the first list update that contains "Ear Cushion Type", reads that setting from the device,
 * stores the parsed cushion type on the device object and republishes the setting through
 * InvokeSettingChanged. wasCushionSettingSentOnce makes this a one-time step per config instance.
 */
using LensControlService.DeviceLibraries;
using LensControlService.BraroRa;
using LensControlService.Utilities.Device;

namespace LensControlService.Devices.Settings
{
    internal class EarCushionSettingConfig : SettingConfigBase
    {
        private readonly IDeviceOperations deviceOperations;
        /// <summary>
        /// This is an instance field not keyed by device, so after the first success the step is
        /// skipped for every later call on this instance.
        /// </summary>
        private bool wasCushionSettingSentOnce = false;

        public EarCushionSettingConfig(string settingName, IDeviceOperations deviceOperations) : base(settingName)
        {
            this.deviceOperations = deviceOperations;
        }

        public override async Task UpdateSettingListAsync(string deviceId, Device.IAttachedDevice device, List<Setting> existingSettings, bool includesCurrentValues)
        {
            if (existingSettings.Any(sett => sett.Name == "Ear Cushion Type") &&
                !wasCushionSettingSentOnce)
            {
                var cushionSetting = await deviceOperations.GetSettingAsync(device.PrimaryConnectionBusDeviceId, "Ear Cushion Type");
                device.EarCushionType = cushionSetting.ValueEnum.ToEarCushionType();
                InvokeSettingChanged(cushionSetting);
                // The flag is set only after the read and the event, so a read that throws leaves
                // it false and the next update tries again.
                wasCushionSettingSentOnce = true;
            }
        }
    }
}
