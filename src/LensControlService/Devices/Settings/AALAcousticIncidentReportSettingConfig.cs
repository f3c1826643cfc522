using LensControlService.Devices.Device;
using LensControlService.DeviceLibraries;
using LensControlService.Events;
using LensControlService.BraroRa;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace LensControlService.Devices.Settings;

/// <summary>
/// Setting configuration for AAL Acoustic Incident Report events.
/// Handles parsing of device settings and publishing notifications.
/// </summary>
internal class AALAcousticIncidentReportSettingConfig(
    ILoggerFactory loggerFactory,
    string settingName,
    ISubscription subscription)
    : SettingConfigBase(settingName)
{
    private readonly ILogger<AALAcousticIncidentReportSettingConfig> logger = loggerFactory.CreateLogger<AALAcousticIncidentReportSettingConfig>();
    private readonly ISubscription subscription = subscription;

    /// <summary>
    /// These keys are matched against each entry's Name with an exact, case-sensitive comparison,
    /// so spacing and case must match what the device sends; activeLimiters is the only one in
    /// camel case.
    /// </summary>
    private readonly string gainThresholdName = "gain threshold";
    private readonly string gainDurationThresholdName = "duration threshold";
    private readonly string activeLimitersName = "activeLimiters";
    private readonly string incidentDurationName = "incident duration";
    private readonly string audioLevelBeforeLimitingName = "audio level before limiting";
    private readonly string audioLevelAfterLimitingName = "audio level after limiting";

    /// <summary>
    /// Handles the setting change by parsing the setting data and publishing acoustic incident event.
    /// </summary>
    public override Setting OnSettingChanged(Setting changedSetting, IAttachedDevice device)
    {
        // Every path, including the catch, returns changedSetting unchanged, because this config
        // only reports the incident and never alters the setting. The id is sanitised before the
        // try so the catch can log it too.
        string safeLensDeviceId = SanitizeLogValue(device.LensDeviceId);
        try
        {
            logger.LogDebug("[{LensDeviceId:l}] Acoustic Incident Report.", safeLensDeviceId);

            // Skip processing if no valid BusListSettingsValueCompound data
            if (changedSetting.ValueCompound == null || changedSetting.ValueCompound.Count == 0)
            {
                return changedSetting;
            }

            // Early exit for unrelated settings
            if (ShouldSkipProcessing(changedSetting))
            {
                return changedSetting;
            }

            // Initialize parse variables
            int gainThresholdValue = 0;
            int durationThresholdValue = 0;
            int activeLimitersValue = 0;
            int incidentDurationValue = 0;
            int audioLevelBeforeValue = 0;
            int audioLevelAfterValue = 0;

            // Capture call ID from the device
            string callIdValue = device.ActiveCallId;

            // Parse the setting using helper methods
            bool parsedSuccessfully = ParseAcousticIncidentReportSetting(
                changedSetting.ValueCompound,
                ref gainThresholdValue,
                ref durationThresholdValue,
                ref activeLimitersValue,
                ref incidentDurationValue,
                ref audioLevelBeforeValue,
                ref audioLevelAfterValue);

            // Get device path
            string devicePath = GetDevicePath(device);

            // Publish the event if parsing was successful and device path is valid
            if (parsedSuccessfully && !string.IsNullOrEmpty(devicePath))
            {
                // Nothing is published unless all six values parsed and a device path was found.
                // The debug log below runs either way and can show zeros left by a partial parse.
                PublishAcousticIncidentReport(
                    devicePath,
                    gainThresholdValue,
                    durationThresholdValue,
                    activeLimitersValue,
                    incidentDurationValue,
                    audioLevelBeforeValue,
                    audioLevelAfterValue,
                    callIdValue);
            }

            // Log the processed values
            logger.LogDebug(
                "[{LensDeviceId:l}] Acoustic Incident Report: gain threshold: {GainThresholdValue}, duration threshold: {DurationThresholdValue}, " +
                "active limiters: {ActiveLimitersValue}, incident duration: {IncidentDurationValue}, " +
                "audio level before limiting: {AudioLevelBeforeValue}, audio level after limiting: {AudioLevelAfterValue}, " +
                "call ID: {CallIdValue}",
                safeLensDeviceId,
                gainThresholdValue,
                durationThresholdValue,
                activeLimitersValue,
                incidentDurationValue,
                audioLevelBeforeValue,
                audioLevelAfterValue,
                callIdValue);
        }
        catch (Exception ex)
        {
            // Single catch-all exception handling for unexpected errors
            logger.LogError(ex, "[{LensDeviceId:l}] Failed during \"Acoustic Incident Report\" processing.", safeLensDeviceId);
            // Any exception, including one from Publish, is logged and swallowed so the setting
            // change still completes.
            return changedSetting;
        }

        return changedSetting;
    }

    private static string SanitizeLogValue(string? value)
    {
        // CR and LF become spaces so a device id cannot start a new log line; a null or empty id
        // becomes an empty string.
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }

        return value.Replace('\r', ' ').Replace('\n', ' ');
    }

    /// <summary>
    /// Determines if setting processing should be skipped.
    /// </summary>
    private bool ShouldSkipProcessing(Setting changedSetting)
    {
        // The name must equal "AAL Acoustic Incident Report" exactly, with an ordinal,
        // case-sensitive comparison. The compound checks repeat the caller's so this method also
        // holds on its own.
        return string.IsNullOrWhiteSpace(changedSetting.Name) ||
        (!changedSetting.Name.Equals("AAL Acoustic Incident Report")) ||
        changedSetting.ValueCompound == null ||
        changedSetting.ValueCompound.Count == 0;
    }

    /// <summary>
    /// Parses the acoustic incident report setting compound data and extracts all required values.
    /// </summary>
    /// <param name="valueCompound">The BusListSettingsValueCompound data.</param>
    /// <param name="gainThresholdValue">Output: gain threshold value.</param>
    /// <param name="durationThresholdValue">Output: duration threshold value.</param>
    /// <param name="activeLimitersValue">Output: active limiters value.</param>
    /// <param name="incidentDurationValue">Output: incident duration value.</param>
    /// <param name="audioLevelBeforeValue">Output: audio level before limiting value.</param>
    /// <param name="audioLevelAfterValue">Output: audio level after limiting value.</param>
    /// <returns>True if parsing was successful, false otherwise.</returns>
    private bool ParseAcousticIncidentReportSetting(
        List<BusListSettingsValueCompound> valueCompound,
        ref int gainThresholdValue,
        ref int durationThresholdValue,
        ref int activeLimitersValue,
        ref int incidentDurationValue,
        ref int audioLevelBeforeValue,
        ref int audioLevelAfterValue)
    {
        // Try to get each value, return false if any fails
        if (!GetValueCompoundIntValue(valueCompound, gainThresholdName, ref gainThresholdValue))
        {
            // Parsing stops at the first missing or non-integer entry. Fields read before it keep
            // their values and later ones keep what the caller passed in, which is 0 here.
            return false;
        }

        if (!GetValueCompoundIntValue(valueCompound, gainDurationThresholdName, ref durationThresholdValue))
        {
            return false;
        }

        if (!GetValueCompoundIntValue(valueCompound, activeLimitersName, ref activeLimitersValue))
        {
            return false;
        }

        if (!GetValueCompoundIntValue(valueCompound, incidentDurationName, ref incidentDurationValue))
        {
            return false;
        }

        if (!GetValueCompoundIntValue(valueCompound, audioLevelBeforeLimitingName, ref audioLevelBeforeValue))
        {
            return false;
        }

        if (!GetValueCompoundIntValue(valueCompound, audioLevelAfterLimitingName, ref audioLevelAfterValue))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Extracts an integer value from BusListSettingsValueCompound collection by name.
    /// Uses TryParse to safely handle invalid values.
    /// </summary>
    /// <param name="valueCompound">The BusListSettingsValueCompound data.</param>
    /// <param name="keyName">The name of the setting to extract.</param>
    /// <param name="outValue">Receives the parsed integer value.</param>
    /// <returns>True if parsing was successful, false otherwise.</returns>
    private bool GetValueCompoundIntValue(List<BusListSettingsValueCompound> valueCompound, string keyName, ref int outValue)
    {
        try
        {
            // If several entries share a name, the first wins. A missing entry gives null, which
            // int.TryParse rejects, setting outValue to 0. A value such as "12.5" or an empty
            // string also fails.
            var setting = valueCompound.FirstOrDefault(value => value.Name == keyName);
            return int.TryParse(setting?.Value?.ToString(), out outValue);
        }
        catch (Exception)
        {
            // An exception from the lookup or ToString counts as a parse failure instead of
            // escaping.
            return false;
        }
    }

    /// <summary>
    /// Gets the primary device path using available connection identifiers.
    /// </summary>
    /// <param name="device">The device attached to get path information.</param>
    /// <returns>The primary device path, or empty string if none available.</returns>
    private string GetDevicePath(IAttachedDevice device)
    {
        string primaryDevicePath = string.Empty;

        // The primary connection id wins and the USB id is only a fallback. An empty result stops
        // OnSettingChanged from publishing.
        if (!string.IsNullOrEmpty(device.Properties?.PrimaryConnectionBusDeviceId))
        {
            primaryDevicePath = device.Properties.PrimaryConnectionBusDeviceId;
        }
        else if (!string.IsNullOrEmpty(device.Properties?.UsbConnectionBusDeviceId))
        {
            primaryDevicePath = device.Properties.UsbConnectionBusDeviceId;
        }

        return primaryDevicePath;
    }

    /// <summary>
    /// Publishes an acoustic incident report event with the provided data.
    /// </summary>
    /// <param name="devicePath">The device path for identification.</param>
    /// <param name="gainThresholdValue">Raw gain threshold value.</param>
    /// <param name="durationThresholdValue">Duration threshold value.</param>
    /// <param name="activeLimitersValue">Number of active limiters.</param>
    /// <param name="incidentDurationValue">Incident duration value.</param>
    /// <param name="audioLevelBeforeValue">Raw audio level before limiting.</param>
    /// <param name="audioLevelAfterValue">Raw audio level after limiting.</param>
    /// <param name="callIdValue">Call ID associated with the incident.</param>
    private void PublishAcousticIncidentReport(
        string devicePath,
        int gainThresholdValue,
        int durationThresholdValue,
        int activeLimitersValue,
        int incidentDurationValue,
        int audioLevelBeforeValue,
        int audioLevelAfterValue,
        string callIdValue)
    {
        // Gain threshold and both audio levels are cast to float before dividing by 256 so the
        // fraction survives: 1536 gives 6.0, and 300 gives 1.171875 rather than 1. Durations and
        // limiter count pass through unscaled. EventTime uses en-US "G" so the string does not
        // follow the host culture.
        subscription.Publish(
            new AcousticIncidentOccurred()
            {
                DevicePath = devicePath,
                DurationThreshold = durationThresholdValue,
                ActiveLimiters = activeLimitersValue,
                Duration = incidentDurationValue,
                GainThreshold = (float)gainThresholdValue / 256,
                PreLimiterSplEstimate = (float)audioLevelBeforeValue / 256,
                PostLimiterSplEstimate = (float)audioLevelAfterValue / 256,
                EventTime = DateTime.UtcNow.ToString("G", CultureInfo.GetCultureInfo("en-US")),
                CallId = callIdValue
            });
    }
}
