/*
 * Combines a relationship config and a specialized config under one setting name so they act as a
 * single setting. Reads merge both results. Writes first check that the merged setting is enabled,
 * then let the specialized config answer before the relationship config. Change notifications pass
 * through both in turn. SettingChanged events from both inner configs are forwarded as this
 * config's own until disposal, which also disposes both.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LensControlService.DeviceLibraries;
using LensControlService.Devices.Device;
using LensControlService.BraroRa;
using LensControlService.Utilities;
using LensControlService.Utilities.Device;

namespace LensControlService.Devices.Settings;

internal sealed class MergedSettingConfig : SettingConfigBase
{
    private readonly SettingConfigBase relationshipConfig;
    private readonly SettingConfigBase specializedConfig;

    public MergedSettingConfig(string settingName, SettingConfigBase relationshipConfig, SettingConfigBase specializedConfig)
        : base(settingName)
    {
        this.relationshipConfig = relationshipConfig;
        this.specializedConfig = specializedConfig;
        // These handlers stay attached until Dispose detaches them.
        this.relationshipConfig.SettingChanged += InvokeSettingChanged;
        this.specializedConfig.SettingChanged += InvokeSettingChanged;
    }

    public override async Task<Setting?> GetAsync(string deviceId, IAttachedDevice device)
    {
        // Both configs are queried one after the other, even when the first returns null.
        Setting? specializedSetting = await specializedConfig.GetAsync(deviceId, device);
        Setting? relationshipSetting = await relationshipConfig.GetAsync(deviceId, device);

        if (specializedSetting is null)
        {
            return relationshipSetting;
        }
        if (relationshipSetting is null)
        {
            return specializedSetting;
        }

        // Both exist; merge into specialized setting
        specializedSetting.Meta.Enabled = relationshipSetting.Meta.Enabled;
        specializedSetting.Meta.Visible = relationshipSetting.Meta.Visible;
        specializedSetting.Meta.Statuses = specializedSetting.Meta.Statuses.Union(relationshipSetting.Meta.Statuses);

        return specializedSetting;
    }

    public override void UpdateSettingList(string deviceId, IAttachedDevice device,
        List<Setting> existingSettings, bool includesCurrentValues)
    {
        // Specialized runs first, so the relationship config sees the list as the specialized one
        // left it.
        specializedConfig.UpdateSettingList(deviceId, device, existingSettings, includesCurrentValues);
        relationshipConfig.UpdateSettingList(deviceId, device, existingSettings, includesCurrentValues);
    }

    public override async Task UpdateSettingListAsync(string deviceId, IAttachedDevice device,
        List<Setting> existingSettings, bool includesCurrentValues)
    {
        // Same order as the synchronous version: specialized, then relationship.
        await specializedConfig.UpdateSettingListAsync(deviceId, device, existingSettings, includesCurrentValues);
        await relationshipConfig.UpdateSettingListAsync(deviceId, device, existingSettings, includesCurrentValues);
    }

    public override async Task<bool?> SetAsync(DeviceSettingRequestData data, IAttachedDevice device, CancellationToken cancellationToken)
    {
        // Throws before either config is called when the merged setting is disabled or flagged
        // NoFirmwareVersion.
        await EnsureSettingCanBeUpdatedAsync(device);

        bool? specUpdated = await specializedConfig.SetAsync(data, device, cancellationToken);
        // A non-null answer, true or false, is final. Null passes the write on to the relationship
        // config.
        if (specUpdated.HasValue)
        {
            return specUpdated;
        }

        return await relationshipConfig.SetAsync(data, device, cancellationToken);
    }

    public override bool? Set(DeviceSettingRequestData data, IAttachedDevice device)
    {
        // Every synchronous call fails, so callers must use SetAsync and its enabled check.
        throw new InvalidOperationException(
            $"Merged setting configs (combining relationship and specialized settings) require async operation. " +
            $"Use SetAsync instead of Set for setting '{SettingName}'. " +
            $"This constraint ensures parent-child relationship rules are properly evaluated.");
    }

    public override async Task<Setting?> OnSettingChangedAsync(Setting changedSetting, IAttachedDevice device)
    {
        Setting? updatedSetting = await specializedConfig.OnSettingChangedAsync(changedSetting, device);
        // The relationship config receives the specialized config's result, not the original
        // setting.
        return await relationshipConfig.OnSettingChangedAsync(updatedSetting, device);
    }

    public override async Task SetPossibleValuesAsync(List<string>? possibleVales, IAttachedDevice device,
        CancellationToken cancellationToken)
    {
        // The order here is relationship first, the reverse of the other methods.
        await relationshipConfig.SetPossibleValuesAsync(possibleVales, device, cancellationToken);
        await specializedConfig.SetPossibleValuesAsync(possibleVales, device, cancellationToken);
    }

    protected override void Dispose(bool disposing)
    {
        // When disposing is false, handlers stay attached and neither inner config is disposed.
        if (!disposing)
        {
            return;
        }

        relationshipConfig.SettingChanged -= InvokeSettingChanged;
        specializedConfig.SettingChanged -= InvokeSettingChanged;

        relationshipConfig.Dispose();
        specializedConfig.Dispose();
    }

    #region Private helpers

    private async Task EnsureSettingCanBeUpdatedAsync(IAttachedDevice device)
    {
        // The primary connection bus id is passed as the deviceId argument to GetAsync.
        Setting? currentSetting = await GetAsync(device.PrimaryConnectionBusDeviceId, device);
        EnsureSettingCanBeUpdated(currentSetting);
    }

    private static void EnsureSettingCanBeUpdated(Setting? currentSetting)
    {
        // A setting that neither config returns may still be written.
        if (currentSetting is null)
        {
            return;
        }

        if (!currentSetting.Meta.Enabled || currentSetting.Meta.Statuses.Contains(SettingStatus.NoFirmwareVersion))
        {
            throw new InvalidOperationException($"Setting '{currentSetting.Name}' is disabled and cannot be updated.");
        }
    }

    #endregion Private helpers
}
