using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LensControlService.DeviceLibraries;
using LensControlService.Devices.Device;
using LensControlService.BraroRa;
using Microsoft.Extensions.Logging;

namespace LensControlService.Devices.Settings;

/// <summary>
/// Compound-setting provider for the mute-reminder surface. Composes the
/// <c>Mute Reminder</c> and <c>Mute Reminder Time</c> settings into one compound
/// setting named <c>Mute Reminder Compound</c>.
/// <list type="bullet">
///   <item><description>On read, the provider queries both physical settings through
///     <see cref="IDeviceOperations.GetSettingAsync"/> and feeds them into
///     <see cref="MuteReminderCompoundBuilder"/>.</description></item>
///   <item><description>On write, the incoming compound value is decomposed by
///     <see cref="MuteReminderCompoundResolver"/> into a
///     <see cref="MuteReminderPhysicalUpdate"/>, which is written to the underlying
///     setting(s) through <see cref="IDeviceOperations.SetSettingAsync"/>.</description></item>
/// </list>
/// </summary>
internal class MuteReminderCompoundSettingConfig : SettingConfigBase
{
    private readonly IDeviceOperations deviceOperations;

    public MuteReminderCompoundSettingConfig(string settingName, IDeviceOperations deviceOperations)
        : base(settingName)
    {
        this.deviceOperations = deviceOperations;
    }

    /// <summary>
    /// Reads the two physical source settings through the device service and returns
    /// the composed compound setting. If both sources are absent the compound cannot
    /// be composed and <c>null</c> is returned.
    /// </summary>
    public override async Task<Setting> GetAsync(string deviceId, IAttachedDevice device)
    {
        // Each read yields null when the device throws SettingNotSupportedException, so a device
        // may have either source, both or neither.
        var muteReminderSetting = await GetSettingOrNullAsync(deviceId, "Mute Reminder");
        var muteReminderTimeSetting = await GetSettingOrNullAsync(deviceId, "Mute Reminder Time");

        if (muteReminderSetting == null && muteReminderTimeSetting == null)
        {
            return null;
        }

        return MuteReminderCompoundBuilder.BuildCompoundSetting(muteReminderSetting, muteReminderTimeSetting);
    }

    /// <summary>
    /// Decomposes the incoming compound value into physical writes and writes each
    /// physical setting through <see cref="IDeviceOperations.SetSettingAsync"/>.
    /// Returns false when no compound value was supplied.
    /// </summary>
    public override async Task<bool?> SetAsync(DeviceSettingRequestData data, IAttachedDevice device, CancellationToken cancellationToken)
    {
        var compoundValues = data.SettingValueCompound;

        // False means nothing was applied because the request carried no compound entries.
        if (compoundValues == null || !compoundValues.Any())
        {
            return false;
        }

        string trigger = null;
        string timedOperation = null;
        string voiceOperation = null;
        string interval = null;

        foreach (var value in compoundValues)
        {
            // Value takes precedence over ValueEnum. An empty entry counts as not sent, and
            // unknown names are ignored.
            var stringValue = value.Value?.ToString() ?? value.ValueEnum;

            if (string.IsNullOrEmpty(stringValue))
            {
                continue;
            }

            switch (value.Name)
            {
                case "trigger":
                    trigger = stringValue;
                    break;

                case "operation_when_timed":
                    timedOperation = stringValue;
                    break;

                case "operation_when_voice_activated":
                    voiceOperation = stringValue;
                    break;

                case "interval":
                    interval = stringValue;
                    break;
            }
        }

        // A request that only changes the interval is written straight away, without reading
        // current device state.
        if (trigger == null && timedOperation == null && voiceOperation == null && interval != null)
        {
            var intervalUpdate = MuteReminderCompoundResolver.ResolveIntervalChange(interval);
            await WritePhysicalUpdateAsync(data, intervalUpdate, cancellationToken);
            return true;
        }

        // Reads here use data.Path as the device id.
        var muteReminderSetting = await GetSettingOrNullAsync(data.Path, "Mute Reminder");

        var muteReminderTimeSetting = await GetSettingOrNullAsync(data.Path, "Mute Reminder Time");

        var muteReminderCurrentValue = muteReminderSetting?.Value?.ToString();
        var muteReminderPossibleValues = muteReminderSetting?.Meta.PossibleValues;
        var muteReminderTimeCurrentValue = muteReminderTimeSetting?.Value?.ToString();

        MuteReminderPhysicalUpdate physicalUpdate = null;

        if (trigger != null)
        {
            // The trigger is resolved against the current Mute Reminder value, its advertised
            // values and the current interval.
            physicalUpdate = MuteReminderCompoundResolver.ResolveTriggerChange(trigger, muteReminderCurrentValue, muteReminderPossibleValues, muteReminderTimeCurrentValue);

            // On a timing-only device, turning off is written at once. Any operation or interval
            // in the same request is ignored.
            if (trigger == "off" && muteReminderSetting == null)
            {
                await WritePhysicalUpdateAsync(data, physicalUpdate, cancellationToken);
                return true;
            }
        }

        if (timedOperation != null)
        {
            // Merge lets the later update win field by field. Because of this order, a voice
            // operation overrides a timed one for the Mute Reminder value, and an interval
            // overrides any time value from the trigger.
            physicalUpdate = Merge(physicalUpdate, MuteReminderCompoundResolver.ResolveTimedOperationChange(timedOperation));
        }

        if (voiceOperation != null)
        {
            physicalUpdate = Merge(physicalUpdate, MuteReminderCompoundResolver.ResolveVoiceOperationChange(voiceOperation));
        }

        if (interval != null)
        {
            physicalUpdate = Merge(physicalUpdate, MuteReminderCompoundResolver.ResolveIntervalChange(interval));
        }

        if (physicalUpdate != null)
        {
            // Without an advertised Mute Reminder setting there is nothing to write it to.
            if (muteReminderSetting == null && physicalUpdate.MuteReminderValue != null)
            {
                // Only the time value is kept, so nothing is written to an absent setting.
                physicalUpdate = new MuteReminderPhysicalUpdate(null, physicalUpdate.MuteReminderTimeValue);
            }

            // When nothing resolved, nothing is written, yet the method still returns true.
            await WritePhysicalUpdateAsync(data, physicalUpdate, cancellationToken);
        }

        return true;
    }

    /// <summary>
    /// Hides the two physical source settings in the returned list and inserts
    /// the single compound setting after them.
    /// </summary>
    public override void UpdateSettingList(
        string deviceId,
        IAttachedDevice device,
        List<Setting> existingSettings,
        bool includesCurrentValues)
    {
        // Calling this again finds the compound already present, so it is neither inserted twice
        // nor re-hidden.
        if (existingSettings.Any(s => s.Name == "Mute Reminder Compound"))
        {
            return;
        }

        var muteReminderSetting =
            existingSettings.FirstOrDefault(s => s.Name == "Mute Reminder");

        var muteReminderTimeSetting =
            existingSettings.FirstOrDefault(s => s.Name == "Mute Reminder Time");

        if (muteReminderSetting == null && muteReminderTimeSetting == null)
        {
            return;
        }

        var compoundSetting = MuteReminderCompoundBuilder.BuildCompoundSetting(muteReminderSetting, muteReminderTimeSetting);

        if (compoundSetting == null)
        {
            return;
        }

        // The source settings stay in the list but are hidden and disabled, so clients act only on
        // the compound.
        if (muteReminderSetting != null)
        {
            muteReminderSetting.Meta.Visible = false;
            muteReminderSetting.Meta.Enabled = false;
        }

        if (muteReminderTimeSetting != null)
        {
            muteReminderTimeSetting.Meta.Visible = false;
            muteReminderTimeSetting.Meta.Enabled = false;
        }

        // The compound goes directly after Mute Reminder, or after Mute Reminder Time if Mute
        // Reminder is absent. For example, a source at index 3 puts the compound at 4.
        int insertIndex = muteReminderSetting != null
            ? existingSettings.IndexOf(muteReminderSetting) + 1
            : existingSettings.IndexOf(muteReminderTimeSetting) + 1;

        existingSettings.Insert(insertIndex, compoundSetting);
    }

    /// <summary>
    /// Rebuilds and fires <see cref="SettingConfigBase.InvokeSettingChanged"/> with
    /// the compound setting when either physical source setting changes. The
    /// changed source setting is hidden from device clients.
    /// </summary>
    public override async Task<Setting> OnSettingChangedAsync(Setting changedSetting, IAttachedDevice device)
    {
        // Settings other than the two sources pass through unchanged.
        if (changedSetting.Name != "Mute Reminder"
            && changedSetting.Name != "Mute Reminder Time")
        {
            return changedSetting;
        }

        var deviceId = device.PrimaryConnectionBusDeviceId;

        // The changed setting is used as received. Only the other source is read from the device.
        var muteReminderSetting = changedSetting.Name == "Mute Reminder"
            ? changedSetting
            : await GetSettingOrNullAsync(
                deviceId,
                "Mute Reminder");

        var muteReminderTimeSetting = changedSetting.Name == "Mute Reminder"
            ? await GetSettingOrNullAsync(
                deviceId,
                "Mute Reminder Time")
            : changedSetting;

        var muteReminderCompoundSetting =
            MuteReminderCompoundBuilder.BuildCompoundSetting(muteReminderSetting, muteReminderTimeSetting);

        if (muteReminderCompoundSetting != null)
        {
            InvokeSettingChanged(muteReminderCompoundSetting);
        }

        // The changed source is hidden even when no compound could be built.
        changedSetting.Meta.Visible = false;
        changedSetting.Meta.Enabled = false;
        return changedSetting;
    }

    // ---- helpers ---------------------------------------------------------

    private async Task<Setting> GetSettingOrNullAsync(string deviceId, string settingName)
    {
        try
        {
            // Reads ignore the request's cancellation token.
            return await deviceOperations.GetSettingAsync(deviceId, settingName, CancellationToken.None);
        }
        catch (SettingNotSupportedException)
        {
            return null;
        }
    }

    private async Task WritePhysicalUpdateAsync(
        DeviceSettingRequestData data,
        MuteReminderPhysicalUpdate update,
        CancellationToken cancellationToken)
    {
        // Mute Reminder is written before Mute Reminder Time. Each write copies the request with
        // the compound cleared, so it reaches the device as a plain single-setting write.
        if (update.MuteReminderValue != null)
        {
            await deviceOperations.SetSettingAsync(
                data with
                {
                    SettingName = "Mute Reminder",
                    SettingValue = update.MuteReminderValue,
                    SettingValueCompound = null
                },
                cancellationToken);
        }

        if (update.MuteReminderTimeValue != null)
        {
            await deviceOperations.SetSettingAsync(
                data with
                {
                    SettingName = "Mute Reminder Time",
                    SettingValue = update.MuteReminderTimeValue,
                    SettingValueCompound = null
                },
                cancellationToken);
        }
    }

    /// <summary>
    /// Non-null fields of the newer update win, and its null fields keep the existing values.
    /// </summary>
    private static MuteReminderPhysicalUpdate Merge(MuteReminderPhysicalUpdate existing, MuteReminderPhysicalUpdate update)
    {
        if (existing == null)
        {
            return update;
        }

        return new MuteReminderPhysicalUpdate(
            update.MuteReminderValue ?? existing.MuteReminderValue,
            update.MuteReminderTimeValue ?? existing.MuteReminderTimeValue);
    }
}
