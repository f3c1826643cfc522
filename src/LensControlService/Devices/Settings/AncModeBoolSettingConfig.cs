using LensControlService.Devices.Device;
using LensControlService.Devices.Settings.SettingConfigInheritanceBases;
using LensControlService.DeviceLibraries;
using LensControlService.BraroRa;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace LensControlService.Devices.Settings;

/// <summary>
/// Setting config to display and control ANC Mode as a bool ("Anc Mode Active") controlling the more capable enum setting ("ANC Mode").
/// </summary>
internal class AncModeBoolSettingConfig : AncTransparencySettingsConfigBase
{
    private readonly IDeviceOperations deviceOperations;

    public AncModeBoolSettingConfig(string settingName,
        IDeviceOperations deviceOperations)
        : base(settingName, deviceOperations, "Anc Mode Active")
    {
        this.deviceOperations = deviceOperations;
    }

    public override async Task<Setting?> GetAsync(string deviceId, IAttachedDevice device)
    {
        var existingSetting = await deviceOperations.GetSettingAsync(device.PrimaryConnectionBusDeviceId, "ANC Mode", CancellationToken.None);
        return await TryConvertValueEnumToBoolInSettingAsync(existingSetting, device, true, "Standard", "Off"); // note: the ANC toggling depends on the "Standard" constant
    }

    public override async Task<bool?> SetAsync(DeviceSettingRequestData data, IAttachedDevice device, CancellationToken cancellationToken)
    {
        // A null result means the value could not be mapped to an enum value; nothing is written
        // and false is returned.
        var dataWithSettingValueAsEnum = ConvertSettingBackFromBoolToEnumVersion(data, "Standard", "Off"); // note: the ANC toggling depends on the "Standard" constant
        if (dataWithSettingValueAsEnum != null)
        {
            await deviceOperations.SetSettingAsync(dataWithSettingValueAsEnum, cancellationToken);

            // The transparency state is only touched when ANC is switched on. bool.TryParse
            // accepts "true" in any case but not "1", so other values write ANC Mode alone.
            if (data.SettingValue != null && bool.TryParse(data.SettingValue.ToString(), out bool boolValue) && boolValue)
            {
                await TrySettingAncTransparencyStateSetting(data, cancellationToken);
            }
            return true;
        }
        return false;
    }
}
