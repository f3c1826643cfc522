/*
 * Exposes a device's firmware version as a setting. Reads come straight from the attached device's
 * FirmwareVersion property. A write only stores the given string and raises SettingChanged with
 * it, without sending anything to the device. When a change is reported, it reads the "Language
 * Selection" setting through the device operations and raises that as changed too.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using LensControlService.DeviceLibraries;
using LensControlService.Devices.Device;
using LensControlService.BraroRa;
using LensControlService.Utilities;

namespace LensControlService.Devices.Settings;

internal class FirmwareVersionSettingConfig(
    string settingName,
    IDeviceOperations deviceOperations)
    : SettingConfigBase(settingName)
{
    private string? value;

    public override async Task<Setting?> GetAsync(string deviceId, IAttachedDevice device)
    {
        if (string.IsNullOrEmpty(device.FirmwareVersion))
        {
            return null;
        }

        return await Task.FromResult(new Setting
        {
            Name = SettingName,
            Value = device.FirmwareVersion,
            ValueString = device.FirmwareVersion
        });
    }

    public override async Task<bool?> SetAsync(
        DeviceSettingRequestData data,
        IAttachedDevice device,
        CancellationToken cancellationToken)
    {
        // Any non-string value, including null, leaves value null, and the method returns false
        // without raising an event.
        value = data.SettingValue as string;
        if (value is null)
        {
            return false;
        }

        await Task.Run(() =>
        {
            InvokeSettingChanged(CreateFirmwareVersionSetting());
        }, cancellationToken);

        return true;
    }

    public override async Task<Setting?> OnSettingChangedAsync(Setting changedSetting, IAttachedDevice device)
    {
        try
        {
            // Any failure in the read or the event raise is swallowed, so the changed setting is
            // always returned as given.
            InvokeSettingChanged(
                await deviceOperations.GetSettingAsync(device.PrimaryConnectionBusDeviceId, "Language Selection", CancellationToken.None));
        }
        catch 
        {
            //ignore
        }
    
        return changedSetting;
    }

    private Setting CreateFirmwareVersionSetting() =>
        new()
        {
            Name = SettingName,
            Value = value,
            ValueString = value
        };
}
