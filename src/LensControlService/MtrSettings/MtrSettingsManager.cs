/*
 * Exposes named MTR settings as Setting records backed by repository calls. The constructor fills
 * two lookup tables keyed by setting name, one of getters and one of setters; a setting registered
 * without a setter is reported read-only. Reads invoke the getter and stamp the name and read-only
 * flag onto its result. Writes parse the raw value to bool and return whatever the repository
 * setter reports. Unknown names throw ArgumentException on both paths, which the background
 * service turns into a failed update.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using LensControlService.BraroRa;
using Microsoft.Extensions.Logging;

namespace LensControlService.MtrSettings;

public class MtrSettingsManager : ISettingsManager
{
    /// <summary>
    /// Every registered setting has a getter here, and these keys alone decide which settings
    /// GetMtrSettings returns.
    /// </summary>
    private readonly ConcurrentDictionary<string, Func<Setting>> mtrGetSettings = [];
    /// <summary>
    /// A setting absent here is marked read-only and rejected by ProcessMtrSettingsRequest.
    /// </summary>
    private readonly ConcurrentDictionary<string, Func<object, bool>> mtrSetSettings = [];
    private readonly IMtrSettingsRepository repository;
    private readonly ILogger<MtrSettingsManager> logger;

    public MtrSettingsManager(ILogger<MtrSettingsManager> logger, IMtrSettingsRepository repository)
    {
        this.logger = logger;
        this.repository = repository;
        // Registration order does not fix the order of GetMtrSettings, which enumerates a
        // ConcurrentDictionary.
        RegisterMtrSetting(MtrSettingsConstants.SettingCameraControl,
            GetCameraControlEnabled,
            HandleCameraControlSetting);

        RegisterMtrSetting(MtrSettingsConstants.SettingMIRIVOInstalledVersion, GetMirivoInstalledVersion);
        RegisterMtrSetting(MtrSettingsConstants.SettingMTRUserDisplayName, GetMTRUserDisplayName);

        RegisterMtrSetting(MtrSettingsConstants.SettingAudioServiceVersion, GetAudioServiceVersion);
        RegisterMtrSetting(MtrSettingsConstants.SettingAudioServiceRunning, GetAudioServiceRunning, HandleAudioServiceRunning);
        RegisterMtrSetting(MtrSettingsConstants.SettingAudioServiceEnabled, GetAudioServiceEnabled, HandleAudioServiceEnabled);
        RegisterMtrSetting(MtrSettingsConstants.SettingAudioServiceConfigured, GetAudioServiceConfigured);

        RegisterMtrSetting(MtrSettingsConstants.SettingSnapshotEnabledControl,
            GetSnapshotEnabled,
            HandleSnapshotEnabledSetting);
    }

    private void RegisterMtrSetting(string settingName, Func<Setting>? mtrGetSettingFn,
        Func<object, bool>? mtrSetSettingFn = null)
    {
        // TryAdd keeps the first registration if a name is registered twice.
        if (mtrGetSettingFn != null)
        {
            mtrGetSettings.TryAdd(settingName, mtrGetSettingFn);
        }

        if (mtrSetSettingFn != null)
        {
            mtrSetSettings.TryAdd(settingName, mtrSetSettingFn);
        }
    }

    public bool ProcessMtrSettingsRequest(string settingName, object value)
    {
        logger.LogInformation("ProcessMtrSettingsRequest() {SettingName}", settingName);

        if (mtrSetSettings.TryGetValue(settingName, out var mtrSetSettingFn))
        {
            // The setter's bool passes through unchanged; exceptions from parsing or a failing
            // registry write propagate to the caller.
            return mtrSetSettingFn(value);
        }

        // Both unknown names and getter-only settings such as the installed versions end up here.
        throw new ArgumentException($"ProcessSettingsRequest(): Setting {settingName} not supported");
    }

    public Setting GetMtrSetting(string settingName)
    {
        logger.LogInformation("GetMtrSetting() {Setting}", settingName);

        if (mtrGetSettings.TryGetValue(settingName, out var mtrGetSettingFn))
        {
            // The getter runs on every call, so each read goes to the repository afresh.
            return FormatSetting(mtrGetSettingFn.Invoke(),settingName);
        }

        throw new ArgumentException($"GetMtrSetting(): Setting ${settingName} not supported");
    }

    private Setting FormatSetting(Setting baseSetting, string settingName)
    {
        // The with expressions copy the getter's record and its metadata; getters never set Name,
        // so it is filled here.
        return baseSetting with
        {
            Name = settingName,
            Meta = baseSetting.Meta with { ReadOnly = !mtrSetSettings.ContainsKey(settingName) },
        };
    }

    /// <summary>
    /// The value is carried twice, as ValueBool and as the boxed Value, with "true" and "false" as
    /// the only listed choices.
    /// </summary>
    private static Setting BoolSetting(bool valueBool, bool enabled = true, bool visible = true)
    {
        return new Setting
        {

            Meta = new BusListSettingsMetadata
            {
                Type = "bool",
                PossibleValues = ["true", "false"],
                Enabled = enabled,
                Visible = visible
            },
            ValueBool = valueBool,
            Value = valueBool
        };
    }

    /// <summary>
    /// Parameter order is visible then enabled, the reverse of BoolSetting, so callers pass them by
    /// name.
    /// </summary>
    private static Setting StringSetting(string valueString, bool visible = true, bool enabled = true)
    {
        return new Setting
        {
            Meta = new BusListSettingsMetadata
            {
                Type = "string",
                Visible = visible,
                Enabled = enabled
            },
            ValueString = valueString,
            Value = valueString
        };
    }

    private Setting GetCameraControlEnabled()
    {
        return BoolSetting(repository.GetCameraControlEnabled());
    }

    private Setting GetMirivoInstalledVersion()
    {
        return StringSetting(repository.GetInstalledMIRIVOVersion());
    }

    private Setting GetAudioServiceVersion()
    {
        var status = repository.GetAudioServiceStatus();
        // Outside an MTR room the version is a hidden, disabled null; otherwise the repository
        // value is shown, which is null when the uninstall key is missing.
        return status == AudioServiceSettingStatus.AudioServiceNotMicrosoftTeamsRoom
            ? StringSetting(null, visible: false, enabled: false)
            : StringSetting(repository.GetInstalledAudioServiceVersion());
    }

    private Setting GetMTRUserDisplayName()
    {
        return StringSetting(repository.GetMTRUserDisplayName());
    }

    private Setting GetAudioServiceRunning()
    {
        return BoolSetting(repository.GetAudioServiceRunning());
    }

    private Setting GetAudioServiceEnabled()
    {
        var status = repository.GetAudioServiceStatus();
        // Ready exposes the stored flag; not installed shows a disabled false; any other status,
        // including a non-MTR room, also hides it.
        return status switch
        {
            AudioServiceSettingStatus.AudioServiceReady =>
                BoolSetting(repository.GetAudioServiceEnabled()),
            AudioServiceSettingStatus.AudioServiceNotInstalled =>
                BoolSetting(false, enabled: false),
            _ =>
                BoolSetting(false, enabled: false, visible: false)
        };
    }

    private Setting GetAudioServiceConfigured()
    {
        return BoolSetting(repository.GetAudioServiceConfigured());
    }

    private Setting GetSnapshotEnabled()
    {
        return BoolSetting(repository.GetSnapshotEnabled());
    }

    private static bool ParseBoolInput(object rawValue)
    {
        // Accepts a bool or a string bool.TryParse understands, such as "True"; an int 1 or "yes"
        // throws ArgumentException.
        if (rawValue is bool boolValue)
        {
            return boolValue;
        }
        if (rawValue is string strValue && bool.TryParse(strValue, out var boolFromStr))
        {
            return boolFromStr;
        }

        throw new ArgumentException($"Invalid value for boolean setting {rawValue}");
    }

    private bool HandleCameraControlSetting(object rawValue)
    {
        // Parsing comes first, so an invalid value throws before the repository is touched.
        var valBool = ParseBoolInput(rawValue);
        return repository.SetCameraControlEnabled(valBool);
    }

    private bool HandleAudioServiceRunning(object rawValue)
    {
        var valBool = ParseBoolInput(rawValue);
        // This only sets the repository's in-memory flag, which always reports true.
        return repository.SetAudioServiceRunning(valBool);
    }

    private bool HandleAudioServiceEnabled(object rawValue)
    {
        var valBool = ParseBoolInput(rawValue);
        return repository.SetAudioServiceEnabled(valBool);
    }

    private bool HandleSnapshotEnabledSetting(object rawValue)
    {
        var valBool = ParseBoolInput(rawValue);
        return repository.SetSnapshotEnabled(valBool);
    }

    public IImmutableList<Setting> GetMtrSettings()
    {
        // Each key goes through GetMtrSetting, so every entry is logged and read anew, and one
        // throwing getter aborts the whole list.
        return mtrGetSettings.Keys.Select(GetMtrSetting).ToImmutableList();
    }
}
