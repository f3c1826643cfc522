/*
 * Configures the dependent camera base class for "Factory Reset". On huddle cameras the setting
 * appears as "Admin Restore Defaults" when the device exposes "Simple Password Value", and as
 * "Restore Defaults" otherwise.
 */
using LensControlService.DeviceLibraries;
using LensControlService.BraroRa;

namespace LensControlService.Devices.Settings
{
    internal class FactoryResetSettingConfig : DependentCameraBasicSettingConfigBase
    {
        private const string AdminRestoreDefaultsPrefix = "Admin ";
        private readonly IDeviceOperations deviceOperations;

        public FactoryResetSettingConfig(string settingName, IDeviceOperations deviceOperations) : base(settingName, deviceOperations)
        {
            // The names are set in the constructor so they are in place before GetAsync or
            // UpdateSettingList runs.
            RenamedSettingName = $"{AdminRestoreDefaultsPrefix}Restore Defaults";
            DefaultCameraSettingName = "Restore Defaults";
            DependentSettingName = "Simple Password Value";
            this.deviceOperations = deviceOperations;
            OriginalCameraSettingName = "Factory Reset";
        }
    }
}
