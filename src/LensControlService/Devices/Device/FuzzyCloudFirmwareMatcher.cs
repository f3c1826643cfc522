/*
 * Works out which cloud firmware release a lens device is running. GetFirmwareVersionAsync asks
 * the GraphQL service for a matched version and the product's releases. It then tries an exact
 * version match, then a single-release shortcut, and finally a score built from component
 * versions. When the device reports a version with no dots, it uses a prefix lookup instead.
 * Scores and the log tag live in instance fields that every call resets and overwrites. Most
 * failures end in the reported version or an empty string rather than an exception.
 */
using LensControlService.CloudConnectivity.GraphQl;
using LensControlService.CloudConnectivity.GraphQl.DataModel;
using LensControlService.Utilities;
using Microsoft.Extensions.Logging;

namespace LensControlService.Devices.Device;

internal class FuzzyCloudFirmwareMatcher
{
    private readonly ILogger logger;
    private readonly IGraphQlQuery graphQlQuery;
    /// <summary>
    /// Holds a score for each cloud version. FindBestMatchingFirmware fills it, the Compare methods
    /// increment it, and it is cleared at the start of each scoring pass.
    /// </summary>
    private readonly Dictionary<string, int> versionToScore = new();

    /// <summary>
    /// A short tag set on each GetFirmwareVersionAsync call and written into every log line, so the
    /// messages of one lookup can be grouped.
    /// </summary>
    private string id = string.Empty;

    internal FuzzyCloudFirmwareMatcher(
        ILogger logger,
        IGraphQlQuery graphQlQuery)
    {
        this.logger = logger;
        this.graphQlQuery = graphQlQuery;
    }

    /// <summary>
    /// Returns the version string to use for the device. This is a cloud-spelled version, the
    /// reported version when the cloud can't decide, or an empty string when scoring finds no
    /// single best release or an unexpected error occurs.
    /// </summary>
    internal async Task<string> GetFirmwareVersionAsync(
        string lensPid,
        List<DeviceComponentInput> deviceComponentCloudInput,
        string currentVersion,
        FirmwareComponentsVersions deviceComponents,
        CancellationToken cancellationToken)
    {
        try
        {
            id = Identifier.New(8);
            logger.LogDebug(
                "[{Id}] Looking for best firmware version for PID \"{Lenspid}\", firmware \"{Currentversion}\" with components {Devicecomponents}",
                id,
                lensPid,
                currentVersion,
                deviceComponents);

            MatchedFirmwareResponse? firmwareData;
            try
            {
                firmwareData = await graphQlQuery.GetMatchedFirmwareVersionAsync(
                    deviceComponentCloudInput,
                    lensPid,
                    currentVersion,
                    cancellationToken);
            }
            catch
            {
                // GraphQL is not available. Use Firmware Matcher V1
                var prefixVersion = GetVersionForPrefixLookup(currentVersion, deviceComponents);
                // Example: a reported "3" goes to prefix lookup, while a reported "3.1.0" gives an
                // empty prefix and is returned unchanged.
                if (!string.IsNullOrEmpty(prefixVersion))
                {
                    return await TryResolveByPrefixAsync(lensPid, prefixVersion, cancellationToken);
                }

                return currentVersion; // Try again with the same version, the cloud should be available soon.
            }

            // Without a hardware product there is no release list to score, so the matched version
            // itself is used. A null response fails on this line and ends in the outer catch with
            // an empty result.
            if (firmwareData.HardwareProduct is null)
            {
                var matchedOrCurrent = firmwareData.MatchedVersion;
                if (!string.IsNullOrWhiteSpace(matchedOrCurrent))
                {
                    // A dotless match such as "2" is expanded by prefix lookup to a full cloud
                    // release starting with "2.".
                    if (!matchedOrCurrent.Contains('.'))
                    {
                        return await TryResolveByPrefixAsync(lensPid, matchedOrCurrent, cancellationToken);
                    }

                    return matchedOrCurrent;
                }

                // Even with no current version, try component-based lookup as last resort
                var prefixFallback = GetVersionForPrefixLookup(currentVersion, deviceComponents);
                if (!string.IsNullOrEmpty(prefixFallback))
                {
                    return await TryResolveByPrefixAsync(lensPid, prefixFallback, cancellationToken);
                }

                // At this point the matched version is blank, so the result is blank too.
                return firmwareData.MatchedVersion;
            }

            // TryResolveByPrefixAsync hands back a dotted or blank version unchanged, so only a
            // dotless reported version can change here.
            if (deviceComponents.IsEmpty())
            {
                // Device components are needed to find a match. Fallback to prefix lookup.
                // No device components for fuzzy matching. Start Firmware Matcher V1 (prefix)
                return await TryResolveByPrefixAsync(lensPid, currentVersion, cancellationToken);
            }

            // If data is ok, continue with Cloudless firmware matcher
            logger.LogDebug(
                "Start Cloudless firmware Matcher for {Lenspid} with reported version {Currentversion}",
                lensPid,
                currentVersion);

            List<(string Version, FirmwareComponentsVersions Components)> allCloudFirmwareData;
            try
            {
                // Each release becomes a version paired with the component versions parsed from
                // its build rules. Distinct drops only entries that are equal as whole tuples, so
                // one version can still appear with several component sets.
                allCloudFirmwareData = firmwareData.HardwareProduct.SoftwareReleases.Edges
                    .Select(e => (e.Node.Version,
                        FirmwareComponentsVersionsParsers.FromRulesJsonDocument(e.Node.ProductBuild.Rules.Document)))
                    .Distinct()
                    .ToList();
            }
            catch
            {
                // There is an error while parsing Rules. Go back.
                return currentVersion;
            }

            if (!allCloudFirmwareData.Any())
            {
                return currentVersion; // No matching firmware found
            }

            // Now verify that current version is indeed in the list of cloud firmwares
            try
            {
                // When nothing matches, FirstOrDefault on a tuple list yields a default tuple
                // whose Version is null, and the check below treats that as not found. On a match,
                // the cloud's spelling of the version is returned.
                var verifiedVersion = allCloudFirmwareData
                    .FirstOrDefault(d => Utilities.VersionsHelper.Compare(d.Version, currentVersion) == 0).Version;

                if (!string.IsNullOrEmpty(verifiedVersion))
                {
                    logger.LogDebug(
                        "[{Id}] Current version \"{Currentversion}\" verified with cloud firmware \"{Matchingcloudfirmware}\"",
                        id,
                        currentVersion,
                        verifiedVersion);

                    return verifiedVersion;
                }
            }
            catch
            {
                // There is an error while comparing. Continue without verification
            }

            // Verified version has been not found, continue with fuzzy matcher
            if (OnlyOneAvailableVersionAndCurrentVersionIsNotEmpty(currentVersion, allCloudFirmwareData))
            {
                // With exactly one release and a non-blank reported version, scoring is skipped
                // and the reported version is kept. A blank reported version still goes on to
                // scoring.
                return currentVersion;
            }

            // An empty result here means either no component matched or several releases tied.
            var matching = FindBestMatchingFirmware(allCloudFirmwareData, deviceComponents);
            if (!string.IsNullOrEmpty(matching))
            {
                logger.LogDebug(
                    "[{Id}] Found cloud firmware \"{Bestversion}\"",
                    id,
                    matching);
                return matching;
            }
        }
        catch (Exception e)
        {
            // Any other failure, including one during scoring, is logged and gives an empty
            // string.
            logger.LogError(
                e,
                "[{Id}] Error while getting cloud firmware",
                id);
        }

        logger.LogDebug("[{Id}] Could not find cloud firmware", id);

        return string.Empty;
    }

    /// <summary>
    /// Picks a dotless version for prefix lookup: "4" gives "4", "4.1" gives empty, and a blank
    /// version with Usb "7" gives "7". Only the first non-empty component is tried, so Usb "7.0"
    /// with Base "7" gives empty.
    /// </summary>
    private static string GetVersionForPrefixLookup(string currentVersion, FirmwareComponentsVersions deviceComponents)
    {
        // Single-segment version (e.g. "1").
        if (!string.IsNullOrWhiteSpace(currentVersion) && !currentVersion.Contains('.'))
        {
            return currentVersion;
        }

        // No current version but device has a single-segment component version.
        if (string.IsNullOrWhiteSpace(currentVersion))
        {
            var componentVersion = GetPrimaryComponentVersion(deviceComponents);
            if (!string.IsNullOrEmpty(componentVersion) && !componentVersion.Contains('.'))
            {
                return componentVersion;
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Preference order is Usb, Base, Headset, Bluetooth; the result is empty when all four are
    /// empty.
    /// </summary>
    private static string GetPrimaryComponentVersion(FirmwareComponentsVersions components)
    {
        if (!string.IsNullOrEmpty(components.Usb))
        {
            return components.Usb;
        }

        if (!string.IsNullOrEmpty(components.Base))
        {
            return components.Base;
        }

        if (!string.IsNullOrEmpty(components.Headset))
        {
            return components.Headset;
        }

        if (!string.IsNullOrEmpty(components.Bluetooth))
        {
            return components.Bluetooth;
        }

        return string.Empty;
    }

    // Firmware Matcher V1: find cloud version by prefix (e.g. device reports "1", match "1.x.x.x").
    private async Task<string> TryResolveByPrefixAsync(string lensPid, string currentVersion, CancellationToken cancellationToken)
    {
        // Only a non-blank version without a dot is looked up; any other value is handed back as
        // it is.
        if (string.IsNullOrWhiteSpace(currentVersion) || currentVersion.Contains('.'))
        {
            return currentVersion;
        }

        try
        {
            var response = await graphQlQuery.GetAllFirmwareVersionsAsync(lensPid, cancellationToken);
            // The trailing dot stops "1" from matching "10.2" while still matching "1.4.0". The
            // comparison ignores case, and the first matching release in response order wins.
            var prefix = currentVersion + ".";
            // The null-conditional chain turns any missing level of the response into null, which
            // falls through to returning the input.
            var matchingVersion = response?.HardwareProduct?.SoftwareReleases?.Edges
                ?.FirstOrDefault(e => e.Node?.Version?.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) == true)?.Node?.Version;
            if (!string.IsNullOrEmpty(matchingVersion))
            {
                logger.LogDebug(
                    "[{Id}] Resolved single-segment version \"{CurrentVersion}\" to cloud version \"{MatchingVersion}\"",
                    id, currentVersion, matchingVersion);
                return matchingVersion;
            }
        }
        catch (Exception ex)
        {
            logger.LogDebug(
                ex,
                "[{Id}] Failed to resolve version \"{CurrentVersion}\" by prefix for PID {LensPid}",
                id, currentVersion, lensPid);
        }

        // A failed lookup or no match returns the dotless input version unchanged.
        return currentVersion;
    }

    /// <summary>
    /// A cloud-compatible version passes through. Otherwise a non-empty setId replaces it, and with
    /// no setId the incompatible version is returned as it is.
    /// </summary>
    internal static string ResolveCloudFirmwareVersion(
        string firmwareVersion,
        string? setId,
        ILogger logger,
        string? deviceId = null)
    {
        if (VersionsHelper.IsCloudCompatibleVersion(firmwareVersion))
        {
            return firmwareVersion;
        }

        if (string.IsNullOrEmpty(setId))
        {
            return firmwareVersion;
        }

        logger.LogInformation(
            "Firmware version for device {DeviceId} is not compatible with cloud lookup, substituting SetId {SetId}.",
            deviceId, setId);
        return setId;
    }

    private bool OnlyOneAvailableVersionAndCurrentVersionIsNotEmpty(
        string currentVersion,
        List<(string Version, FirmwareComponentsVersions Components)> allCloudFirmwareData)
    {
        return allCloudFirmwareData.Count == 1 && !string.IsNullOrWhiteSpace(currentVersion);
    }

    private string FindBestMatchingFirmware(
        IEnumerable<(string Version, FirmwareComponentsVersions Components)> allCloudFirmwareData,
        FirmwareComponentsVersions deviceComponents)
    {
        // Cleared so that scores from an earlier call don't add into this one.
        versionToScore.Clear();
        foreach (var (cloudVersion, cloudComponents) in allCloudFirmwareData)
        {
            // TryAdd keeps an existing score, so repeated entries for one version add their
            // matches into a single total.
            versionToScore.TryAdd(cloudVersion, 0);
            // Nine pairings are tried, some across kinds: cloud Base and Bluetooth against device
            // Usb, and cloud Bc5 and Bc05 against device Bluetooth. Each pairing adds at most 1
            // per entry.
            CheckAndScore(cloudComponents.Base, cloudVersion, deviceComponents.Base);
            CheckAndScore(cloudComponents.Usb, cloudVersion, deviceComponents.Usb);
            CheckAndScore(cloudComponents.Bluetooth, cloudVersion, deviceComponents.Bluetooth);
            CheckAndScore(cloudComponents.Headset, cloudVersion, deviceComponents.Headset);
            CheckAndScore(cloudComponents.Base, cloudVersion, deviceComponents.Usb);
            CheckAndScore(cloudComponents.Bluetooth, cloudVersion, deviceComponents.Usb);
            CheckAndScore(cloudComponents.Bc5, cloudVersion, deviceComponents.Bluetooth);
            CheckAndScore(cloudComponents.Bc05, cloudVersion, deviceComponents.Bluetooth);
            CheckAndScore(cloudComponents.HeadsetLanguage, cloudVersion, deviceComponents.Usb);

            logger.LogTrace(
                "[{Id}] Comparing device components to cloud firmware \"{Cloudversion}\" with components {Cloudcomponents} scored {Value}",
                id,
                cloudVersion,
                cloudComponents,
                versionToScore[cloudVersion]);
        }

        // The caller rejects an empty list, so Aggregate has at least one score to start from.
        int bestScore = versionToScore.Values.Aggregate((previousBest, current) => current > previousBest ? current : previousBest);
        if (bestScore == 0)
        {
            return string.Empty; // no matching firmware found
        }

        // Ties give no answer: with scores A=3, B=3, C=1, two versions reach the best score, so
        // empty is returned; with A=3, B=2, A is returned.
        if (versionToScore.Count(v => v.Value >= bestScore) > 1) // Multiple best matches found
        {
            logger.LogDebug("[{Id}] Multiple versions match", id);
            return string.Empty;
        }

        return versionToScore.First(v => v.Value == bestScore).Key;
    }

    private void CheckAndScore(string cloudComponent, string cloudVersion, string deviceComponent)
    {
        // A blank value on either side leaves the score unchanged.
        if (string.IsNullOrWhiteSpace(cloudComponent) || string.IsNullOrWhiteSpace(deviceComponent))
        {
            return;
        }

        try
        {
            // The numeric comparison throws on anything that isn't plain hex, such as "1.2.3" or a
            // device value with a 0x prefix. In that case the trimmed, case-insensitive string
            // test is used instead.
            CompareComponentsAsNumeric(cloudComponent, cloudVersion, deviceComponent);
        }
        catch
        {
            CompareComponentsAsString(cloudComponent, cloudVersion, deviceComponent);
        }
    }

    private void CompareComponentsAsNumeric(string cloudComponent, string cloudVersion, string deviceComponent)
    {
        // Only the cloud value loses its 0x prefix. The reassignment is local, so the string
        // fallback still sees the original cloud text.
        cloudComponent = cloudComponent
            .Replace("0x", "")
            .Replace("0X", "");
        int parsedCloudComponementIntHexFormat = int.Parse(cloudComponent, System.Globalization.NumberStyles.HexNumber);
        int parsedDeviceComponementIntHexFormat = int.Parse(deviceComponent, System.Globalization.NumberStyles.HexNumber);
        // The device value is read both as hex and as decimal, so cloud "0x1A" (26) matches device
        // "1A" through hex and device "26" through decimal.
        bool isDeviceComponentNormalFormat = int.TryParse(deviceComponent, System.Globalization.NumberStyles.Integer, null, out int parsedDeviceComponentIntNormalFormat);

        if (parsedCloudComponementIntHexFormat == parsedDeviceComponementIntHexFormat ||
            (isDeviceComponentNormalFormat && parsedCloudComponementIntHexFormat == parsedDeviceComponentIntNormalFormat))
        {
            versionToScore[cloudVersion]++;
        }
    }

    private void CompareComponentsAsString(string cloudComponent, string cloudVersion, string deviceComponent)
    {
        // Example: cloud "1.2.3" and device " 1.2.3 " match after trimming.
        if (cloudComponent.Trim().ToLower() == deviceComponent.Trim().ToLower())
        {
            versionToScore[cloudVersion]++;
        }
    }
}
