/*
 * Checks that a requested device setting change has taken effect by polling the device's current
 * setting and comparing it with the request. VerifySettingHasBeenSetAsync waits a configured
 * interval before each read and calls IsSettingEqual on the result, returning the setting on a
 * match and throwing once the attempts run out. IsSettingEqual accepts matching auto mode, then
 * compares the requested value as text against whichever typed value the device reports. Compound
 * values go through CompoundValuesSequenceEquals, which filters both sides to readable, requested
 * names and normalises case before an ordered comparison.
 */
using System.Text.Json;

using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

using LensControlService.BraroRa;
using LensControlService.Utilities;

namespace LensControlService.DeviceLibraries.ValnenexBus;

public class SettingVerifier : ISettingVerifier
{
    private readonly ILogger<SettingVerifier> _logger;
    /// <summary>
    /// Read once at construction from the options snapshot, so the interval stays fixed for this
    /// instance's lifetime.
    /// </summary>
    private readonly int _retryIntervalMilliseconds;

    /// <summary>
    /// With the default 500 ms interval, a setting that never matches is abandoned after about 2.5
    /// s of waiting.
    /// </summary>
    private const int MaxRetryAttempts = 5;

    public SettingVerifier(ILogger<SettingVerifier> logger, IOptions<SettingVerifierOptions> options)
    {
        _logger = logger;
        _retryIntervalMilliseconds = options.Value.RetryIntervalMilliseconds;
    }

    public async Task<Setting?> VerifySettingHasBeenSetAsync(
        Func<CancellationToken, Task<Setting?>> getCurrentSettingAsync,
        DeviceSettingRequestData settingRequestData,
        CancellationToken cancellationToken)
    {
        // The delay comes before each read, so even the first read happens one interval after the
        // call.
        int attemptNumber = 1;

        while (attemptNumber <= MaxRetryAttempts)
        {
            _logger.LogTrace("Attempt {Attempt} to verify setting {SettingName} change.", attemptNumber, settingRequestData.SettingName);
            // Cancellation here throws out of the method, because the delay is outside the try
            // block.
            await Task.Delay(_retryIntervalMilliseconds, cancellationToken);
            Setting? setting;
            try
            {
                // Any exception from the getter, including a cancellation it raises itself, is
                // caught below and turned into a null result rather than a failure.
                setting = await getCurrentSettingAsync(cancellationToken);
            }
            catch (Exception ex)
            {
                _logger.LogTrace(ex, "Error getting current {SettingName} setting. Setting unverifiable and will be treated as set.", settingRequestData.SettingName);
                return null;
            }

            // A non-matching read is not an error; it just uses up one of the attempts.
            if (IsSettingEqual(setting, settingRequestData))
            {
                _logger.LogTrace("Setting {SettingName} for device {DevicePath} changed and verified.", settingRequestData.SettingName, settingRequestData.Path);
                return setting;
            }
            attemptNumber++;
        }
        throw new InvalidOperationException($"After {MaxRetryAttempts} attempts, the correct setting value for {settingRequestData.SettingName} for device {settingRequestData.Path} could not be verified.");
    }

    /// <summary>
    /// The first branch that applies decides the result, so the order of the type checks matters.
    /// For example, a requested value of 42 becomes "42"; if the device reports ValueInt 42, the
    /// int branch returns true before any string comparison is tried.
    /// </summary>
    private static bool IsSettingEqual(Setting? setting, DeviceSettingRequestData settingRequestData)
    {
        // Auto mode on both sides counts as a match whatever the stored values are.
        if (settingRequestData.AutoMode && setting.AutoMode)
            return true;

        if (settingRequestData.SettingValue is not null)
        {
            string newValueString = settingRequestData.SettingValue.ToString()!;

            // If the text does not parse as a long, the next branch is tried. A requested "true"
            // against a device reporting both ValueInt and ValueBool therefore reaches the bool
            // check.
            if (setting.ValueInt is not null && long.TryParse(newValueString, out long valueInt))
                return setting.ValueInt == valueInt;
            if (setting.ValueBool is not null && bool.TryParse(newValueString, out bool valueBool))
                return setting.ValueBool == valueBool;
            if (!string.IsNullOrEmpty(setting.ValueString))
                return string.Equals(setting.ValueString, newValueString, StringComparison.OrdinalIgnoreCase);
            if (!string.IsNullOrEmpty(setting.ValueEnum))
                return string.Equals(setting.ValueEnum, newValueString, StringComparison.OrdinalIgnoreCase);
            // The requested text must be JSON for a jagged array of compounds; malformed JSON
            // gives false instead of throwing.
            if (setting.ValueStructArray is not null && !string.IsNullOrEmpty(newValueString))
            {
                try
                {
                    var valueStruct = JsonSerializer.Deserialize<BusListSettingsValueCompound[][]>(newValueString);
                    return Utilities.Utilities.NullableJaggedArrayEquals(setting.ValueStructArray, valueStruct);
                }
                catch (JsonException)
                {
                    return false;
                }
            }
        }

        // Reached when no plain value was requested, or when a plain value was requested but the
        // device reported none of the typed values checked above.
        if (settingRequestData.SettingValueCompound is not null)
            return CompoundValuesSequenceEquals(setting, settingRequestData);
        return false;
    }

    /// <summary>
    /// If either side has no compound list, they match only when both are null. Otherwise,
    /// requested entries that the metadata does not mark readable are dropped. Device entries are
    /// then cut to the remaining names, and both sides are sorted and lowercased and compared
    /// pairwise with value equality.
    /// </summary>
    static bool CompoundValuesSequenceEquals(Setting? setting, DeviceSettingRequestData settingRequestData)
    {
        var settingValue = setting!.ValueCompound;
        var settingRequested = settingRequestData.SettingValueCompound;
        if (settingValue is null || settingRequested is null)
            return settingValue == settingRequested;
        var settingRequestedFiltered = FilterReadableSettings(settingRequested, setting!.Meta);
        return NormalizeCompoundValues(FilterModifiedSettings(settingValue, settingRequestedFiltered))
            .SequenceEqual(NormalizeCompoundValues(settingRequestedFiltered));
    }

    /// <summary>
    /// Each entry's string and enum fields are filled from one another and lowercased. A device
    /// value reported as enum "ON" and a request given as string "On" both become "on" in both
    /// fields, so they compare equal.
    /// </summary>
    static IEnumerable<BusListSettingsValueCompound> NormalizeCompoundValues(IEnumerable<BusListSettingsValueCompound> compoundValues)
    {
        return compoundValues.OrderBy(item => item.Name).Select(item => item with
        {
            ValueString = (item.ValueString?.ToLower() ?? item.ValueEnum?.ToLower()),
            ValueEnum = (item.ValueEnum?.ToLower() ?? item.ValueString?.ToLower())
        });
    }

    static IEnumerable<BusListSettingsValueCompound> FilterReadableSettings(
        IEnumerable<BusListSettingsValueCompound> settingRequested,
        BusListSettingsMetadata settingMeta)
    {
        // Entries with a null name are keyed by an empty string. Two entries with the same name
        // make ToDictionary throw.
        var metaDict = settingMeta.Compound?.ToDictionary(m => m?.Name ?? "") ?? null;
        // Without compound metadata, nothing is filtered and every requested entry is kept.
        if (metaDict is null or { Count: 0 })
            return settingRequested;

        // A requested name that is missing from the metadata is dropped, the same as one marked
        // unreadable.
        return settingRequested.Where(item =>
            metaDict.GetValueOrDefault(item.Name)?.IsReadable == true
        );
    }

    static IEnumerable<BusListSettingsValueCompound> FilterModifiedSettings(
        IEnumerable<BusListSettingsValueCompound> settingValue,
        IEnumerable<BusListSettingsValueCompound> settingRequested)
    {
        // This is a deferred projection, so Contains re-enumerates the requested sequence for each
        // device entry.
        var modifiedSettings = settingRequested.Select(s => s.Name);
        return settingValue.Where(item => modifiedSettings.Contains(item.Name))
                            .OrderBy(item => item.Name);
    }

    static List<BusListSettingsValueCompound> NormalizeSettingValues(
        IEnumerable<BusListSettingsValueCompound> settingRequested,
        IEnumerable<BusListSettingsValueCompound> settingValue)
    {
        // Duplicate names in the reference values make ToDictionary throw.
        var referenceDict = settingValue.ToDictionary(r => r.Name);

        // Update setting requested enums with actual values from the reference
        return settingRequested.Select(item =>
        {
            if (referenceDict.TryGetValue(item.Name, out var referenceItem))
            {
                // If reference both has both value string and value enum then use the request, else update one of them to match other
                if (referenceItem.ValueString is not null && referenceItem.ValueEnum is not null)
                    return item;
                if (referenceItem.ValueString is not null && item.ValueString is not null)
                    return item with { ValueEnum = referenceItem.ValueEnum };
                if (referenceItem.ValueEnum is not null && item.ValueEnum is not null)
                    return item with { ValueString = referenceItem.ValueString };
            }
            return item;
        }).ToList();
    }
}
