using LensControlService.Devices.Device;
using LensControlService.Devices.Settings.SettingConfigInheritanceBases;
using LensControlService.DeviceLibraries;
using LensControlService.BraroRa;
using System.Threading;
using System.Threading.Tasks;

namespace LensControlService.Devices.Settings;

/// <summary>
/// This setting allows switching from an advanced ANC Mode mode back to a standard value.
/// The device itself doesn't differentiate between standard and advanced setting other than via the possible values:
/// - normal possible values would be ANC Mode: Standard, Off; TRANS Mode: Environment, Off
/// - anc advanced possible values are: Anc Mode: ANC, Off; TRANS Mode: TRANSPARENCY, Off
/// </summary>
internal class AncModeAdvancedSettingConfig : AncTransparencySettingsConfigBase
{
    private readonly IDeviceOperations deviceOperations;

    public AncModeAdvancedSettingConfig(string settingName,
        IDeviceOperations deviceOperations)
        : base(settingName, deviceOperations, "Anc Mode Active")
    {
        this.deviceOperations = deviceOperations;
    }

    public override async Task<Setting?> GetAsync(string deviceId, IAttachedDevice device)
    {
        // The device holds this value under "ANC Mode", which is read through the primary
        // connection id rather than the deviceId argument.
        var existingSetting = await deviceOperations.GetSettingAsync(device.PrimaryConnectionBusDeviceId, "ANC Mode", CancellationToken.None);
        return await TrySwitchingToAdvancedModeAsync(existingSetting, device, true);
    }

    public override async Task<bool?> SetAsync(DeviceSettingRequestData data, IAttachedDevice device, CancellationToken cancellationToken)
    {
        // This config's own name is not a device setting, so the write goes to "ANC Mode". The
        // transparency state update runs only after that write, and true is returned once both
        // calls complete.
        var dataWithSettingNameFixed = data with { SettingName = "ANC Mode" };
        await deviceOperations.SetSettingAsync(dataWithSettingNameFixed, cancellationToken);
        await TrySettingAncTransparencyStateSetting(data, cancellationToken);
        return true;
    }
}
