/*
 * Looks up lens firmware releases through GraphQL queries and turns the responses into
 * SteppedFirmwareInfo or FirmwareInfo values. Each public method logs its inputs and issues one or
 * more queries, each with its own 30-second cancellation token. It then maps the result through a
 * null-tolerant mapper, so every string field comes back empty rather than null. Any exception is
 * logged and swallowed, so callers get an empty result instead of a fault and must check fields
 * such as Url themselves. Direct version lookups that yield no download URL fall back to scanning
 * the full release catalog for the nearest matching version.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LensControlService.Utilities;
using LensControlService.CloudConnectivity.GraphQl;
using LensControlService.CloudConnectivity.GraphQl.DataModel;
using Microsoft.Extensions.Logging;

namespace LensControlService.DfuExecution
{
    public class FirmwareVersionGetter : IFirmwareVersionGetter
    {
        /// <summary>
        /// Applied separately to every query through CreateTimeoutToken, so a fallback that makes a
        /// second query gets a fresh 30 seconds rather than sharing one budget.
        /// </summary>
        private static readonly TimeSpan defaultTimeout = TimeSpan.FromSeconds(30);
        
        private readonly ILogger<FirmwareVersionGetter> logger;
        private readonly IGraphQlQuery graphQlQuery;

        public FirmwareVersionGetter(
            ILogger<FirmwareVersionGetter> logger,
            IGraphQlQuery graphQlQuery)
        {
            this.logger = logger;
            this.graphQlQuery = graphQlQuery;
        }

        /// <summary>
        /// Asks for the stepped upgrade path from the current version, passing String.Empty as the
        /// target where GetFirmwareInfoByVersion forwards a caller-supplied one. A null response
        /// maps to a SteppedFirmwareInfo with empty fields and an empty SteppedVersionList, the
        /// same result the catch block gives on an exception.
        /// </summary>
        public async Task<SteppedFirmwareInfo> TryGetNewerSteppedFirmwareVersion(
            string lensProductId,
            string currentFirmwareVersion)
        {
            logger.LogDebug("TryGetNewerSteppedFirmwareVersion() lensProductId: {LensProductId}, currentFirmwareVersion: {CurrentFirmwareVersion}", lensProductId, currentFirmwareVersion);
            try
            {
                FirmwareResponse? steppedFirmwareResponse = await graphQlQuery.GetSteppedFirmwareInfoAsync(lensProductId, currentFirmwareVersion, String.Empty, CreateTimeoutToken());
                logger.LogDebug("Got response from GetSteppedFirmwareInfoAsync()");
                return MapToSteppedFirmwareInfo(steppedFirmwareResponse?.GetSteppedProductSoftwareByDeviceId);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Error in TryGetNewerSteppedFirmwareVersion()");
                return new SteppedFirmwareInfo();
            }
        }

        /// <summary>
        /// The list and the target come from two parts of the same response: every edge of
        /// SoftwareReleases, and the single AvailableProductSoftware version. Missing data at any
        /// level yields an empty list or empty string, never null, despite the nullable tuple
        /// element.
        /// </summary>
        public async Task<(List<FirmwareInfo>? firmwareVersionList, string targetVersion)> GetAvailableFirmwareVersions(string lensProductId)
        {
            logger.LogDebug("GetAvailableFirmwareVersions() lensProductId: {LensProductId}", lensProductId);

            try
            {
                FirmwareResponse? firmwareResponse = await graphQlQuery.GetAllFirmwareVersionsAsync(lensProductId, CreateTimeoutToken());
                logger.LogDebug("Got response from GetAllFirmwareVersionsAsync()");

                List<FirmwareInfo> listOfFirmware = firmwareResponse?.HardwareProduct?.SoftwareReleases?.Edges?.Select(MapToFirmwareInfo).ToList() ?? new List<FirmwareInfo>();
                string latestVersion = firmwareResponse?.HardwareProduct?.AvailableProductSoftware?.Version ?? string.Empty;
                return (listOfFirmware, latestVersion);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Error in GetAvailableFirmwareVersions()");
                return (new List<FirmwareInfo>(), string.Empty);
            }
        }

        /// <summary>
        /// isDirectVersionLookup chooses between querying one exact release and querying a stepped
        /// upgrade path from firmwareVersion toward targetVersion; targetVersion is not used on the
        /// direct path.
        /// </summary>
        public async Task<SteppedFirmwareInfo> GetFirmwareInfoByVersion(
            string lensProductId,
            string firmwareVersion,
            string targetVersion,
            bool isDirectVersionLookup = false)
        {
            logger.LogDebug("GetFirmwareInfoByVersion() lensProductId: {LensProductId}, firmwareVersion: {FirmwareVersion}, targetVersion: {TargetVersion}, isDirectVersionLookup: {IsDirectVersionLookup}",
                lensProductId, firmwareVersion, targetVersion, isDirectVersionLookup);
            
            try
            {
                SteppedFirmwareInfo firmwareInfo;
                
                // Direct version lookup - returns SoftwareReleases
                if (isDirectVersionLookup)
                {
                    FirmwareResponse? directResponse = await graphQlQuery.GetFirmwareInfoByVersionAsync(
                        lensProductId, 
                        firmwareVersion, 
                        CreateTimeoutToken());
                    
                    logger.LogDebug("Received direct firmware info for Lens product id: {LensProductId}", lensProductId);
                    // Only the first returned edge is used; an absent response or no edges produce
                    // an empty SteppedFirmwareInfo, whose blank Url then triggers the catalog
                    // fallback below.
                    firmwareInfo = directResponse?.HardwareProduct?.SoftwareReleases?.Edges?.Select(MapEdgeToSteppedFirmwareInfo).FirstOrDefault() ?? new SteppedFirmwareInfo();
                    
                    // Progressive prefix-based fallback if direct lookup returned no URL
                    if (string.IsNullOrWhiteSpace(firmwareInfo.Url))
                    {
                        // The fallback may return a release other than firmwareVersion, namely the
                        // nearest one the catalog has; its exceptions land in the catch below like
                        // those of the first query.
                        firmwareInfo = await GetFirmwareInfoByPrefixAsync(lensProductId, firmwareVersion);
                    }
                }
                // Stepped lookup - returns GetSteppedProductSoftware
                else
                {
                    FirmwareResponse? steppedResponse = await graphQlQuery.GetSteppedFirmwareInfoAsync(
                        lensProductId, 
                        firmwareVersion, 
                        targetVersion, 
                        CreateTimeoutToken());
                    
                    logger.LogDebug("Received stepped firmware info for Lens product id: {LensProductId}", lensProductId);
                    firmwareInfo = MapToSteppedFirmwareInfo(steppedResponse?.GetSteppedProductSoftwareByDeviceId);
                }
                
                return firmwareInfo;
            }
            catch (Exception ex)
            {
                // Any failure in either branch, including a query cancelled by its timeout token,
                // ends here with an all-empty result.
                logger.LogError(ex, "Error in GetFirmwareInfoByVersion()");
                return new SteppedFirmwareInfo();
            }
        }

        /// <summary>
        /// Fetches firmware info through a three-tier fallback:
        /// <list type="number">
        ///   <item>Fetch all available firmware versions and find the nearest newer edge (single API call).</item>
        ///   <item>If not found, <see cref="FindNearestNewerEdge"/> falls back to the edge with the closest version.</item>
        ///   <item>If no edge has a parseable version, a new <see cref="SteppedFirmwareInfo"/> is returned with empty fields.</item>
        /// </list>
        /// </summary>
        private async Task<SteppedFirmwareInfo> GetFirmwareInfoByPrefixAsync(string lensProductId, string firmwareVersion)
        {
            logger.LogDebug(
                "Direct firmware lookup returned no result for version {FirmwareVersion}, attempting progressive prefix-based fallback for LensProductId: {LensProductId}",
                firmwareVersion, lensProductId);
            
            // Fetch all available firmware versions from the API catalog
            List<Edge>? edges = (await graphQlQuery.GetAllFirmwareVersionsAsync(lensProductId, CreateTimeoutToken()))
                ?.HardwareProduct?.SoftwareReleases?.Edges;
            
            // A null response and an empty catalog are treated alike, and the version scan is
            // skipped.
            if (edges == null || edges.Count == 0)
            {
                logger.LogDebug(
                    "No firmware versions available for LensProductId: {LensProductId}",
                    lensProductId);
                return new SteppedFirmwareInfo();
            }
            
            // Find nearest newer version; FindNearestNewerEdge falls back to the closest version
            Edge? bestMatch = FindNearestNewerEdge(edges, firmwareVersion);
            
            // Null only when no edge had a non-blank version that VersionsHelper could compare,
            // since any such edge becomes at least the fallback.
            if (bestMatch is not null)
            {
                logger.LogInformation(
                    "Matched firmware version \"{MatchedVersion}\" (nearest >= \"{DeviceVersion}\") for LensProductId: {LensProductId}",
                    bestMatch.Node?.Version, firmwareVersion, lensProductId);
                return MapEdgeToSteppedFirmwareInfo(bestMatch);
            }
            
            logger.LogDebug(
                "No firmware version found for LensProductId: {LensProductId}, device version: {FirmwareVersion}",
                lensProductId, firmwareVersion);
            
            return new SteppedFirmwareInfo();
        }

        /// <summary>
        /// Finds the best edge to return for a firmware upgrade.
        ///
        /// Preference order:
        ///   1. If any edge has a version >= deviceVersion, return the one with the lowest such version
        ///      (e.g. device=78.0.0, available=[78.4.5, 80.0.0, 79.0.0] → 78.4.5).
        ///   2. Otherwise fall back to the edge whose comparison result with deviceVersion is smallest in magnitude.
        ///
        /// Versions that cannot be parsed by VersionsHelper are skipped entirely.
        /// Returns null only when no versions could be parsed at all.
        /// </summary>
        private static Edge? FindNearestNewerEdge(List<Edge> edges, string deviceVersion)
        {
            // bestNewer tracks the lowest version at or above the device version; bestFallback
            // tracks the smallest absolute comparison result in either direction. Both start null
            // and are filled only by edges whose version compared without throwing.
            Edge? bestNewer = null;
            Edge? bestFallback = null;

            foreach (Edge edge in edges)
            {
                string? version = edge.Node?.Version;
                // Blank versions are skipped before comparison, so neither candidate ever holds an
                // edge without a version, which is what the null-forgiving reads below rely on.
                if (string.IsNullOrWhiteSpace(version))
                    continue;

                try
                {
                    // Preference 1: lowest version that is >= deviceVersion
                    int signedDelta = VersionsHelper.Compare(version, deviceVersion);
                    // Example with device 78.0.0 and edges in order 79.0.0, 78.4.5: 79.0.0 becomes
                    // bestNewer, then Compare(78.4.5, 79.0.0) < 0 replaces it with 78.4.5. An
                    // equal version also qualifies, and on ties the earlier edge stays because the
                    // replacement test is strict.
                    if (signedDelta >= 0)
                    {
                        if (bestNewer is null ||
                            VersionsHelper.Compare(version, bestNewer.Node!.Version!) < 0)
                        {
                            bestNewer = edge;
                        }
                    }

                    // Preference 2: nearest regardless of direction (used only if no newer found)
                    if (bestFallback is null)
                    {
                        // The first comparable edge seeds the fallback unconditionally, so later
                        // edges always have a gap to compare against.
                        bestFallback = edge;
                    }
                    else
                    {
                        int currentGap = Math.Abs(signedDelta);
                        // The current fallback's gap is recomputed on each pass instead of being
                        // stored; the strict < keeps the earlier edge when gaps are equal.
                        int bestGap    = Math.Abs(VersionsHelper.Compare(bestFallback.Node!.Version!, deviceVersion));
                        if (currentGap < bestGap)
                        {
                            bestFallback = edge;
                        }
                    }
                }
                catch (ArgumentException)
                {
                    // Version string is not parseable — skip this edge
                }
            }

            // Any newer-or-equal edge wins over the fallback, even when the fallback's gap is
            // smaller.
            return bestNewer ?? bestFallback;
        }

        /// <summary>
        /// The source is not kept anywhere, so the token can only end by its timer, not by a
        /// caller's cancellation.
        /// </summary>
        private static CancellationToken CreateTimeoutToken()
        {
            var cts = new CancellationTokenSource();
            cts.CancelAfter(defaultTimeout);
            return cts.Token;
        }

        /// <summary>
        /// Maps a catalog edge; unlike MapToSteppedFirmwareInfo it leaves ProductSoftwareVersion
        /// and SteppedVersionList at whatever SteppedFirmwareInfo initializes them to.
        /// </summary>
        private static SteppedFirmwareInfo MapEdgeToSteppedFirmwareInfo(Edge? edge)
        {
            var node = edge?.Node;
            return new SteppedFirmwareInfo
            {
                Id = node?.Id ?? string.Empty,
                Version = node?.Version ?? string.Empty,
                Url = node?.ProductBuild?.ArchiveUrl ?? string.Empty,
                ReleaseNotes = node?.ProductBuild?.Rules?.ReleaseNotes ?? string.Empty
            };
        }

        /// <summary>
        /// Id and ProductSoftwareVersion come from ProductSoftware, while Version, Url and release
        /// notes come from its ProductBuild, so the two version fields can differ. A missing
        /// SteppedUpgradeVersionList becomes an empty list.
        /// </summary>
        private static SteppedFirmwareInfo MapToSteppedFirmwareInfo(GetSteppedProductSoftwareByDeviceId? stepped)
        {
            var productBuild = stepped?.ProductSoftware?.ProductBuild;
            return new SteppedFirmwareInfo
            {
                Id = stepped?.ProductSoftware?.Id ?? string.Empty,
                ProductSoftwareVersion = stepped?.ProductSoftware?.Version ?? string.Empty,
                Version = productBuild?.Version ?? string.Empty,
                Url = productBuild?.ArchiveUrl ?? string.Empty,
                ReleaseNotes = productBuild?.Rules?.ReleaseNotes ?? string.Empty,
                SteppedVersionList = stepped?.SteppedUpgradeVersionList ?? new List<string>()
            };
        }

        /// <summary>
        /// Same field mapping as MapEdgeToSteppedFirmwareInfo, producing the FirmwareInfo type that
        /// GetAvailableFirmwareVersions returns.
        /// </summary>
        private static FirmwareInfo MapToFirmwareInfo(Edge? edge)
        {
            var node = edge?.Node;
            return new FirmwareInfo
            {
                Id = node?.Id ?? string.Empty,
                Version = node?.Version ?? string.Empty,
                Url = node?.ProductBuild?.ArchiveUrl ?? string.Empty,
                ReleaseNotes = node?.ProductBuild?.Rules?.ReleaseNotes ?? string.Empty
            };
        }
    }
}
