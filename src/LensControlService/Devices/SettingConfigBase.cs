/*
 * Base class for handlers of one named device setting. Its virtual read, write and change hooks
 * default to null results or pass-throughs, and UpdateSettingListAsync and OnSettingChangedAsync
 * delegate to their synchronous versions, so a derived class may override either form. Helpers
 * read child settings from the device, set their enabled or visible flag from the parent's value,
 * and raise SettingChanged for each child after a short delay. Device reads turn not-supported
 * errors into placeholder settings, so one missing setting does not abort a batch.
 */
using System;
using System.Threading;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using LensControlService.Devices.Device;
using LensControlService.DeviceLibraries;
using LensControlService.BraroRa;

namespace LensControlService.Devices;

internal abstract class SettingConfigBase : IDisposable
{
    protected SettingConfigBase(string settingName)
    {
        SettingName = settingName;
    }
    
    public string SettingName { get; init; }

    public event Action<Setting> SettingChanged;

    /// <summary>
    /// The default returns a null setting; derived classes override this to read from the device.
    /// </summary>
    public virtual Task<Setting> GetAsync(string deviceId, IAttachedDevice device) => Task.FromResult<Setting>(null);

    public virtual void UpdateSettingList(string deviceId, IAttachedDevice device, List<Setting> existingSettings,
        bool includesCurrentValues) { }

    /// <summary>
    /// The default runs the synchronous UpdateSettingList, so a subclass that overrides only that
    /// method still works through this async path.
    /// </summary>
    public virtual Task UpdateSettingListAsync(string deviceId, IAttachedDevice device, List<Setting> existingSettings,
        bool includesCurrentValues)

    {
        UpdateSettingList(deviceId, device, existingSettings, includesCurrentValues);
        return Task.CompletedTask;
    }

    /// <summary>
    /// The default reports a null result without touching the device.
    /// </summary>
    public virtual Task<bool?> SetAsync(DeviceSettingRequestData data, IAttachedDevice device,
        CancellationToken cancellationToken)
        => Task.FromResult<bool?>(default);

    public virtual bool? Set(DeviceSettingRequestData data, IAttachedDevice device)
        => default;

    public virtual Setting OnSettingChanged(Setting changedSetting, IAttachedDevice device)
        => changedSetting;

    /// <summary>
    /// Without overrides, this returns the changed setting unmodified, via OnSettingChanged.
    /// </summary>
    public virtual Task<Setting> OnSettingChangedAsync(Setting changedSetting, IAttachedDevice device)
        => Task.FromResult(OnSettingChanged(changedSetting, device));

    /// <summary>
    /// The default is a no-op that completes at once.
    /// </summary>
    public virtual Task SetPossibleValuesAsync(List<string> possibleVales, IAttachedDevice device, CancellationToken cancellationToken)
        => Task.FromResult<Setting>(null);

    protected void InvokeSettingChanged(Setting setting) => SettingChanged?.Invoke(setting);

    protected void InvokeSettingsChanged(List<Setting> settings)
    {
        // The events are raised on a continuation 5 ms later and the task is not awaited, so the
        // caller returns before any handler runs.
        Task.Delay(5).ContinueWith(_ => settings.ForEach(s => InvokeSettingChanged(s)));
    }

    public async Task<Setting> ChangeChildSettingsEnablementAsync(Setting parentSetting,
        IAttachedDevice device,
        List<string> childSettingsNames)
    {
        // The child flag is the parent's value parsed as a boolean; see the first
        // ForEachChildSettingAsync.
        return await ForEachChildSettingAsync(parentSetting, device, childSettingsNames, SetSettingEnabled);
    }

    public async Task<Setting> ChangeChildSettingsEnablementAsync(Setting parentSetting,
        IAttachedDevice device,
        List<string> childSettingsNames,
        Func<Setting, bool> isChildSettingEnabledBasedOnParent)
    {
        return await ForEachChildSettingAsync(parentSetting, device, childSettingsNames, SetSettingEnabled, isChildSettingEnabledBasedOnParent);
    }

    public async Task<Setting> ChangeChildSettingsVisibilityAsync(Setting parentSetting,
        IAttachedDevice device,
        List<string> childSettingsNames)
    {
        return await ForEachChildSettingAsync(parentSetting, device, childSettingsNames, SetSettingVisible);
    }

    public async Task<Setting> ChangeChildSettingsVisibilityAsync(Setting parentSetting,
        IAttachedDevice device,
        List<string> childSettingsNames,
        Func<Setting, bool> isChildSettingVisibleBasedOnParent)
    {
        return await ForEachChildSettingAsync(parentSetting, device, childSettingsNames, SetSettingVisible, isChildSettingVisibleBasedOnParent);
    }

    private void SetSettingEnabled(Setting setting, bool enabled) => setting.Meta.Enabled = enabled;

    private void SetSettingVisible(Setting setting, bool visible) => setting.Meta.Visible = visible;

    /// <summary>
    /// Example: a parent value of "True" or "false" (case-insensitive) enables or disables every
    /// child read from the device. A value such as "1" fails the parse and leaves the children
    /// untouched.
    /// </summary>
    private async Task<Setting> ForEachChildSettingAsync(
        Setting parentSetting,
        IAttachedDevice device,
        List<string> childSettingsNames,
        Action<Setting, bool> assignAction)
    {
        if (parentSetting.Value == null)
        {
            return parentSetting;
        }

        if (!bool.TryParse(parentSetting.Value.ToString(), out bool enabled))
        {
            return parentSetting;
        }

        // Unsupported children are dropped by ReadSettingsAsync, so only settings the device
        // reported are changed and announced.
        var settings = await ReadSettingsAsync(device, childSettingsNames);
        if (settings == null || settings.Count == 0)
        {
            return parentSetting;
        }

        settings.ForEach(childSetting => assignAction.Invoke(childSetting, enabled));

        InvokeSettingsChanged(settings);

        return parentSetting;
    }

    private async Task<Setting> ForEachChildSettingAsync(
        Setting parentSetting,
        IAttachedDevice device,
        List<string> childSettingsNames,
        Action<Setting, bool> assignAction,
        Func<Setting, bool> isChildSettingEnabledBasedOnParent)
    {
        if (parentSetting.Value == null)
        {
            return parentSetting;
        }

        // Here the caller's predicate decides the flag, so non-boolean parent values work, but a
        // null parent value is still skipped.
        bool enabled = isChildSettingEnabledBasedOnParent.Invoke(parentSetting);

        var settings = await ReadSettingsAsync(device, childSettingsNames);
        if (settings == null || settings.Count == 0)
        {
            return parentSetting;
        }

        settings.ForEach(childSetting => assignAction.Invoke(childSetting, enabled));

        InvokeSettingsChanged(settings);

        return parentSetting;
    }

    protected static async Task SetSettingAsync(IDeviceOperations deviceOperations, DeviceSettingRequestData data, CancellationToken cancellationToken)
    {
        await deviceOperations.SetSettingAsync(data, cancellationToken);
    }

    protected static async Task<List<Setting>> ReadSettingsAsync(IAttachedDevice device, List<string> settingsNames)
    {
        // All names are read concurrently. A read that fails as not supported, or with the matched
        // failure message, yields a blank Setting instead of throwing.
        var settingsTasks = settingsNames
            .Select(async settingName =>
            {
                try
                {
                    return await device.GetSettingAsync(settingName, CancellationToken.None);
                }
                catch (Exception e) when
                    (e is SettingNotSupportedException ||
                     e.Message.Contains("One or more errors occurred. (Could not get setting, operation unsuccessful, Request Failed") ||
                     e.InnerException is SettingNotSupportedException)
                {
                    return new Setting();
                }
            })
            .ToArray();
        try
        {
            // Only settings whose Empty is false are returned.
            return (await Task.WhenAll(settingsTasks)).Where(setting => !setting.Empty).ToList();
        }
        catch (Exception)
        {
            // Another exception from any read makes WhenAll throw. By then every task has
            // finished, so the loop can keep the results of the reads that succeeded and drop the
            // faulted ones.
            var settings = new List<Setting>();
            foreach (var settingTask in settingsTasks)
            {
                if (settingTask.Status == TaskStatus.RanToCompletion)
                {
                    if (!settingTask.Result.Empty)
                    {
                        settings.Add(settingTask.Result);
                    }
                }
            }

            return settings;
        }
    }

    /// <summary>
    /// Reads one setting. An unsupported setting comes back as a Setting carrying only its name,
    /// unlike the blank placeholder used in ReadSettingsAsync; cancellation and other errors
    /// propagate.
    /// </summary>
    protected static async Task<Setting> ReadSettingAsync(IAttachedDevice device, string settingName, CancellationToken cancellationToken)
    {
        try
        {
            return await device.GetSettingAsync(settingName, cancellationToken);
        }
        catch (SettingNotSupportedException)
        {
            return new Setting { Name = settingName };
        }
        catch (Exception e) when
            (e.Message.Contains("One or more errors occurred. (Could not get setting, operation unsuccessful, Request Failed") ||
             e.InnerException is SettingNotSupportedException)
        {
            return new Setting { Name = settingName };
        }
    }

    /// <summary>
    /// Override hook for derived classes; the base class holds nothing to release.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
    }

    public virtual void Dispose()
    {
        Dispose(true);
        // Finalization is suppressed after the override has run.
        GC.SuppressFinalize(this);
    }
}
