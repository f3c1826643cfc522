/*
 * Handles a setting that is only ever written. Reads never contact the device and return a Setting
 * carrying just the configured name. Writes are forwarded to the device and report true once the
 * call completes.
 */
using LensControlService.DeviceLibraries;
using LensControlService.Devices.Device;
using LensControlService.BraroRa;

namespace LensControlService.Devices.Settings;

internal class WriteOnlySettingConfig : SettingConfigBase
{
    private readonly IDeviceOperations deviceOperations;

    public WriteOnlySettingConfig(string settingName, IDeviceOperations deviceOperations) : base(settingName)
    {
        this.deviceOperations = deviceOperations;
    }

    public override Task<Setting> GetAsync(string deviceId, IAttachedDevice device) => Task.FromResult(new Setting() { Name = SettingName });

    public override async Task<bool?> SetAsync(
        DeviceSettingRequestData data,
        IAttachedDevice device,
        CancellationToken cancellationToken)
    {
        // An exception from the write propagates, so true is returned only after a completed
        // write.
        await deviceOperations.SetSettingAsync(data, cancellationToken);

        return true;
    }
}
