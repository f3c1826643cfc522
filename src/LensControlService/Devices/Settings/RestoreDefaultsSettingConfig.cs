using LensControlService.DeviceLibraries;
using LensControlService.Devices.Device;
using LensControlService.BraroRa;

namespace LensControlService.Devices.Settings;

/// <summary>
/// SettingConfig to the device setting Restore Defaults
/// </summary>
internal class RestoreDefaultsSettingConfig : DependentCameraSettingConfigBase
{
    /// <summary>
    /// Prepended to the default name, so the renamed setting is "Admin Restore Defaults".
    /// </summary>
    private const string AdminRestoreDefaultsPrefix = "Admin ";

    private readonly IDeviceOperations deviceOperations;

    /// <summary>
    /// Initializes a new instance of the <see cref="RestoreDefaultsSettingConfig"/> class.
    /// </summary>
    /// <param name="settingName">the name of the setting</param>
    /// <param name="deviceOperations">device operation for the setting</param>
    public RestoreDefaultsSettingConfig(string settingName, IDeviceOperations deviceOperations)
        : base(settingName, deviceOperations)
    {
        this.deviceOperations = deviceOperations;
        this.RenamedSettingName = AdminRestoreDefaultsPrefix + "Restore Defaults";
        this.DefaultCameraSettingName = "Restore Defaults";
        this.DependentSettingName = "Simple Password Value";
        this.OriginalCameraSettingName = "Reboot";
    }

    /// <summary>
    /// Handle special setting. On Setting value change
    /// </summary>
    /// <param name="data">SettingData of the changed</param>
    /// <param name="device">Device</param>
    /// <param name="cancellationToken"> Cancellation token</param>
    /// <returns>True if it was handled</returns>
    public override async Task<bool?> SetAsync(DeviceSettingRequestData data, IAttachedDevice device, CancellationToken cancellationToken)
    {
        // The request goes to the device as "Factory Reset" with the caller's value. Every
        // exception from that call, cancellation included, is reported as false instead of being
        // thrown.
        try
        {
            // Perform factory reset
            await this.deviceOperations.SetSettingAsync(data with { SettingName = "Factory Reset" }, cancellationToken);
        }
        catch
        {
            return false;
        }

        // True only means the device call returned without throwing.
        return true;
    }
}
