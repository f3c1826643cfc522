/*
 * Handles an InstaDock clear write. The request goes to the device operations as it is. Then the
 * "InstaDock Distance" setting is read back and raised through SettingChanged, so listeners see
 * that value after the write. The result is true once both calls finish.
 */
using System.Threading;
using System.Threading.Tasks;
using LensControlService.DeviceLibraries;
using LensControlService.Devices.Device;
using LensControlService.BraroRa;

namespace LensControlService.Devices.Settings;

internal class InstaDockClearSettingConfig(
    string settingName,
    IDeviceOperations deviceOperations)
    : SettingConfigBase(settingName)
{
    public override async Task<bool?> SetAsync(
        DeviceSettingRequestData data,
        IAttachedDevice device,
        CancellationToken cancellationToken)
    {
        await deviceOperations.SetSettingAsync(data, cancellationToken);
        Setting? instaDockDistanceSetting =
            await deviceOperations.GetSettingAsync(
                device.PrimaryConnectionBusDeviceId,
                "InstaDock Distance",
                cancellationToken);

        InvokeSettingChanged(instaDockDistanceSetting);
        return true;
    }
}
