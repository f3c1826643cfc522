namespace LensControlService.CloudConnectivity.GraphQl;

using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using CloudConnectivity.GraphQl.DataModel;
using CloudConnectivity.GraphQl.MemoryCache;
using Utilities.ConfigurationOptions;
using Events;
using GraphQL;
using GraphQL.Client.Abstractions;
using GraphQL.Client.Http;
using LensControlService.Interfaces;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Polly;
using Polly.Retry;
using static LensControlService.CloudConnectivity.GraphQl.DataModel.RegisteredDeviceModel;
using static LensControlService.CloudConnectivity.GraphQl.DataModel.RegisteredEndUserDeviceForTenantModel;
using static LensControlService.CloudConnectivity.GraphQl.DataModel.RegisteredEndUserDeviceModel;
using static LensControlService.CloudConnectivity.GraphQl.DataModel.ClientCredentialsFromTenantTokenModel;
using static LensControlService.CloudConnectivity.GraphQl.DataModel.ExchangePublicKeyModel;
using LensControlService.Utilities;
using Utilities.Json;
using Utilities.Logging;
using Utilities.Retry;

/// <summary>
/// A class that handles GraphQL queries and mutations to the cloud.
/// Implements a memory cache and a retry policy.
/// </summary>
public class GraphQlQuery : IGraphQlQuery, IDisposable
{
    private readonly double retryInterval;
    private readonly ILogger<GraphQlQuery> logger;
    private readonly IGraphQLClient graphQLClient;
    private readonly string releaseChannel;
    private readonly LensOptions lensOptions;
    private readonly ITrackableMemoryCache cache;
    private readonly ISubscription subscription;
    private readonly CancellationTokenSource eventLoopCancellation = new();
    /// <summary>
    /// Written by the event handlers on the subscription loop and read by query calls on other
    /// threads. Starts true, so queries run until a CloudUnavailable event arrives.
    /// </summary>
    private volatile bool isCloudAvailable = true;
    /// <summary>
    /// Mirrors isCloudAvailable so that waiters can block. The handlers always change both
    /// together.
    /// </summary>
    private readonly ManualResetEventSlim availabilityEvent = new(true);

    // Separate retry policies for different concerns
    private readonly AsyncRetryPolicy<GraphQLResponse<object>> loginRetryPolicy;
    private readonly AsyncRetryPolicy<GraphQLResponse<object>> generalRetryPolicy;

    // Event to notify subscribers about query failures
    public event Action<string>? QueryFailed;

    /// <summary>
    /// Initializes a new instance of the <see cref="GraphQlQuery"/> class.
    /// </summary>
    /// <param name="logger">Log writer.</param>
    /// <param name="lensOptions">Configuration options for retries.</param>
    /// <param name="graphQLClient">GraphQL client to use for queries.</param>
    /// <param name="channelProvider">Channel provider for release channel.</param>
    /// <param name="cache">Cache to use for queries to avoid redundant requests.</param>
    public GraphQlQuery(ILogger<GraphQlQuery> logger, IOptions<LensOptions> lensOptions, IGraphQLClient graphQLClient, IChannelProvider channelProvider, ITrackableMemoryCache cache, IBus eventBus)
    {
        this.logger = logger;
        this.graphQLClient = graphQLClient;
        this.cache = cache;
        this.releaseChannel = channelProvider.Channel;
        this.lensOptions = lensOptions.Value;

        // Subscribe to cloud availability events
        this.subscription = eventBus.Subscribe(nameof(GraphQlQuery));
        // The handlers only flip the flag and the event, which keeps the event loop from blocking
        // on queries.
        this.subscription.RegisterBlocking<CloudAvailable>(this.OnCloudAvailable);
        this.subscription.RegisterBlocking<CloudUnavailable>(this.OnCloudUnavailable);
        // The loop runs in the background without being awaited. Dispose stops it by cancelling
        // eventLoopCancellation.
        _ = Task.Run(async () => await this.subscription.WaitForEventsAsync(this.eventLoopCancellation.Token), CancellationToken.None);

        // Must be set before BuildRetryPolicy is called, because both policies read this base
        // interval.
        this.retryInterval = this.lensOptions.GraphQlRetryIntervalInSeconds;

        // Safety: ensure baseInterval is positive
        if (this.retryInterval <= 0)
        {
            this.retryInterval = 1.0;
        }

        int timeoutSeconds = this.lensOptions.GraphQlTimeoutInSeconds;

        // Login policy: same backoff parameters but using login retry window (defaults to 7 days if user sets 0)
        this.loginRetryPolicy = this.BuildRetryPolicy(timeoutSeconds, this.lensOptions.GraphQlLoginRetryWindowInHours, policyName: "Login");

        // General policy: same parameters, different window
        this.generalRetryPolicy = this.BuildRetryPolicy(timeoutSeconds, this.lensOptions.GraphQlGeneralRetryWindowInHours, policyName: "General");
    }

    /// <summary>
    /// Builds one Polly policy. The retry count is the length of the planner's plan, and each delay
    /// is read from that plan by attempt index.
    /// </summary>
    private AsyncRetryPolicy<GraphQLResponse<object>> BuildRetryPolicy(int timeoutSeconds, double retryWindowHours, string policyName)
    {
        double maxBackoffSeconds = this.lensOptions.GraphQlMaxBackoffSeconds;
        if (maxBackoffSeconds <= 0) maxBackoffSeconds = 600; // hard fallback if misconfigured
        if (retryWindowHours <= 0) retryWindowHours = 168; // fallback 7 days if misconfigured

        TimeSpan retryWindow = TimeSpan.FromHours(retryWindowHours);

        // A non-positive exponent falls back to 2.0. A negative jitter maximum becomes 0, which
        // disables jitter.
        double exponent = this.lensOptions.GraphQlBackoffExponent <= 0 ? 2.0 : this.lensOptions.GraphQlBackoffExponent;
        int jitterMaxMs = this.lensOptions.GraphQlRetryJitterMaxMilliseconds < 0 ? 0 : this.lensOptions.GraphQlRetryJitterMaxMilliseconds;

        // The cap never drops below 5 seconds. For example, a configured 2 gives 5.
        double capSeconds = Math.Max(maxBackoffSeconds, 5.0);
        ExponentialRetryWindowPlanner planner = new(this.retryInterval, exponent, capSeconds, retryWindow);
        // The plan is materialized once. The delay lambda indexes into it, and its count is the
        // retry count, so an empty plan means no retries.
        List<ExponentialRetryWindowPlanner.AttemptPlan> retryDelayList = [.. planner.GetPlan()];
        int computedRetryCount = retryDelayList.Count;
        // The total wait is the last entry's cumulative delay, or 0 when the plan is empty. It is
        // used only for logging.
        double totalDelaySeconds = retryDelayList.Any() ? retryDelayList.Last().CumulativeDelaySeconds : 0.0;

        this.logger.LogDebug("Configured {PolicyName} GraphQL retry policy: baseInterval={BaseInterval}s exponent={Exponent} cap={Cap}s retries={Retries} cumulativeDelaySeconds={CumulativeDelay}s timeoutPerAttempt={Timeout}s targetWindowHours={WindowHours} jitterMaxMs={JitterMax}", policyName, this.retryInterval, exponent, capSeconds, computedRetryCount, Math.Round(totalDelaySeconds, 2), timeoutSeconds, retryWindowHours, jitterMaxMs);

        return Policy
            .HandleResult<GraphQLResponse<object>>(response =>
            {
                // A response without errors is not handled, so it is returned as is.
                if (response.Errors == null || response.Errors.Length == 0)
                {
                    return false; // no errors
                }

                // A single permanent error anywhere in the list stops retrying for the whole
                // response, even if the other errors look transient.
                foreach (GraphQLError error in response.Errors)
                {
                    if (GraphQlErrorMessages.IsPermanentError(error.Message, out PermanentErrorType? errorType))
                    {
                        // The type is mapped to a label for the log only. It does not affect the
                        // decision.
                        string id = errorType switch
                        {
                            PermanentErrorType.Authentication => "authentication",
                            PermanentErrorType.NotFound => "not found",
                            PermanentErrorType.Validation => "validation",
                            _ => "unknown"
                        };
                        this.logger.LogInformation("Detected permanent {ErrorType} error in GraphQL response, will not retry: {ErrorMessage}", id, error.Message);
                        return false;
                    }
                }
                this.logger.LogTrace("GraphQL response contains transient errors, will retry with exponential backoff");
                // Reached only when no error in the list is permanent.
                return true;
            })
            .Or<Exception>(ex =>
            {
                // Exceptions are classified by message text with the same rules as response
                // errors. Any exception not matched as permanent is retried, including those
                // thrown for transient registration failures.
                if (GraphQlErrorMessages.IsPermanentError(ex.Message, out PermanentErrorType? errorType))
                {
                    string id = errorType switch
                    {
                        PermanentErrorType.Authentication => "authentication",
                        PermanentErrorType.NotFound => "not found",
                        PermanentErrorType.Validation => "validation",
                        _ => "unknown"
                    };
                    this.logger.LogError(ex, "Detected permanent {ErrorType} error in exception, will not retry: {ErrorMessage}", id, ex.Message);
                    return false;
                }
                return true;
            })
            .WaitAndRetryAsync(
                computedRetryCount,
                attempt =>
                {
                    // Polly numbers retries from 1. For example, retry 1 reads retryDelayList[0].
                    int zeroBased = attempt - 1;
                    // The index stays inside the plan because the retry count equals its length.
                    // The cap covers any index beyond it.
                    TimeSpan baseDelay = zeroBased < retryDelayList.Count
                        ? retryDelayList[zeroBased].DelayBeforeAttempt
                        : TimeSpan.FromSeconds(capSeconds);
                    // Jitter is added on top of the planned delay. For example, a planned 8 s with
                    // jitterMaxMs 500 gives between 8.0 and 8.5 s.
                    TimeSpan jitter = jitterMaxMs > 0 ? TimeSpan.FromMilliseconds(Jitterer.Next(0, jitterMaxMs)) : TimeSpan.Zero;
                    return baseDelay + jitter;
                },
                onRetryAsync: (response, timeSpan, attempt, context) =>
                {
                    // A retry triggered by a result has no exception, so one is created only for
                    // the log and the QueryFailed event.
                    Exception exception = response.Exception ?? new Exception("GraphQL response contains errors");

                    string exceptionContent = GetExceptionContent(exception);

                    this.logger.LogError(exception, "[{QueryOrMutationId}] Retry {Attempt}/{MaxAttempts} scheduled after {Delay}s (cap={Cap}s base={Base}s exponent={Exponent} windowHours={WindowHours} jitterMaxMs={JitterMax}) due to {ExceptionMessage} {ExceptionContent}",
                        context.OperationKey,
                        attempt,
                        computedRetryCount,
                        Math.Round(timeSpan.TotalSeconds, 2),
                        capSeconds,
                        this.retryInterval,
                        exponent,
                        retryWindowHours,
                        jitterMaxMs,
                        exception.Message,
                        exceptionContent);
                    // Raised once per scheduled retry, not when the final attempt fails.
                    this.QueryFailed?.Invoke(exception.Message);
                    return Task.CompletedTask;
                });
    }

    /// <summary>
    /// A response body exists only for HTTP-level failures.
    /// </summary>
    private static string GetExceptionContent(Exception exception) => exception is GraphQLHttpRequestException httpException ? httpException.Content?.ToString() : "No content available";

    public async Task<CallDurationResponse> GetCallUsageAsync(string jwt, string tenantId, DateTime timeStart, DateTime timeEnd, CancellationToken cancellationToken)
    {
        GraphQLHttpRequestWithAuthSupport request = new()
        {
            Authentication = new AuthenticationHeaderValue("Bearer", jwt),
            Query = "query CallDuration($tenantId: ID!, $timeRange: TimeRange!) {\r\n            tenant(id: $tenantId) {\r\n                analytics {\r\n                    callDuration(\r\n                        timeRange: $timeRange,\r\n                        increment: DAY,\r\n                        filterCurrentUser: true\r\n                    ) {\r\n                        byApp {\r\n                            appName\r\n                            timeSeries {\r\n                                totalSeconds\r\n                                datetime\r\n                            }\r\n                            totalSeconds\r\n                        }\r\n                    }\r\n                }\r\n            }\r\n        }",
            Variables = new
            {
                tenantId,
                timeRange = new
                {
                    timeStart,
                    timeEnd
                }
            }
        };

        return await this.ExecuteQueryAsync<CallDurationResponse>(request, cancellationToken);
    }

    /// <summary>
    /// Asynchronously gets the latest version of the firmware for a given PID from the cloud.
    /// </summary>
    /// <param name="pid">Hardware PID to query for.</param>
    /// <param name="cancellationToken">A token that allows cancellation of the asynchronous task.</param>
    /// <returns>
    /// A <see cref="Task"/> that represents the asynchronous operation that will return FirmwareResponse, containing version and archive URL on success or FAILED on error.
    /// </returns>
    public async Task<FirmwareResponse> GetNewestFirmwareVersionAsync(string pid, CancellationToken cancellationToken)
    {
        FirmwareResponse firmwareInformation = await this.ExecuteQueryAsync<FirmwareResponse>(new GraphQLRequest
        {
            Query = "query HardwareProduct($id: ID!, $releaseChannel: String) {\r\n            hardwareProduct(id: $id) {\r\n                availableProductSoftware(releaseChannel: $releaseChannel) {\r\n                    id\r\n                    version\r\n                    productBuild {\r\n                        archiveUrl\r\n                        rules {\r\n                            releaseNotes\r\n                        }\r\n                    }\r\n                }\r\n            }\r\n        }",
            Variables = new { id = pid, releaseChannel = this.releaseChannel }
        }, cancellationToken);

        // Compatibilty with previous versions of the product without release channel
        // If the availableProductSoftware is null, we try to get the latest version without release channel
        if (firmwareInformation.HardwareProduct.AvailableProductSoftware == null && this.releaseChannel != null)
        {
            // The fallback result replaces the first one entirely, even if it also has no
            // software.
            this.logger.LogDebug("Fallback execution of GetNewestFirmwareVersionAsync for pid: {Pid}", pid);
            firmwareInformation = await this.ExecuteQueryAsync<FirmwareResponse>(new GraphQLRequest
            {
                Query = "query HardwareProduct($id: ID!, $releaseChannel: String) {\r\n            hardwareProduct(id: $id) {\r\n                availableProductSoftware(releaseChannel: $releaseChannel) {\r\n                    id\r\n                    version\r\n                    productBuild {\r\n                        archiveUrl\r\n                        rules {\r\n                            releaseNotes\r\n                        }\r\n                    }\r\n                }\r\n            }\r\n        }",
                Variables = new { id = pid, releaseChannel = (string)null }
            }, cancellationToken);
        }
        // Null-conditional, because either query may return no available software.
        this.logger.LogDebug("Result for latest software for pid: {Pid} is version: {Version}", pid, firmwareInformation.HardwareProduct?.AvailableProductSoftware?.Version);
        return firmwareInformation;
    }

    /// <summary>
    /// Asynchronously gets stepped firmware information from SoftServe for a given PID, current version, and target firmware version.
    /// </summary>
    /// <param name="pid">Hardware PID to query for.</param>
    /// <param name="currentVersion">Current version of the device.</param>
    /// <param name="targetVersion">Target version of the firmware to retrieve.</param>
    /// <param name="cancellationToken">A token that allows cancellation of the asynchronous task.</param>
    /// <returns>
    /// A <see cref="Task"/> that represents the asynchronous operation that will return FirmwareResponse containing optimal firmware version, stepped version list, matched version, and current version.
    /// </returns>
    public async Task<FirmwareResponse> GetSteppedFirmwareInfoAsync(string pid, string currentVersion, string targetVersion, CancellationToken cancellationToken)
    {
        FirmwareResponse firmwareInformation = new();
        firmwareInformation = await this.ExecuteQueryAsync<FirmwareResponse>(new GraphQLRequest
        {
            Query = "query GetSteppedProductSoftwareByDeviceId(\r\n                $pid: String!,\r\n                $currentVersion: String,\r\n                $targetVersion: String,\r\n                $releaseChannel: String\r\n                ) {\r\n                getSteppedProductSoftwareByDeviceId(\r\n                    query: {\r\n                        pid: $pid\r\n                        currentVersion: $currentVersion\r\n                        targetVersion: $targetVersion\r\n                        releaseChannel: $releaseChannel\r\n                        }\r\n                        )\r\n                    {\r\n                    productSoftware {\r\n                    id\r\n                    version\r\n                    productBuild {\r\n                        archiveUrl\r\n                        version\r\n                        url\r\n                        rules {\r\n                        document\r\n                        releaseNotes\r\n                        }\r\n                    }\r\n                    }\r\n                    steppedUpgradeVersionList\r\n                    isExplicitTarget\r\n                    foundSoftware\r\n                }\r\n               }",
            Variables = new { pid, currentVersion, targetVersion, releaseChannel = this.releaseChannel }
        }, cancellationToken);

        // Falls back to no release channel only when the server answered, FoundSoftware is
        // explicitly false and a channel is set. Otherwise the first answer is kept.
        if (firmwareInformation?.GetSteppedProductSoftwareByDeviceId?.ProductSoftware == null && firmwareInformation.GetSteppedProductSoftwareByDeviceId != null && firmwareInformation.GetSteppedProductSoftwareByDeviceId.FoundSoftware == false && this.releaseChannel != null)
        {
            firmwareInformation = await this.ExecuteQueryAsync<FirmwareResponse>(new GraphQLRequest
            {
                Query = "query GetSteppedProductSoftwareByDeviceId(\r\n                $pid: String!,\r\n                $currentVersion: String,\r\n                $targetVersion: String,\r\n                $releaseChannel: String\r\n                ) {\r\n                getSteppedProductSoftwareByDeviceId(\r\n                    query: {\r\n                        pid: $pid\r\n                        currentVersion: $currentVersion\r\n                        targetVersion: $targetVersion\r\n                        releaseChannel: $releaseChannel\r\n                        }\r\n                        )\r\n                    {\r\n                    productSoftware {\r\n                    id\r\n                    version\r\n                    productBuild {\r\n                        archiveUrl\r\n                        version\r\n                        url\r\n                        rules {\r\n                        document\r\n                        releaseNotes\r\n                        }\r\n                    }\r\n                    }\r\n                    steppedUpgradeVersionList\r\n                    isExplicitTarget\r\n                    foundSoftware\r\n                }\r\n               }",
                Variables = new { pid, currentVersion, targetVersion, releaseChannel = (string)null }
            }, cancellationToken);
        }

        return firmwareInformation;
    }

    /// <summary>
    /// Asynchronously gets the matched firmware version from the cloud.
    /// </summary>
    /// <param name="deviceComponentsJson">Device components from the MTR API, each with a name and a version.</param>
    /// <param name="pid">Product ID.</param>
    /// <param name="version">Current product version. May be null.</param>
    /// <param name="cancellationToken">A token that allows cancellation of the asynchronous task.</param>
    /// <returns>
    /// A <see cref="Task"/> that represents the asynchronous operation that will return MatchedFirmwareResponse, containing version.
    /// </returns>
    public async Task<MatchedFirmwareResponse> GetMatchedFirmwareVersionAsync(List<DeviceComponentInput> deviceComponentsJson, string pid, string version, CancellationToken cancellationToken)
    {
        // Transform the list of DeviceComponentInput objects into a list of objects with lowercase property names,
        // so when serialized to JSON we don't get "null" values Ex. {"Name":"noPropertyName","Version":"noVersion"}
        List<object> formattedInput = [.. deviceComponentsJson.Select(component => new
        {
            name = component.Name,
            version = component.Version
        })];
        // The server receives deviceComponents as a JSON array of name and version objects, which
        // the query types as DeviceComponents.
        return await this.ExecuteQueryAsync<MatchedFirmwareResponse>(new GraphQLRequest
        {
            Query = "query GetSoftServeMatchedVersion(\r\n            $deviceComponents: DeviceComponents,\r\n            $pid: String!,\r\n            $version: String\r\n            ) {\r\n                getSoftServeMatchedVersion(\r\n                    query: {\r\n                    deviceComponents: $deviceComponents,\r\n                    pid: $pid,\r\n                    version: $version\r\n                    }\r\n                )\r\n                }",
            Variables = new
            {
                deviceComponents = formattedInput,
                pid,
                version
            }
        }, cancellationToken);
    }

    /// <summary>
    /// Asynchronously gets all firmware versions from the cloud.
    /// </summary>
    /// <param name="pid">Hardware PID to query for.</param>
    /// <param name="cancellationToken">A token that allows cancellation of the asynchronous task.</param>
    /// <returns>
    /// A <see cref="Task"/> that represents the asynchronous operation that will return FirmwareResponse, containing version and archive URL for all versions on success.
    /// </returns>
    public async Task<FirmwareResponse> GetAllFirmwareVersionsAsync(string pid, CancellationToken cancellationToken)
    {
        // The first page becomes the accumulator and later pages' edges are appended to it. The
        // returned pageInfo and availableProductSoftware therefore come from the first page.
        FirmwareResponse finalFirmwareResponse = null;
        string? endCursor = null;
        bool firstIteration = true;
        // Declared outside the loop because the while condition reads the most recent page.
        FirmwareResponse firmwareInformation;
        do
        {
            firmwareInformation = await this.ExecuteQueryAsync<FirmwareResponse>(new GraphQLRequest
            {
                Query = "query HardwareProducts($id: ID!, $cursor: Cursor, $releaseChannel: String) {\r\n            hardwareProduct(id: $id) {\r\n                softwareReleases(\r\n                    params: {\r\n                        limit: 50\r\n                        cursor: $cursor\r\n                    }\r\n                ) {\r\n                    pageInfo {\r\n                        endCursor\r\n                        hasNextPage\r\n                    }\r\n                    edges {\r\n                        node {\r\n                            id\r\n                            version\r\n                            productBuild {\r\n                                archiveUrl\r\n                                rules {\r\n                                    releaseNotes\r\n                                    document\r\n                                }\r\n                            }\r\n                        }\r\n                    }\r\n                }\r\n                availableProductSoftware(releaseChannel: $releaseChannel) {\r\n                    version\r\n                }\r\n            }\r\n        }",
                Variables = new { id = pid, cursor = endCursor, releaseChannel = this.releaseChannel }
            }, cancellationToken);

            // Compatibilty with previous versions of the product without release channel
            // If the availableProductSoftware is null, we try to get the latest version without release channel
            if (firstIteration && firmwareInformation.HardwareProduct.AvailableProductSoftware == null && this.releaseChannel != null)
            {
                this.logger.LogDebug("Fallback execution of GetAllFirmwareVersionsAsync for pid: {Pid}", pid);
                firmwareInformation = await this.ExecuteQueryAsync<FirmwareResponse>(new GraphQLRequest
                {
                    Query = "query HardwareProducts($id: ID!, $cursor: Cursor, $releaseChannel: String) {\r\n            hardwareProduct(id: $id) {\r\n                softwareReleases(\r\n                    params: {\r\n                        limit: 50\r\n                        cursor: $cursor\r\n                    }\r\n                ) {\r\n                    pageInfo {\r\n                        endCursor\r\n                        hasNextPage\r\n                    }\r\n                    edges {\r\n                        node {\r\n                            id\r\n                            version\r\n                            productBuild {\r\n                                archiveUrl\r\n                                rules {\r\n                                    releaseNotes\r\n                                    document\r\n                                }\r\n                            }\r\n                        }\r\n                    }\r\n                }\r\n                availableProductSoftware(releaseChannel: $releaseChannel) {\r\n                    version\r\n                }\r\n            }\r\n        }",
                    Variables = new { id = pid, cursor = endCursor, releaseChannel = (string)null }
                }, cancellationToken);
            }

            // The query asks for 50 releases per page. For example, 120 releases take three
            // requests (50, 50 and 20).
            endCursor = firmwareInformation.HardwareProduct.SoftwareReleases.PageInfo.EndCursor;
            if (finalFirmwareResponse == null)
            {
                finalFirmwareResponse = firmwareInformation;
            }
            else
            {
                finalFirmwareResponse.HardwareProduct.SoftwareReleases.Edges.AddRange(firmwareInformation.HardwareProduct.SoftwareReleases.Edges);
            }

            firstIteration = false;
        } while (firmwareInformation.HardwareProduct.SoftwareReleases.PageInfo.HasNextPage);

        return finalFirmwareResponse;
    }

    /// <summary>
    /// Asynchronously gets the firmware version from the cloud.
    /// </summary>
    /// <param name="pid">Hardware PID to query for.</param>
    /// <param name="firmwareVersion">Firmware version to query for.</param>
    /// <param name="cancellationToken">A token that allows cancellation of the asynchronous task.</param>
    /// <returns>A Task that represents the asynchronous operation that will return the firmware version and archive URL.</returns>
    public async Task<FirmwareResponse> GetFirmwareInfoByVersionAsync(string pid, string firmwareVersion, CancellationToken cancellationToken)
    {
        return await this.ExecuteQueryAsync<FirmwareResponse>(new GraphQLRequest
        {
            Query = "query HardwareProducts($id: ID!, $version: String!) {\r\n            hardwareProduct(id: $id) {\r\n                softwareReleases(\r\n                    params: {\r\n                        filter: [\r\n                            { value: $version, field: version, comparisonOperator: EQUAL }\r\n                        ]\r\n                    }\r\n                ) {\r\n                    edges {\r\n                        node {\r\n                            id\r\n                            version\r\n                            productBuild {\r\n                                archiveUrl\r\n                                rules {\r\n                                    releaseNotes\r\n                                }\r\n                            }\r\n                        }\r\n                    }\r\n                }\r\n            }\r\n        }",
            Variables = new { id = pid, version = firmwareVersion }
        }, cancellationToken);
    }

    /// <summary>
    /// Asynchronously gets the custom metadata rules document for a given firmware version from the cloud.
    /// </summary>
    /// <param name="pid">Hardware PID to query for.</param>
    /// <param name="firmwareVersion">Firmware version to query for.</param>
    /// <param name="cancellationToken">A token that allows cancellation of the asynchronous task.</param>
    /// <returns>A Task that represents the asynchronous operation that will return the metadata document associated with the given firmware version and archive URL.</returns>
    public async Task<FirmwareResponse> GetMetadataRulesJsonDocumentForFirmwareVersionAsync(string pid, string firmwareVersion, CancellationToken cancellationToken)
    {
        return await this.ExecuteQueryAsync<FirmwareResponse>(new GraphQLRequest
        {
            Query = "query HardwareProducts($id: ID!, $version: String!) {\r\n            hardwareProduct(id: $id) {\r\n                softwareReleases(\r\n                    params: {\r\n                        filter: [\r\n                            { value: $version, field: version, comparisonOperator: EQUAL }\r\n                        ]\r\n                    }\r\n                ) {\r\n                    edges {\r\n                        node {\r\n                            version\r\n                            productBuild {\r\n                                rules {\r\n                                    document\r\n                                }\r\n                            }\r\n                        }\r\n                    }\r\n                }}}",
            Variables = new { id = pid, version = firmwareVersion }
        }, cancellationToken);
    }

    /// <summary>
    /// Asynchronously gets the public IP address of the client.
    /// </summary>
    /// <param name="cancellationToken">A token that allows cancellation of the asynchronous task.</param>
    /// <returns>
    /// A <see cref="Task"/> that represents the asynchronous operation that will return the public IP address.
    /// </returns>
    public async Task<RootGetMyIp> GetMyPublicIpAsync(CancellationToken cancellationToken)
    {
        return await this.ExecuteQueryAsync<RootGetMyIp>(new GraphQLRequest
        {
            Query = "query {\r\n            getMyIp {\r\n                ip\r\n            }\r\n        }"
        }, cancellationToken);
    }

    /// <summary>
    /// Asynchronously registers the device with the cloud.
    /// </summary>
    /// <param name="deviceId">The device id to register.</param>
    /// <param name="deviceName">The device display name to register.</param>
    /// <param name="sipMailbox">The device SIP mailbox to register.</param>
    /// <param name="token">The device token to register.</param>
    /// <param name="tenantToken">The tenant token to use for registration.</param>
    /// <param name="roomType">The device room type to register.</param>
    /// <param name="cancellationToken">A token that allows cancellation of the asynchronous task.</param>
    /// <returns>
    /// A <see cref="Task"/> that represents the asynchronous operation that will return the registration data.
    /// </returns>
    public async Task<RegisteredDeviceModelRootObject> RegisterDeviceAsync(string deviceId, string deviceName, string sipMailbox, string token, string tenantToken, string roomType, CancellationToken cancellationToken)
    {
        // The string is interpolated without holes, so doubled braces become single braces.
        // Removing the $ requires undoubling them.
        return await this.ExecuteMutationAsync<RegisteredDeviceModelRootObject>(
            new GraphQLRequest
            {
                Query = $"mutation registerMTRDevice($deviceId: String!, $deviceName: String!, $sipMailbox: String!, $token: String!, $tenantToken: String!, $roomType: String!) {{\r\n            registerMTRDevice(device: {{ deviceId: $deviceId, deviceName: $deviceName, sipMailbox: $sipMailbox, token: $token, tenantToken: $tenantToken, roomType: $roomType}}) {{\r\n                error\r\n                success\r\n                deviceId\r\n                deviceKey\r\n                idScope\r\n                tenantId\r\n            }}\r\n        }}",
                Variables = new { deviceId, deviceName, sipMailbox, token, tenantToken, roomType }
            },
            cancellationToken,
            useLoginPolicy: true);
    }

    /// <summary>
    /// Retrieves the device catalog name for a given LensProductId.
    /// </summary>
    /// <param name="pid">The LensProductId of the device.</param>
    /// <param name="cancellationToken">A token to signal cancellation of the operation.</param>
    /// <returns>
    /// A task that represents the asynchronous operation. The task result contains a <see cref="ProductCatalogResponse"/>
    /// with the device catalog name if found; otherwise, null.
    /// </returns>
    public async Task<ProductCatalogResponse> GetDeviceCatalogDataAsync(string pid, CancellationToken cancellationToken)
    {
        // ExecuteQueryAsync turns every failure except cancellation into GraphQlQueryException, so
        // these two catches make a failed query return null instead of throwing.
        try
        {
            ProductCatalogResponse response = await this.ExecuteQueryAsync<ProductCatalogResponse>(new GraphQLRequest
            {
                Query = "query HardwareProduct($hardwareProductId: ID!, $parameters: CatalogImageConnectionParams!) {\r\n            hardwareProduct(id: $hardwareProductId) {\r\n                name\r\n                metadata {\r\n                    quickStartUrl\r\n                    userGuideUrl\r\n                }\r\n                productImages(params: $parameters) {\r\n                    edges {\r\n                        node {\r\n                            url\r\n                            tags {\r\n                                key\r\n                                value\r\n                            }\r\n                        }\r\n                    }\r\n                }\r\n                hardwareModel {\r\n                    launchDate\r\n                    endOfLifeDate\r\n                    supportedByClients {\r\n                          productId\r\n                          version\r\n                        }\r\n                } \r\n            }\r\n        }",
                Variables = new { hardwareProductId = pid, parameters = new { limit = 50 } }
            }, cancellationToken);

            // A missing name is logged as a failure, but the response is still returned to the
            // caller.
            if (response.HardwareProduct.Name == null)
            {
                this.logger.LogError("GetDeviceCatalogDataAsync failed for pid: {Pid}", pid);
            }
            else
            {
                this.logger.LogDebug("Result name for device with pid: {Pid} is: {Name}", pid, response.HardwareProduct.Name);
            }

            return response;
        }
        catch (OperationCanceledException)
        {
            // Cancellation here also covers cancelling while waiting for cloud recovery, not only
            // a timeout.
            this.logger.LogDebug("GetDeviceCatalogDataAsync timed out for device with LensProductId: {Pid}", pid);
        }
        catch (GraphQlQueryException ex)
        {
            this.logger.LogError(ex, "GetDeviceCatalogDataAsync error executing query: {Error}", ex.Message);
        }

        return null;
    }

    /// <summary>
    /// Registers an end user device for tenant management.
    /// This is specifically for end users without Teams/Intune, using tenant-level authentication.
    /// </summary>
    /// <param name="deviceId">The device ID to register.</param>
    /// <param name="tenantToken">The tenant token used for authentication.</param>
    /// <param name="cancellationToken">Cancellation token for the operation.</param>
    /// <returns>The registration response containing device credentials if successful.</returns>
    public async Task<RegisteredEndUserDeviceForTenantModelRootObject> RegisterEndUserDeviceForTenantAsync(string deviceId, string tenantToken, CancellationToken cancellationToken)
    {
        // Goes through ExecuteRegistrationMutationAsync, so a success=false answer with a
        // transient error message is retried, not only network failures.
        return await this.ExecuteRegistrationMutationAsync<RegisteredEndUserDeviceForTenantModelRootObject>(
            new GraphQLRequest
            {
                Query = "mutation registerEndUserDeviceForTenant($deviceId: String, $tenantToken: String) {\r\n            registerEndUserDeviceForTenant(registerRequest: { deviceId: $deviceId, tenantToken: $tenantToken }) {\r\n                success\r\n                error\r\n                deviceId\r\n                deviceKey\r\n                idScope\r\n                tenantId\r\n            }\r\n        }",
                Variables = new { deviceId, tenantToken }
            },
            response => (response?.RegisterEndUserDeviceForTenant?.Success == true,
                        response?.RegisterEndUserDeviceForTenant?.Error),
            cancellationToken);
    }

    /// <summary>
    /// Registers an end user device with Microsoft Teams authentication.
    /// This is for devices registered through Microsoft Teams/Intune.
    /// </summary>
    /// <param name="jwt">The Microsoft Teams JWT token.</param>
    /// <param name="deviceId">The device ID to register.</param>
    /// <param name="tenantId">The tenant ID.</param>
    /// <param name="cancellationToken">Cancellation token for the operation.</param>
    /// <returns>The registration response containing device credentials if successful.</returns>
    public async Task<RegisteredEndUserDeviceModelRootObject> RegisterEndUserDeviceAsync(string jwt, string deviceId, string tenantId, CancellationToken cancellationToken)
    {
        GraphQLHttpRequestWithAuthSupport request = new()
        {
            Authentication = new AuthenticationHeaderValue("Bearer", jwt),
            Query = "mutation registerEndUserDevice($deviceId: String, $tenantId: String) {\r\n            registerEndUserDevice(device: { deviceId: $deviceId, tenantId: $tenantId }) {\r\n                success\r\n                error\r\n                deviceId\r\n                deviceKey\r\n                idScope\r\n                tenantId\r\n            }\r\n        }",
            Variables = new { deviceId, tenantId }
        };

        // Uses the plain mutation path, so a success=false answer reaches the caller without a
        // registration retry.
        return await this.ExecuteMutationAsync<RegisteredEndUserDeviceModelRootObject>(
            request,
            cancellationToken,
            useLoginPolicy: true);
    }

    public async Task<ClientCredentialsFromTenantTokenModelRootObject> ClientCredentialsFromTenantTokenAsync(string tenantToken, CancellationToken cancellationToken)
    {
        return await this.ExecuteMutationAsync<ClientCredentialsFromTenantTokenModelRootObject>(new GraphQLRequest
        {
            Query = "mutation clientCredentialsFromTenantToken($tenantToken: String!) {\r\n            clientCredentialsFromTenantToken(tenantToken: $tenantToken) {\r\n                id\r\n                secret\r\n            }\r\n        }",
            Variables = new { tenantToken }
        }, cancellationToken, useLoginPolicy: true);
    }

    /// <summary>
    /// Exchanges the client's RSA public key for the user and returns the server's public key and IV for E2EE key derivation.
    /// </summary>
    /// <param name="clientVector">Base64 encoded client initialization vector.</param>
    /// <param name="clientPublicKey">Base64 encoded client RSA public key.</param>
    /// <param name="userOID">User's Object ID from OAuth token.</param>
    /// <param name="tenantToken">Tenant-specific token for authentication.</param>
    /// <param name="cancellationToken">A token that allows cancellation of the asynchronous task.</param>
    /// <returns>
    /// A <see cref="Task"/> that represents the asynchronous operation that will return the exchanged public key and server IV.
    /// </returns>
    public async Task<ExchangePublicKeyModelRootObject> ExchangePublicKeyAsync(string clientVector, string clientPublicKey, string userOID, string tenantToken, CancellationToken cancellationToken)
    {
        // Mutations bypass the cache, so each key exchange gets a fresh server key and vector.
        // LensEncryption passes a P-256 SubjectPublicKeyInfo here.
        return await this.ExecuteMutationAsync<ExchangePublicKeyModelRootObject>(new GraphQLRequest
        {
            Query = "mutation exchangePublicKey($clientVector: String!, $clientPublicKey: String!, $userOID: String!, $tenantToken: String!) {\r\n            exchangePublicKey(clientVector: $clientVector, clientPublicKey: $clientPublicKey, userOID: $userOID, tenantToken: $tenantToken) {\r\n                success\r\n                serverPublicKey\r\n                serverVector\r\n            }\r\n        }",
            Variables = new { clientVector, clientPublicKey, userOID, tenantToken }
        }, cancellationToken, useLoginPolicy: true);
    }

    /// <summary>
    /// Asynchronously gets pending tenant accessor invitations for the current user.
    /// </summary>
    /// <param name="jwt">JWT token for authentication.</param>
    /// <param name="cancellationToken">A token that allows cancellation of the asynchronous task.</param>
    /// <returns>
    /// A <see cref="Task"/> that represents the asynchronous operation that will return the user invites or null if an error occurs.
    /// </returns>
    public async Task<UserInvites> GetTenantAccesorInvitationsAsync(string jwt, CancellationToken cancellationToken)
    {
        GraphQLHttpRequestWithAuthSupport request = new()
        {
            Authentication = new AuthenticationHeaderValue("Bearer", jwt),
            Query = @"
        query {
            userInvites {
                invites {
                    id
                    email
                    created_at
                    resource_id
                    resource_type
                    role_name
                    invited_by_accessor_id
                    invited_by_email
                    tenant_name
                    accepted_at
                }
            }
        }"
        };

        // catch (Exception) also catches cancellation, so this returns null rather than throwing
        // OperationCanceledException.
        try
        {
            UserInvitesResponse response = await this.ExecuteQueryAsync<UserInvitesResponse>(request, cancellationToken);
            return response?.UserInvites;
        }
        catch (Exception ex)
        {
            this.logger.LogError(ex, "Error occurred while getting pending invites");
            return null;
        }
    }

    /// <summary>
    /// Asynchronously accepts a tenant accessor invitation.
    /// </summary>
    /// <param name="jwt">JWT token for authentication.</param>
    /// <param name="id">The invite ID to accept.</param>
    /// <param name="cancellationToken">A token that allows cancellation of the asynchronous task.</param>
    /// <returns>
    /// A <see cref="Task"/> that represents the asynchronous operation that will return the invitation result with ID on success or null on failure.
    /// </returns>
    public async Task<InvitationResult> AcceptTenantAccesorInvitationAsync(string jwt, string id, CancellationToken cancellationToken)
    {
        GraphQLHttpRequestWithAuthSupport request = new()
        {
            Authentication = new AuthenticationHeaderValue("Bearer", jwt),
            Query = @"
        mutation acceptUserInvite($code: ID!) {
            acceptUserInvite(code: $code) {
                invite {
                    id
                    resource_id
                }
            }
        }",
            Variables = new { code = id }
        };

        try
        {
            TenantAccessorAcceptUserInviteResponse response = await this.ExecuteMutationAsync<TenantAccessorAcceptUserInviteResponse>(request, cancellationToken);
            // On success the result carries only the returned id. On any failure, including
            // cancellation, it carries the requested id and the exception message.
            return new InvitationResult(response.UserInviteData.Invite.Id ?? null);
        }
        catch (Exception ex)
        {
            this.logger.LogError(ex, "Error accepting invite with id: {Id}", id);
            return new InvitationResult(id, ex.Message);
        }
    }

    /// <summary>
    /// Asynchronously declines a tenant accessor invitation.
    /// </summary>
    /// <param name="jwt">JWT token for authentication.</param>
    /// <param name="id">The invite ID to decline.</param>
    /// <param name="cancellationToken">A token that allows cancellation of the asynchronous task.</param>
    /// <returns>
    /// A <see cref="Task"/> that represents the asynchronous operation that will return the invitation result with ID on success or null on failure.
    /// </returns>
    public async Task<InvitationResult> DeclineTenantAccesorInvitationAsync(string jwt, string id, CancellationToken cancellationToken)
    {
        GraphQLHttpRequestWithAuthSupport request = new()
        {
            Authentication = new AuthenticationHeaderValue("Bearer", jwt),
            Query = @"
        mutation rejectUserInvite($code: ID!) {
            rejectUserInvite(code: $code) {
                invite {
                    id
                }
            }   
        }",
            Variables = new { code = id }
        };

        try
        {
            TenantAccessorDeclineUserInviteResponse response = await this.ExecuteMutationAsync<TenantAccessorDeclineUserInviteResponse>(request, cancellationToken);
            // The null-conditional chain turns an empty payload into a result with a null id
            // instead of an exception.
            return new InvitationResult(response?.UserInviteData?.Invite?.Id);
        }
        catch (Exception ex)
        {
            // The returned error is this fixed text, not the exception message as in the accept
            // path.
            string message = "Error declining invite with id: " + id;
            this.logger.LogError(ex, message);
            return new InvitationResult(id, message);
        }
    }

    /// <summary>
    /// Retrieves product images data for a given LensProductId.
    /// </summary>
    /// <param name="pid">The LensProductId of the hardware product.</param>
    /// <param name="cancellationToken">A token to signal cancellation of the operation.</param>
    /// <returns>
    /// A task that represents the asynchronous operation. The task result contains a <see cref="ProductImagesCatalogResponse"/>
    /// with the product images if found; otherwise, null.
    /// </returns>
    public async Task<ProductImagesCatalogResponse> GetProductImagesDataAsync(string pid, CancellationToken cancellationToken)
    {
        // Same null-on-failure contract as GetDeviceCatalogDataAsync.
        try
        {
            ProductImagesCatalogResponse response = await this.ExecuteQueryAsync<ProductImagesCatalogResponse>(new GraphQLRequest
            {
                Query = "\r\n        query HardwareProduct($hardwareProductId: ID!, $parameters: CatalogImageConnectionParams!) {\r\n            hardwareProduct(id: $hardwareProductId) {\r\n                name\r\n                productImages(params: $parameters) {\r\n                    edges {\r\n                        node {\r\n                            url\r\n                            tags {\r\n                                key\r\n                                value\r\n                            }\r\n                        }\r\n                    }\r\n                }\r\n            }\r\n        }",
                Variables = new { hardwareProductId = pid, parameters = new { limit = 50 } }
            }, cancellationToken);

            if (response.HardwareProduct.Name == null)
            {
                this.logger.LogError("GetProductImagesDataAsync failed for pid: {Pid}", pid);
            }
            else
            {
                this.logger.LogDebug("Result name for device with pid: {Pid} is: {Name}", pid, response.HardwareProduct.Name);
            }

            return response;
        }
        catch (OperationCanceledException)
        {
            this.logger.LogDebug("GetProductImagesDataAsync timed out for device with LensProductId: {Pid}", pid);
        }
        catch (GraphQlQueryException ex)
        {
            this.logger.LogError(ex, "GetProductImagesDataAsync error executing query: {Error}", ex.Message);
        }

        return null;
    }

    /// <summary>
    /// Asynchronously gets cloud-supported settings for a given PID and firmware version.
    /// </summary>
    /// <param name="pid">Hardware PID to query for.</param>
    /// <param name="firmwareVersion">Firmware version to query for.</param>
    /// <param name="cancellationToken">A token that allows cancellation of the asynchronous task.</param>
    /// <returns>A Task that represents the asynchronous operation that will return the settings list.</returns>
    public async Task<GlobalSettingsResponse> GetCloudSupportedSettingsForDeviceAsync(string pid, string firmwareVersion, CancellationToken cancellationToken)
    {
        return await this.ExecuteQueryAsync<GlobalSettingsResponse>(new GraphQLRequest
        {
            Query = @"
        query GlobalSettings($pid: String, $version: String) {
            globalSettings(pid: $pid, version: $version) {
                label {
                    text
                }
            }
        }",
            Variables = new { pid, version = firmwareVersion }
        }, cancellationToken);
    }

    /// <summary>
    /// Asynchronously executes a GraphQL query using the standard retry policy.
    /// </summary>
    /// <typeparam name="T">The type of the response.</typeparam>
    /// <param name="request">GraphQL request.</param>
    /// <param name="cancellationToken">A token that allows cancellation of the asynchronous task.</param>
    /// <returns>The response, or an exception if the query fails.</returns>
    private async Task<T> ExecuteQueryAsync<T>(GraphQLRequest request, CancellationToken cancellationToken)
    {
        return await this.ExecuteQueryAsync<T>(request, cancellationToken, useLoginPolicy: false);
    }

    /// <summary>
    /// Asynchronously executes a GraphQL query with a specified retry policy.
    /// </summary>
    /// <typeparam name="T">The type of the response.</typeparam>
    /// <param name="request">GraphQL request.</param>
    /// <param name="cancellationToken">A token that allows cancellation of the asynchronous task.</param>
    /// <param name="useLoginPolicy">If true, uses the login retry policy; otherwise uses the general retry policy.</param>
    /// <returns>The response, or an exception if the query fails.</returns>
    private async Task<T> ExecuteQueryAsync<T>(GraphQLRequest request, CancellationToken cancellationToken, bool useLoginPolicy)
    {
        // Login and general policies differ only in their retry window.
        AsyncRetryPolicy<GraphQLResponse<object>> retryPolicy = useLoginPolicy ? this.loginRetryPolicy : this.generalRetryPolicy;
        string policyName = useLoginPolicy ? "Login" : "General";

        // This id marks every log line of the call, including retry logs through the Polly
        // context.
        string id = Identifier.New(8);
        // The cache is checked before the availability wait, so cached answers are served even
        // while the cloud is marked unavailable.
        string cacheKey = CacheConfigurationProvider.GenerateCacheKey(request);
        if (this.cache.TryGetValue(cacheKey, out T? cachedResponse))
        {
            this.logger.LogTrace("[{QueryId}] Cache exists for query starting with: {Query}", id, CacheConfigurationProvider.ExtractTwoFirstWordsPartFromQuery(request.Query));
            return cachedResponse;
        }

        try
        {
            this.logger.LogDebug("[{QueryId}] Starting execution of GraphQL query using {PolicyName} retry policy: {Query} using variables: {Variables}", id, policyName, request.Query, request.Variables);

            // Wait for cloud availability if currently unavailable
            if (!this.isCloudAvailable)
            {
                this.logger.LogInformation("[{QueryId}] Cloud unavailable before query execution, pausing indefinitely until network recovery...", id);

                // Waits without a timeout. False means the call was cancelled, or the cloud went
                // down again right after the wake-up, and both are reported as cancellation.
                if (!await this.WaitForAvailabilityAsync(cancellationToken))
                {
                    this.logger.LogInformation("[{QueryId}] Query cancelled while waiting for cloud recovery", id);
                    throw new OperationCanceledException("Query cancelled while waiting for cloud availability", cancellationToken);
                }

                this.logger.LogInformation("[{QueryId}] Cloud recovered, proceeding with query execution", id);
            }

            // When retries run out, Polly returns the last failing response, and the error check
            // below turns it into an exception. A permanent error comes back at once without
            // retries.
            GraphQLResponse<object> response = await retryPolicy.ExecuteAsync(
                async (ctx, ct) => await this.graphQLClient.SendQueryAsync<object>(request, ct), new Context(id), cancellationToken);

            // Throw exception for failed retries if any
            this.ThrowIfResponseHasErrors(response, id);

            // Cache the deserialized result of the successful response if content is found
            T? result = DeserializeResponse<T>(response);

            // A JSON null payload deserializes to null and is not cached, so the next call queries
            // again.
            if (result is not null)
            {
                // Only error-free responses get this far, so failures are never cached.
                this.cache.Set(request.Query, cacheKey, result);
            }

            // Sensitive properties are masked before the response is logged.
            this.logger.LogDebug("[{QueryId}] Query executed successfully with response[{PrintableResponse}]", id, PrintableResponse(response));

            return result;
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown unwrapped so callers can tell it apart from failures.
            this.logger.LogWarning("[{QueryId}] GraphQL query execution canceled", id);
            throw;
        }
        catch (Exception ex)
        {
            // Permanent errors, exhausted retries and parse failures all end up here and are
            // wrapped in GraphQlQueryException, including one already thrown by the error check.
            string message = $"[{id}] GraphQL response contains errors or cannot be parsed: {ex.Message}";
            this.logger.LogError(ex, message);
            throw new GraphQlQueryException(message, ex);
        }
    }

    /// <summary>
    /// Asynchronously executes a mutation using the standard retry policy.
    /// </summary>
    /// <typeparam name="T">The type of the response.</typeparam>
    /// <param name="mutation">GraphQL request.</param>
    /// <param name="cancellationToken">A token that allows cancellation of the asynchronous task.</param>
    /// <returns>The response, or an exception if the query fails.</returns>
    private async Task<T> ExecuteMutationAsync<T>(GraphQLRequest mutation, CancellationToken cancellationToken)
    {
        return await this.ExecuteMutationAsync<T>(mutation, cancellationToken, useLoginPolicy: false);
    }

    /// <summary>
    /// Asynchronously executes a mutation with a specified retry policy.
    /// </summary>
    /// <typeparam name="T">The type of the response.</typeparam>
    /// <param name="mutation">GraphQL request.</param>
    /// <param name="cancellationToken">A token that allows cancellation of the asynchronous task.</param>
    /// <param name="useLoginPolicy">If true, uses the login retry policy; otherwise uses the general retry policy.</param>
    /// <returns>The response, or an exception if the mutation fails.</returns>
    private async Task<T> ExecuteMutationAsync<T>(GraphQLRequest mutation, CancellationToken cancellationToken, bool useLoginPolicy)
    {
        // Same flow as a query, except mutations never read or write the cache.
        AsyncRetryPolicy<GraphQLResponse<object>> retryPolicy = useLoginPolicy ? this.loginRetryPolicy : this.generalRetryPolicy;
        string policyName = useLoginPolicy ? "Login" : "General";

        string id = Identifier.New(8);
        try
        {
            // Variables are left out of the log, unlike queries, because mutations carry tokens
            // such as tenantToken.
            this.logger.LogDebug("[{MutationId}] Starting execution of GraphQL mutation using {PolicyName} retry policy: {Mutation}", id, policyName, mutation.Query);

            // Wait for cloud availability if currently unavailable
            if (!this.isCloudAvailable)
            {
                this.logger.LogInformation("[{MutationId}] Cloud unavailable before mutation execution, pausing indefinitely until network recovery...", id);

                if (!await this.WaitForAvailabilityAsync(cancellationToken))
                {
                    this.logger.LogInformation("[{MutationId}] Mutation cancelled while waiting for cloud recovery", id);
                    throw new OperationCanceledException("Mutation cancelled while waiting for cloud availability", cancellationToken);
                }

                this.logger.LogInformation("[{MutationId}] Cloud recovered, proceeding with mutation execution", id);
            }

            GraphQLResponse<object> response = await retryPolicy.ExecuteAsync(
                async (ctx, ct) => await this.graphQLClient.SendMutationAsync<object>(mutation, ct), new Context(id), cancellationToken);

            // Throw exception for failed retries if any
            this.ThrowIfResponseHasErrors(response, id);

            T? result = DeserializeResponse<T>(response);

            this.logger.LogDebug("[{MutationId}] Mutation executed successfully with response[{PrintableResponse}]", id, PrintableResponse(response));

            return result;
        }
        catch (OperationCanceledException)
        {
            this.logger.LogWarning("[{MutationId}] GraphQL mutation execution canceled", id);
            throw;
        }
        catch (Exception ex)
        {
            string message = $"[{id}] GraphQL response contains errors or cannot be parsed: {ex.Message}";
            this.logger.LogError(ex, message);
            throw new GraphQlQueryException(message, ex);
        }
    }

    /// <summary>
    /// Executes a GraphQL registration mutation with specialized retry logic.
    /// This method retries both network failures AND registration failures if they have transient error messages.
    /// </summary>
    /// <typeparam name="T">The response type.</typeparam>
    /// <param name="mutation">The GraphQL request to execute.</param>
    /// <param name="getRegistrationResult">Function to extract success status and error message from the response.</param>
    /// <param name="cancellationToken">Cancellation token for the operation.</param>
    /// <returns>The parsed response object.</returns>
    private async Task<T> ExecuteRegistrationMutationAsync<T>(GraphQLRequest mutation, Func<T, (bool success, string error)> getRegistrationResult, CancellationToken cancellationToken)
    {
        string id = Identifier.New(8);
        // Counts every send, including the first. For example, three sends mean two retries.
        int attemptCount = 0;

        try
        {
            this.logger.LogDebug("[{MutationId}] Starting execution of registration mutation using Login retry policy", id);

            // Wait for cloud availability if currently unavailable
            if (!this.isCloudAvailable)
            {
                this.logger.LogInformation("[{MutationId}] Cloud unavailable before mutation execution, pausing indefinitely until network recovery...", id);

                if (!await this.WaitForAvailabilityAsync(cancellationToken))
                {
                    this.logger.LogInformation("[{MutationId}] Mutation cancelled while waiting for cloud recovery", id);
                    throw new OperationCanceledException("Mutation cancelled while waiting for cloud availability", cancellationToken);
                }

                this.logger.LogInformation("[{MutationId}] Cloud recovered, proceeding with mutation execution", id);
            }

            // Execute with policy that retries both network failures AND registration failures with transient errors
            GraphQLResponse<object> response = await this.loginRetryPolicy.ExecuteAsync(
                async (ctx, ct) =>
                {
                    // Incremented inside the delegate so it counts actual sends across retries.
                    attemptCount++;
                    // Errors are thrown inside the delegate, so the policy's exception filter, not
                    // its result filter, decides whether to retry them.
                    GraphQLResponse<object> gqlResponse = await this.graphQLClient.SendMutationAsync<object>(mutation, ct);

                    // Throw exception for failed retries if any
                    this.ThrowIfResponseHasErrors(gqlResponse, id);

                    // Check registration logic for transient errors - throw exception to trigger retry
                    T registrationResponse = DeserializeResponse<T>(gqlResponse);
                    (bool success, string error) registrationResult = getRegistrationResult(registrationResponse);

                    // Only a failed registration whose error text is classed transient is retried.
                    // Any other failed registration returns normally with success=false.
                    if (!registrationResult.success && GraphQlErrorMessages.IsTransientRegistrationError(registrationResult.error))
                    {
                        // A plain Exception reaches the policy's exception filter, which retries
                        // it unless its message matches a permanent error.
                        throw new Exception(registrationResult.error);
                    }

                    return gqlResponse;
                }, new Context(id), cancellationToken);

            // The payload is deserialized again from the final response, because the copy made
            // inside the delegate is not kept.
            T? result = DeserializeResponse<T>(response);

            this.logger.LogDebug("[{MutationId}] Registration mutation executed successfully with response[{PrintableResponse}]", id, PrintableResponse(response));

            return result;
        }
        catch (OperationCanceledException)
        {
            this.logger.LogWarning("[{MutationId}] Registration mutation execution canceled", id);
            throw;
        }
        catch (Exception ex)
        {
            // attemptCount shows how many sends happened before giving up.
            string message = $"[{id}] Registration mutation response contains errors or cannot be parsed after {attemptCount} attempts: {ex.Message}";
            this.logger.LogError(ex, message);
            throw new GraphQlQueryException(message, ex);
        }
    }

    public async Task<AnalyticsKeyResponse?> GetAnalyticsKeyAsync(string pid, CancellationToken cancellationToken)
    {
        this.logger.LogDebug("GetAnalyticsKeyAsync called for pid: {Pid}", pid);

        try
        {
            GraphQLRequest request = new()
            {
                Query = @"
        query AnalyticsKey($hardwareProductId: ID!, $key: String!) {
            hardwareProduct(id: $hardwareProductId) {
                metadata {
                    analyticsKey: property(key: $key) 
                }
            }
         }",
                Variables = new { hardwareProductId = pid, key = "ANALYTICS_KEY" }
            };
            // The key is requested as the literal ANALYTICS_KEY and aliased to analyticsKey in the
            // payload.
            AnalyticsKeyResponse response = await this.ExecuteQueryAsync<AnalyticsKeyResponse>(request, cancellationToken);

            // A missing key is logged but not treated as failure, so the response is still
            // returned.
            if (response.HardwareProduct.Metadata.AnalyticsKey == null)
            {
                this.logger.LogError("GetAnalyticsKeyAsync failed for pid: {Pid}", pid);
            }

            return response;
        }
        catch (OperationCanceledException)
        {
            this.logger.LogDebug("GetAnalyticsKeyAsync timed out for device with LensProductId: {Pid}", pid);
        }
        catch (GraphQlQueryException ex)
        {
            this.logger.LogError(ex, "GetAnalyticsKeyAsync error executing query: {Error}", ex.Message);
        }

        return null;
    }

    /// <summary>
    /// Throws an exception if the response contains errors.
    /// </summary>
    /// <param name="response">The response to check.</param>
    /// <param name="id">The request ID.</param>
    /// <exception cref="GraphQlQueryException">Thrown when the response contains errors.</exception>
    private void ThrowIfResponseHasErrors(GraphQLResponse<object> response, string id)
    {
        if (response.Errors == null || response.Errors.Length == 0)
        {
            return;
        }

        // Messages are joined one per line under "Errors:", and Trim drops the trailing newline.
        // For example, two errors give "Errors:", A and B on three lines.
        StringBuilder sb = new();
        sb.AppendLine("Errors:");
        foreach (GraphQLError error in response.Errors)
        {
            _ = sb.AppendLine(error.Message);
        }

        throw new GraphQlQueryException(sb.ToString().Trim());
    }

    private static T? DeserializeResponse<T>(GraphQLResponse<object> response)
    {
        // Relies on Data's ToString returning the payload's JSON text. A null Data throws here,
        // and callers wrap that in GraphQlQueryException.
        string jsonResponse = response.Data.ToString();
        return JsonSerializer.Deserialize<T>(jsonResponse, DefaultJsonOptions.Deserialize);
    }

    private static string PrintableResponse(GraphQLResponse<object> response)
    {
        JsonSerializerOptions printOptions = new()
        {
            WriteIndented = true
        };
        // Properties listed in SensitiveDataProperties are replaced with "******" so keys and
        // secrets from responses do not reach the log.
        printOptions.Converters.Add(new JsonPropertyMaskingConverter(SensitiveDataProperties.PropertiesToMask, "******"));

        string printableResponse = JsonSerializer.Serialize(response, printOptions);
        return printableResponse;
    }

    /// <summary>
    /// Handles cloud availability events from CloudHealthWorker.
    /// </summary>
    private void OnCloudAvailable(CloudAvailable evt)
    {
        this.logger.LogInformation("[GraphQlQuery] Cloud became available");
        // The flag is set before the event, so woken waiters read true when they recheck.
        this.isCloudAvailable = true;
        this.availabilityEvent.Set();
    }

    /// <summary>
    /// Handles cloud unavailability events from CloudHealthWorker.
    /// </summary>
    private void OnCloudUnavailable(CloudUnavailable evt)
    {
        this.logger.LogInformation("[GraphQlQuery] Cloud became unavailable - pausing GraphQL requests");
        // A call that already passed the availability check keeps running and relies on its retry
        // policy.
        this.isCloudAvailable = false;
        this.availabilityEvent.Reset();
    }

    /// <summary>
    /// Waits for cloud availability if currently unavailable.
    /// Blocks indefinitely until cloud becomes available or cancellation is requested.
    /// </summary>
    private async Task<bool> WaitForAvailabilityAsync(CancellationToken cancellationToken)
    {
        if (this.isCloudAvailable)
        {
            return true;
        }

        this.logger.LogDebug("[GraphQlQuery] Waiting indefinitely for cloud availability (no timeout)...");

        // ManualResetEventSlim.Wait blocks, so it runs on a pool thread, which holds one thread
        // per waiting call.
        try
        {
            // Wait indefinitely for cloud to become available or cancellation
            // No timeout - queries will hang until network recovers or user cancels
            await Task.Run(() => this.availabilityEvent.Wait(cancellationToken), cancellationToken);

            // Re-check availability flag after wait completes
            if (!this.isCloudAvailable)
            {
                // The event can be set and reset again before this check runs. The caller then
                // gets false and treats it as cancellation.
                this.logger.LogDebug("[GraphQlQuery] Cloud state changed after wait, rechecking...");
                return false;
            }

            this.logger.LogDebug("[GraphQlQuery] Cloud became available");
            return true;
        }
        catch (OperationCanceledException)
        {
            this.logger.LogDebug("[GraphQlQuery] Wait for cloud availability cancelled");
            // Returns false instead of throwing, and callers turn false into
            // OperationCanceledException.
            return false;
        }
    }

    /// <summary>
    /// Disposes the subscription to cloud availability events.
    /// </summary>
    public void Dispose()
    {
        // Cancelling first stops the event loop before the subscription it waits on is disposed.
        this.eventLoopCancellation?.Cancel();
        this.eventLoopCancellation?.Dispose();
        this.subscription?.Dispose();
        this.availabilityEvent?.Dispose();
    }
}
