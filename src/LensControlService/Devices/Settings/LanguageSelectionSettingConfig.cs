/*
 * Manages the language selection setting, whose allowed languages depend on the device's firmware
 * version. Reads and change notifications work out that firmware version, and whenever it differs
 * from the cached one they publish an event requesting the languages for it.
 * SetPossibleValuesAsync fills possibleLanguages, which then feeds the enum metadata returned to
 * callers and decides which values Set accepts. A valid Set does not write to the device but
 * publishes an immediate DFU request carrying the language id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LensControlService.DeviceLibraries;
using LensControlService.Devices.Device;
using LensControlService.Events;
using LensControlService.Events.Events.DeviceLanguages;
using LensControlService.LensServiceApi.Messages;
using LensControlService.BraroRa;
using LensControlService.Utilities;
using LensControlService.Utilities.Device;
using Microsoft.Extensions.Logging;

namespace LensControlService.Devices.Settings;


internal class LanguageSelectionSettingConfig : SettingConfigBase
{
    private readonly IDeviceOperations deviceOperations;
    private readonly ILogger<LanguageSelectionSettingConfig> logger;
    private readonly ISubscription subscription;
    /// <summary>
    /// Holds the last firmware version for which a languages event was published. It starts null,
    /// so the first non-empty resolved version always triggers a publish. Set sends it with the DFU
    /// request, so it is still null there until a read or change notification has resolved a
    /// version.
    /// </summary>
    private string currentFirmwareVersion = null!;
    /// <summary>
    /// Holds the languages Set accepts and is filled only by SetPossibleValuesAsync. While it is
    /// empty, every Set returns false and GetLanguages falls back to the current value alone.
    /// </summary>
    private IEnumerable<LanguageCode> possibleLanguages = [];
    internal LanguageSelectionSettingConfig(ILoggerFactory loggerFactory, string settingName,
        IDeviceOperations deviceOperations, ISubscription subscription)
        : base(settingName)
    {
        logger = loggerFactory.CreateLogger<LanguageSelectionSettingConfig>();
        this.deviceOperations = deviceOperations;
        this.subscription = subscription;
    }

    public override async Task<Setting?> GetAsync(string deviceId, IAttachedDevice device)
    {
        // If the device returns no language value, the setting is treated as absent and nothing is
        // published.
        Setting? existingLanguageSetting =
            await deviceOperations.GetSettingAsync(device.PrimaryConnectionBusDeviceId, SettingName, CancellationToken.None);

        if (existingLanguageSetting is null)
        {
            return null;
        }

        // The cached version is reused when present, so the device is asked for "Firmware Version"
        // only until a version has been resolved once.
        string? firmwareVersion = currentFirmwareVersion;
        if (string.IsNullOrEmpty(firmwareVersion))
        {
            try
            {
                Setting? firmwareVersionSetting =
                    await deviceOperations.GetSettingAsync(device.PrimaryConnectionBusDeviceId,
                        "Firmware Version", CancellationToken.None);
                firmwareVersion = firmwareVersionSetting?.ValueString;
            }
            catch (SettingNotSupportedException)
            {
                // Devices that do not support the firmware version setting fall back to the
                // FirmwareVersion property, which may itself be null or empty.
                logger.LogInformation(
                    "Firmware Version setting not supported for device {DeviceId}, falling back to device property: {FirmwareVersion}",
                    device.PrimaryConnectionBusDeviceId, device.FirmwareVersion);
                firmwareVersion = device.FirmwareVersion;
            }
        }

        // This also runs on a cached value, so a cached version that resolves to something
        // different still counts as a change below.
        firmwareVersion = FuzzyCloudFirmwareMatcher.ResolveCloudFirmwareVersion(
            firmwareVersion,
            device.FirmwareComponentsVersions.SetId,
            logger,
            device.PrimaryConnectionBusDeviceId);

        // Only publish when the firmware version has actually changed to avoid
        // re-requesting languages (and re-triggering possible value updates) on
        // every GET when the firmware version is unchanged.
        if (!string.IsNullOrEmpty(firmwareVersion) &&
            firmwareVersion != currentFirmwareVersion)
        {
            currentFirmwareVersion = firmwareVersion;
            // The current language is sent as a language code; a null value is converted from an
            // empty string.
            subscription.Publish(new LanguagesReadRequested()
            {
                DeviceId = device.DeviceId,
                FirmwareVersion = firmwareVersion,
                LensProductId = device.LensProductId,
                PrimaryConnectionBusDeviceId = device.PrimaryConnectionBusDeviceId,
                IsLanguageChangeForbidden = device.IsLanguageChangeForbidden,
                CurrentValue = (existingLanguageSetting.Value?.ToString() ?? string.Empty).ToLanguageCode(),
            });
        }

        // Returns a copy with fresh metadata built from possibleLanguages as they stand now.
        // Values requested by the publish above can only show up on a later read.
        return existingLanguageSetting with
        {
            Meta = new BusListSettingsMetadata
            {
                PossibleValues = GetLanguages(existingLanguageSetting),
                Enabled = !device.IsLanguageChangeForbidden,
                Type = @"enum"
            }
        };
    }

    public override void UpdateSettingList(string deviceId, IAttachedDevice device, List<Setting> existingSettings,
        bool includesCurrentValues)
    {
        // Nothing happens when no entry has this name.
        Setting? languageSelectionSetting = existingSettings.FirstOrDefault(s => s.Name == SettingName);
        if (languageSelectionSetting is null)
        {
            return;
        }

        // The entry is replaced by a copy carrying the same metadata GetAsync builds. The copy is
        // added at the end, so the setting moves to the last position in the list.
        existingSettings.Remove(languageSelectionSetting);
        existingSettings.Add(languageSelectionSetting with
        {
            Meta = new BusListSettingsMetadata
            {
                PossibleValues = GetLanguages(languageSelectionSetting),
                Enabled = !device.IsLanguageChangeForbidden,
                Type = @"enum"
            }
        });
    }

    /// <summary>
    /// Validates against possibleLanguages before acting. A null value, a value that maps to
    /// Unknown, or one not in the list gives false. For example, while possibleLanguages is still
    /// empty, every language gives false.
    /// </summary>
    public override bool? Set(DeviceSettingRequestData data, IAttachedDevice device)
    {
        if (data.SettingValue is null)
        {
            return false;
        }

        // Check if language setting can be set
        var newLanguage = (data.SettingValue.ToString() ?? string.Empty).ToLanguageCode();
        if (newLanguage == LanguageCode.Unknown || !possibleLanguages.Contains(newLanguage))
        {
            return false;
        }

        // Schedule DFU
        subscription.Publish(new ScheduleDfuRequested
        {
            Id = Guid.NewGuid(),
            DeviceId = device.DeviceId,
            DfuType = DfuExecutionType.Immediate,
            FirmwareVersion = currentFirmwareVersion,
            IsTimeToExecuteDfu = true,
            LanguageId = ((int)newLanguage).ToString(),
        });

        // True means the DFU request was published, not that the device language has changed. The
        // language is passed as the enum's integer value written as a string.
        return true;
    }

    /// <summary>
    /// Unlike GetAsync, this always asks the attached device for the firmware version instead of
    /// using the cache. When the resolved version changes, it publishes LoadLanguages rather than
    /// LanguagesReadRequested.
    /// </summary>
    public override async Task<Setting?> OnSettingChangedAsync(Setting changedSetting, IAttachedDevice device)
    {
        string? firmwareVersion;
        try
        {
            Setting? firmwareVersionSetting = await device.GetSettingAsync("Firmware Version", CancellationToken.None);
            firmwareVersion = firmwareVersionSetting?.ValueString;
        }
        catch (SettingNotSupportedException)
        {
            logger.LogInformation(
                "Firmware Version setting not supported for device {DeviceId}, falling back to device property: {FirmwareVersion}",
                device.PrimaryConnectionBusDeviceId, device.FirmwareVersion);
            firmwareVersion = device.FirmwareVersion;
        }

        firmwareVersion = FuzzyCloudFirmwareMatcher.ResolveCloudFirmwareVersion(
            firmwareVersion,
            device.FirmwareComponentsVersions.SetId,
            logger,
            device.PrimaryConnectionBusDeviceId);

        if (!string.IsNullOrEmpty(firmwareVersion) && currentFirmwareVersion != firmwareVersion)
        {
            currentFirmwareVersion = firmwareVersion;

            subscription.Publish(new LoadLanguages
            {
                DeviceId = device.DeviceId,
                FirmwareVersion = currentFirmwareVersion,
                IsLanguageChangeForbidden = device.IsLanguageChangeForbidden,
                LensProductId = device.LensProductId,
                PrimaryConnectionBusDeviceId = device.PrimaryConnectionBusDeviceId,
                CurrentValue = (changedSetting.Value?.ToString() ?? string.Empty).ToLanguageCode()
            });
        }

        // Possible values here are the whole possibleLanguages list, even when it is empty, rather
        // than the current-value fallback GetLanguages gives.
        return changedSetting with
        {
            Meta = new BusListSettingsMetadata
            {
                PossibleValues = possibleLanguages.Select(languageCode => languageCode.ToLanguageString()).ToList(),
                Enabled = !device.IsLanguageChangeForbidden,
                Type = @"enum"
            }
        };
    }

    public override async Task SetPossibleValuesAsync(List<string>? possibleValues, IAttachedDevice device,
        CancellationToken cancellationToken)
    {
        // A null device returns before possibleLanguages is touched.
        if (device is null)
        {
            return;
        }

        // A null list clears possibleLanguages. Blank entries and entries that map to Unknown are
        // dropped.
        var possibleLanguageValues = possibleValues?? [];
        possibleLanguages = [
            ..possibleLanguageValues
            .Where(v => !string.IsNullOrWhiteSpace(v))
            .Select(LanguageCodeExtensions.ToLanguageCode)
            .Where(l => l != LanguageCode.Unknown)
        ];

        // Set language setting value to current value
        // Note: PrimaryConnectionBusDeviceId may be null; skip in that case.
        if (string.IsNullOrEmpty(device.PrimaryConnectionBusDeviceId))
        {
            // possibleLanguages has already been replaced, so the new list takes effect even when
            // the device write is skipped here.
            logger.LogWarning(
                "Cannot apply language setting for device {DeviceId}: PrimaryConnectionBusDeviceId is not yet available",
                device.DeviceId);

        }
        else
        {
            // The value read is written back unchanged through the device operations. A null read
            // ends the method with no write.
            Setting? currentValue = await deviceOperations.GetSettingAsync(device.PrimaryConnectionBusDeviceId,
                SettingName, cancellationToken);

            if (currentValue is null)
            {
                return;
            }

            var data = new DeviceSettingRequestData
            {
                DeviceType = device.DeviceType,
                Path = device.PrimaryConnectionBusDeviceId,
                SettingName = SettingName,
                SettingValue = currentValue.Value
            };
            await deviceOperations.SetSettingAsync(data, cancellationToken);
        }
    }

    #region Private helpers

    /// <summary>
    /// With possibleLanguages holding two codes and the current value mapping to one of them, both
    /// codes are returned as strings. If it maps to neither, only its raw string is returned, for
    /// example "x" gives ["x"]. A null or empty value gives an empty list.
    /// </summary>
    private List<string> GetLanguages(Setting currentValue)
    {
        // If the value matches what we have for our possible languages set, then
        // include all the languages in the current value list
        if (currentValue.Value != null &&
            possibleLanguages.Contains((currentValue.Value.ToString() ?? string.Empty).ToLanguageCode()))
        {
            return [.. possibleLanguages.Select(p => p.ToLanguageString())];
        }

        // Add the current value to the list of languages in preparation to retrieve all the possible languages
        string? value = currentValue.Value?.ToString();

        if (string.IsNullOrEmpty(value))
        {
            return [];
        }
           
        return [value];
    }

    #endregion Private helpers
}
