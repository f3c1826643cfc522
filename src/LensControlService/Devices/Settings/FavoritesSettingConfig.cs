/*
 * Accepts every write to this setting and reports success with true, without contacting the
 * device.
 */
using LensControlService.DeviceLibraries;
using LensControlService.BraroRa;

namespace LensControlService.Devices.Settings
{
    internal class FavoritesSettingConfig : SettingConfigBase
    {
        public FavoritesSettingConfig(string settingName) : base(settingName)
        {
        }

        public override Task<bool?> SetAsync(DeviceSettingRequestData data, Device.IAttachedDevice device, CancellationToken cancellationToken)
        {
            return Task.FromResult<bool?>(true);
        }
    }
}
