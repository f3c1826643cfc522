using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using LensControlService.Events;
using LensControlService.Interfaces;
using LensControlService.Interfaces.Database;
using LensControlService.Utilities.ConfigurationOptions;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using SystemEventMonitor;

namespace LensControlService.CloudConnectivity;

/// <summary>
/// Monitors cloud endpoint reachability and publishes availability change events.
/// This service probes known cloud endpoints at startup and whenever the internet becomes available,
/// and transitions between available and unavailable states based on the probe results.
/// </summary>
/// <remarks>
/// <para>
/// <strong>State Machine:</strong>
/// </para>
/// <code>
/// ┌─────────────┐     probe fails / internet lost     ┌─────────────┐
/// │  AVAILABLE  │ ──────────────────────────────────▶ │ UNAVAILABLE │
/// │             │ ◀────────────────────────────────── │             │
/// └─────────────┘          probe succeeds             └─────────────┘
/// </code>
/// <para>
/// <strong>Event Publishing:</strong>
/// </para>
/// <list type="bullet">
///   <item><see cref="CloudAvailable"/> - Published when probe succeeds after being unavailable</item>
///   <item><see cref="CloudUnavailable"/> - Published when a probe fails or the internet is lost while available</item>
/// </list>
/// </remarks>
public sealed class CloudNetworkAvailabilityService : EventHandlingBackgroundService
{
    private readonly IHttpClient httpClient;
    private readonly INetworkChangeEvents networkChangeEvents;
    private readonly IHttpClientWrapperFactory clientFactory;
    private readonly IDnsWrapper dnsWrapper;
    private readonly List<Uri> requiredEndpoints;
    private readonly IEnumerable<Uri> diagnosticEndpoints;
    private readonly int diagnosticResolutionTimeoutMs;
    private readonly int diagnosticRequestTimeoutMs;
    private readonly int slowResolutionThresholdMs;
    private readonly int slowRequestThresholdMs;
    private readonly object stateLock = new();
    private readonly SemaphoreSlim diagnosticSemaphore = new(1, 1);
    /// <summary>
    /// Volatile because IsCloudAvailable and WaitForAvailabilityAsync read it without taking
    /// stateLock. All writes happen under the lock.
    /// </summary>
    private volatile bool isCloudAvailable;
    private int consecutiveFailures;
    /// <summary>
    /// Replaced on every transition to available and never completed otherwise. A transition to
    /// unavailable leaves it in place, so waiters keep waiting on it.
    /// </summary>
    private TaskCompletionSource<bool> availabilityTcs =
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    private bool disposed;

    /// <summary>
    /// Gets a value indicating whether the cloud service is reachable.
    /// This is a determined state derived from recent probe results.
    /// </summary>
    public bool IsCloudAvailable => isCloudAvailable;

    /// <summary>
    /// Initializes a new instance of the <see cref="CloudNetworkAvailabilityService"/> class.
    /// </summary>
    /// <param name="logger">Logger for recording service lifecycle and probe results.</param>
    /// <param name="options">Configurable monitoring parameters.</param>
    /// <param name="configuration">Application configuration used to resolve endpoint URLs.</param>
    /// <param name="environmentProvider">Provider that returns the current lens/environment identifier.</param>
    /// <param name="eventBus">The event bus for publishing availability change events.</param>
    /// <param name="httpClient">
    /// HTTP client used for probing cloud endpoints. Should be configured with the lens
    /// certificate for proper TLS validation.
    /// </param>
    /// <param name="networkChangeEvents">
    /// The network change events used to monitor for internet availability changes.
    /// </param>
    /// <param name="database">Key-value database for accessing gateway database stored values</param>
    public CloudNetworkAvailabilityService(
        ILogger<CloudNetworkAvailabilityService> logger,
        IOptions<CloudNetworkAvailabilityOptions> options,
        IConfiguration configuration,
        IEnvironmentProvider environmentProvider,
        IBus eventBus,
        IHttpClient httpClient,
        INetworkChangeEvents networkChangeEvents,
        IKeyValueDatabase database,
        IHttpClientWrapperFactory clientFactory,
        IDnsWrapper dnsWrapper)
        : base(logger, nameof(CloudNetworkAvailabilityService), eventBus)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(configuration);
        ArgumentNullException.ThrowIfNull(environmentProvider);
        ArgumentNullException.ThrowIfNull(httpClient);
        ArgumentNullException.ThrowIfNull(networkChangeEvents);

        this.httpClient = httpClient;
        this.networkChangeEvents = networkChangeEvents;
        this.clientFactory = clientFactory;
        this.dnsWrapper = dnsWrapper;
        diagnosticResolutionTimeoutMs = options.Value.DiagnosticResolutionTimeoutMs;
        diagnosticRequestTimeoutMs = options.Value.DiagnosticRequestTimeoutMs;
        slowResolutionThresholdMs = options.Value.SlowResolutionThresholdMs;
        slowRequestThresholdMs = options.Value.SlowRequestThresholdMs;

        // Build endpoint list from configuration
        requiredEndpoints = BuildRequiredEndpoints(configuration, environmentProvider);
        // The database value is read once here, so a later change to it is not picked up by this
        // instance.
        diagnosticEndpoints = BuildDiagnosticEndpoints(database, options, configuration, environmentProvider);

        // Start with unavailable until probe confirms
        isCloudAvailable = false;
        consecutiveFailures = 0;

        logger.LogInformation(
            "[NetworkResiliency] CloudNetworkAvailabilityService initialized. Monitoring {EndpointCount} endpoints: {Endpoints}",
            requiredEndpoints.Count,
            string.Join(", ", requiredEndpoints));

        // Subscribe to diagnostics messages
        subscription.RegisterNonBlocking<CloudDiagnosticsRequested>(HandleStartCloudDiagnosticTestAsync);
    }

    /// <summary>
    /// Initializes the service by subscribing to network change events and performing an initial probe.
    /// </summary>
    /// <param name="gracefulShutdownToken">Cancellation token for graceful shutdown.</param>
    protected override async Task InitializeAsync(CancellationToken gracefulShutdownToken)
    {
        logger.LogInformation("[NetworkResiliency] CloudNetworkAvailabilityService starting (event-driven mode, no polling)...");

        // Subscribe to event-driven network state changes
        networkChangeEvents.InternetAvailable += OnInternetAvailableAsync;
        // Subscribe before the initial probe so an internet change during that probe is still
        // handled. The lock keeps the two updates from overlapping.
        networkChangeEvents.InternetUnavailable += OnInternetUnavailable;

        // Perform initial probe to determine current state
        await ProbeAndUpdateAvailabilityAsync(gracefulShutdownToken);
    }

    /// <summary>
    /// Performs a probe and updates the availability state.
    /// </summary>
    private async Task ProbeAndUpdateAvailabilityAsync(CancellationToken cancellationToken)
    {
        try
        {
            var probeSuccessful = await ProbeEndpointsAsync(cancellationToken);
            // State is updated only when probing completes without throwing.
            UpdateAvailabilityState(probeSuccessful);

            logger.LogInformation(
                "[NetworkResiliency] Probe completed, cloud available: {IsAvailable}",
                isCloudAvailable);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "[NetworkResiliency] Error during probe, assuming cloud unavailable");
        }
    }

    /// <summary>
    /// Shuts down the service and unsubscribes from network change events.
    /// </summary>
    /// <param name="ungracefulShutdownToken">Cancellation token for forced shutdown.</param>
    protected override void Shutdown(CancellationToken ungracefulShutdownToken)
    {
        // Unsubscribe from network change events
        networkChangeEvents.InternetAvailable -= OnInternetAvailableAsync;
        networkChangeEvents.InternetUnavailable -= OnInternetUnavailable;

        logger.LogInformation("[NetworkResiliency] CloudNetworkAvailabilityService shutdown complete");
    }

    /// <summary>
    /// Probes all configured cloud endpoints and returns whether ALL are reachable.
    /// </summary>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>True if all endpoints are reachable; false otherwise.</returns>
    private async Task<bool> ProbeEndpointsAsync(CancellationToken cancellationToken)
    {
        // With nothing to probe, every probe succeeds, so the service moves to AVAILABLE on the
        // first probe.
        if (requiredEndpoints.Count == 0)
        {
            logger.LogWarning("[NetworkResiliency] No required endpoints configured, assuming cloud is available");
            return true;
        }

        // Probe all endpoints - cloud is only available if ALL are reachable
        foreach (var endpoint in requiredEndpoints)
        {
            // Endpoints are probed one at a time and the loop stops at the first failure, so later
            // endpoints are not contacted in that round.
            var isReachable = await ProbeEndpointAsync(endpoint, cancellationToken);
            if (!isReachable)
            {
                logger.LogDebug("[NetworkResiliency] Endpoint {Endpoint} is not reachable, cloud considered unavailable", endpoint);
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Probes a single endpoint using a lightweight HEAD request.
    /// </summary>
    /// <param name="endpoint">The endpoint URI to probe.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>True if the endpoint is reachable; false otherwise.</returns>
    private async Task<bool> ProbeEndpointAsync(Uri endpoint, CancellationToken cancellationToken)
    {
        try
        {
            // Use a lightweight HEAD request that doesn't require content

            using var request = new HttpRequestMessage(HttpMethod.Head, endpoint);
            // Any HTTP status, including 401 or 404, counts as reachable. Only a thrown exception
            // marks the endpoint down.
            using var response = await httpClient.SendAsync(request, cancellationToken);

            // Any response means the endpoint is reachable
            // We don't care about the actual status code - even 401/404 means the endpoint is up
            return true;
        }
        catch (HttpRequestException)
        {
            // Network-level failure (DNS, connection refused, timeout)
            return false;
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // Request timed out
            return false;
        }
        catch (InvalidOperationException ex)
        {
            logger.LogDebug(ex, "[NetworkResiliency] Invalid operation when probing endpoint {Endpoint}", endpoint);
            return false;
        }
        catch (Exception ex)
        {
            logger.LogDebug(ex, "[NetworkResiliency] Unexpected error probing endpoint {Endpoint}", endpoint);
            return false;
        }
    }

    /// <summary>
    /// Updates the availability state based on probe results and consecutive failure tracking.
    /// </summary>
    /// <param name="probeSuccessful">Whether the latest probe was successful.</param>
    private void UpdateAvailabilityState(bool probeSuccessful)
    {
        lock (stateLock)
        {
            if (probeSuccessful)
            {
                // A success always clears the failure count, even when the state is already
                // AVAILABLE.
                consecutiveFailures = 0;

                logger.LogTrace("[NetworkResiliency] Probe successful");

                // Events are published only on a state change. Repeated results with the same
                // outcome publish nothing.
                if (!isCloudAvailable)
                {
                    TransitionToAvailable();
                }
            }
            else
            {
                // A single failed probe is enough to leave AVAILABLE. The counter only feeds the
                // log message, and it reads 1 at that transition, because success resets it to 0.
                consecutiveFailures++;

                logger.LogTrace("[NetworkResiliency] Probe failed");

                // Only an AVAILABLE state transitions. Further failures while UNAVAILABLE only
                // raise the counter.
                if (isCloudAvailable)
                {
                    TransitionToUnavailable();
                }
            }
        }
    }

    /// <summary>
    /// Transitions the service to the available state and notifies waiting callers.
    /// Must be called within the state lock.
    /// </summary>
    private void TransitionToAvailable()
    {
        logger.LogInformation("[NetworkResiliency] Cloud is now AVAILABLE");

        // Set the flag before completing the TCS, so woken waiters see true when they re-check it.
        isCloudAvailable = true;
        consecutiveFailures = 0;

        // Swap in a fresh TaskCompletionSource before completing the old one. Callers that arrive
        // after this transition then wait for the next one instead of seeing an already completed
        // task. RunContinuationsAsynchronously keeps waiter continuations from running inline
        // while stateLock is held.
        var toComplete = Interlocked.Exchange(ref availabilityTcs, new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously));
        toComplete.TrySetResult(true);

        // Publish the event
        subscription.Publish(new CloudAvailable());
    }

    /// <summary>
    /// Transitions the service to the unavailable state.
    /// Must be called within the state lock.
    /// </summary>
    private void TransitionToUnavailable()
    {
        logger.LogWarning(
            "[NetworkResiliency] Cloud is now UNAVAILABLE (after {ConsecutiveFailures} consecutive failures)",
            consecutiveFailures);

        // The TCS is not replaced here. Callers already waiting stay blocked until the next
        // transition to available.
        isCloudAvailable = false;

        // Publish the event
        subscription.Publish(new CloudUnavailable());
    }

    /// <summary>
    /// Waits until the cloud is available or the timeout expires.
    /// </summary>
    /// <param name="timeout">Maximum time to wait for cloud availability.</param>
    /// <param name="cancellationToken">Token to cancel the wait.</param>
    /// <returns>True if cloud became available within timeout; false otherwise.</returns>
    public async Task<bool> WaitForAvailabilityAsync(TimeSpan timeout, CancellationToken cancellationToken)
    {
        // Quick check without lock
        if (isCloudAvailable)
        {
            return true;
        }

        logger.LogDebug("[NetworkResiliency] Waiting for cloud availability (timeout: {Timeout})", timeout);

        try
        {
            // Link the caller's token with a timeout source, so the catch filters below can tell
            // "timeout expired" from "caller cancelled". CancelAfter throws
            // ArgumentOutOfRangeException for a negative timeout other than
            // Timeout.InfiniteTimeSpan.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            cts.CancelAfter(timeout);

            // Wait for the current TCS to be completed (cloud becomes available)
            // or the linked token to be cancelled
            await availabilityTcs.Task.WaitAsync(cts.Token);

            // The TaskCompletionSource was completed, but the cloud may have flapped to unavailable
            // since we read the TCS. We just return whether we're currently available.
            if (!isCloudAvailable)
            {
                // The TCS only completes on a transition to available, but a later failed probe
                // can clear the flag before this line runs. Report the current state rather than
                // the completion.
                logger.LogDebug("[NetworkResiliency] Cloud state changed after wait, rechecking...");
                return false;
            }

            logger.LogDebug("[NetworkResiliency] Cloud became available");
            return true;
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // Our timeout expired
            logger.LogDebug("[NetworkResiliency] Timeout waiting for cloud availability");
            // After Dispose has cancelled the TCS, pending waiters also land here, because the
            // caller's token is not cancelled. They return false rather than throwing.
            return false;
        }
        catch (OperationCanceledException)
        {
            // External cancellation
            logger.LogDebug("[NetworkResiliency] Wait for cloud availability cancelled");
            throw;
        }
    }

    /// <summary>
    /// Builds the list of required cloud endpoints from configuration.
    /// </summary>
    private static List<Uri> BuildRequiredEndpoints(IConfiguration configuration, IEnvironmentProvider environmentProvider)
    {
        var endpoints = new List<Uri>();

        var endpointSetting = $"Lens:{environmentProvider.Lens}:AuthAudience";
        var authAudience = configuration[endpointSetting];

        // A missing setting yields an empty list, and ProbeEndpointsAsync then reports the cloud
        // as available.
        if (string.IsNullOrWhiteSpace(authAudience))
            return endpoints;

        try
        {
            var baseUri = new Uri(authAudience.TrimEnd('/') + "/");
            var healthCheckUri = new Uri(baseUri, "healthcheck");

            endpoints.Add(healthCheckUri);
        }
        catch (UriFormatException)
        {
            // Invalid URL in config - skip
        }

        return endpoints;
    }

    private static string GetEndpointURI(string endpointSetting)
    {
        if (string.IsNullOrWhiteSpace(endpointSetting))
        {
            return string.Empty;
        }

        if (!endpointSetting.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            endpointSetting = "https://" + endpointSetting;
        }

        return endpointSetting;
    }

    private static IEnumerable<Uri> BuildDiagnosticEndpoints(
        IKeyValueDatabase database,
        IOptions<CloudNetworkAvailabilityOptions> options,
        IConfiguration configuration,
        IEnvironmentProvider environmentProvider)
    {
        var possibleEndpoints = new List<string>
        {
            GetEndpointURI(database.Read("AssignedHub")),
            GetEndpointURI(configuration[$"Lens:{environmentProvider.Lens}:GraphQlEndPoint"]!),
            GetEndpointURI(configuration[$"Lens:{environmentProvider.Lens}:LoginSilica"]!),
            GetEndpointURI(configuration["Lens:GlobalDeviceEndpoint"]!)
        };
        possibleEndpoints.AddRange(options.Value.AdditionalDiagnosticEndpoints.Select(GetEndpointURI));

        // The query is deferred. The string list is built once in the constructor, but filtering
        // and Uri parsing run again on each enumeration of diagnosticEndpoints.
        return possibleEndpoints
            .Where(host => !string.IsNullOrWhiteSpace(host))
            .Select(host =>
            {
                try
                {
                    return new Uri(host);
                }
                catch (UriFormatException)
                {
                    // Unparsable entries become null and are filtered out by the next Where.
                    return null;
                }
            })
            .Where(uri => uri != null)!;
    }

    /// <summary>
    /// Event handler for when the internet becomes available. Probes cloud endpoints to determine when connecting and transitioning occurs.
    /// </summary>
    private async void OnInternetAvailableAsync(object? sender, EventArgs e)
    {
        // Because this is an async void handler, an exception escaping it could not be observed by
        // the raiser. Everything must be caught here.
        try
        {
            logger.LogInformation("[NetworkResiliency] Internet available event received, probing cloud endpoints...");
            await ProbeAndUpdateAvailabilityAsync(gracefulShutdownToken);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "[NetworkResiliency] Error probing cloud endpoints after internet became available");
        }
    }

    /// <summary>
    /// Event handler for when the internet becomes unavailable. Immediately marks the cloud as unavailable.
    /// </summary>
    private void OnInternetUnavailable(object? sender, EventArgs e)
    {
        logger.LogInformation("[NetworkResiliency] Internet unavailable event received, immediately marking cloud as unavailable");

        // Take the same lock as UpdateAvailabilityState so this event and a concurrent probe
        // result cannot interleave their state changes.
        lock (stateLock)
        {
            // Bump consecutive failures to trigger unavailable state
            consecutiveFailures = 1;

            if (isCloudAvailable)
            {
                TransitionToUnavailable();
            }
        }
    }

    /// <summary>
    /// Tests the HTTPS endpoint in the resolution result with the sslLoggingClient to verify connectivity and gather certificate information.
    /// </summary>
    /// <param name="sslLoggingClient">The HTTP client configured to log server certificates.</param>
    /// <param name="resolutionResult">The resolution result containing endpoint information.</param>
    /// <returns>Resulting diagnostic information in the resolution result record for the endpoint being tested.</returns>
    private async Task<EndpointDiagnosticResult> TestEndpointHTTPS(
        IHttpClient sslLoggingClient,
        EndpointDiagnosticResult resolutionResult)
    {
        // Without resolved addresses the HTTPS step is skipped, and RequestResponded keeps its
        // default of false.
        if (!resolutionResult.ResolutionSucceeded)
        {
            // Skip probing if we couldn't resolve DNS
            return resolutionResult;
        }

        try
        {
            // Each HTTPS request has its own timeout, independent of the DNS timeout and of
            // shutdown.
            using var timeoutCts = new CancellationTokenSource(TimeSpan.FromMilliseconds(diagnosticRequestTimeoutMs));

            var requestStartTime = DateTime.UtcNow;

            // Any response, whatever its status code, means the SSL handshake and certificate logging have taken place.
            using var requestMessage = new HttpRequestMessage(HttpMethod.Head, resolutionResult.Endpoint);
            using var response = await sslLoggingClient.SendAsync(requestMessage, timeoutCts.Token);

            logger.LogInformation("[CloudDiagnosticTest] Https response received for {endpoint}", resolutionResult.Endpoint.ToString());

            // The measured time covers only the await on SendAsync, including DNS, connect and TLS
            // within the client.
            var requestDuration = (DateTime.UtcNow - requestStartTime).TotalMilliseconds;

            // The threshold is inclusive: a request that takes exactly the threshold counts as
            // slow.
            if (requestDuration >= slowRequestThresholdMs)
            {
                logger.LogWarning(
                    "[CloudDiagnosticTest] Slow HTTPS request handling for {endpoint} ({requestDuration}ms)",
                    resolutionResult.Endpoint.ToString(),
                    requestDuration);
            }

            return resolutionResult with
            {
                RequestResponded = true,
                RequestLatencyMs = requestDuration
            };
        }
        catch (Exception ex)
        {
            logger.LogInformation(ex, "[CloudDiagnosticTest] Error probing endpoint {Endpoint} for SSL certificate logging", resolutionResult.Endpoint);
            // Don't have the cert details here because request failed
            return resolutionResult with
            {
                RequestResponded = false,
                RequestException = ex.Message
            };
        }
    }

    /// <summary>
    /// Builds a callback function that logs the server certificate received during an HTTPS handshake and returns true if there are no SSL policy errors, which
    /// allows the connection to proceed and the request to complete.
    /// </summary>
    /// <param name="certificates">The dictionary to record certificates by their associated hostnames.</param>
    /// <returns>The server certificate validation callback function.</returns>
    private Func<HttpRequestMessage, X509Certificate2?, X509Chain?, SslPolicyErrors, bool> GetServerCertificateLoggingCallback(
        ConcurrentDictionary<string, X509Certificate2> certificates)
    {
        // The callback refuses the handshake when no certificate arrives or any SslPolicyErrors
        // are set. SendAsync then throws, and TestEndpointHTTPS records RequestResponded = false.
        // A certificate with errors is still stored in the dictionary first, so its details appear
        // in the final results even though the request failed.
        return (requestMessage, certificate, chain, sslErrors) =>
        {
            // recorded that the request was being answered (certificate being returned),
            // and what the certificate details were

            var hostname = requestMessage.RequestUri?.Host ?? "unknown";

            if (certificate != null)
            {
                // The guard avoids building the multi-line message when Information logging is
                // off.
                if (logger.IsEnabled(LogLevel.Information))
                {
                    var certMessage = new System.Text.StringBuilder(250);
                    certMessage.AppendFormat("[CloudDiagnosticTest] Remote endpoint certificate from {0}", hostname);
                    certMessage.AppendFormat("\r\n\tEffective date: {0}", certificate.GetEffectiveDateString());
                    certMessage.AppendFormat("\r\n\tExp date: {0}", certificate.GetExpirationDateString());
                    certMessage.AppendFormat("\r\n\tIssuer: {0}", certificate.Issuer);
                    certMessage.AppendFormat("\r\n\tSubject: {0}", certificate.Subject);

                    logger.LogInformation(certMessage.ToString());
                }

                // record the certificate in the concurrent dictionary for use in diagnostics (note at most 1 cert per host)
                certificates.AddOrUpdate(hostname, certificate, (key, oldCert) => certificate);
            }
            else
            {
                logger.LogInformation("[CloudDiagnosticTest] No remote certificate received from {host}", hostname);
                return false;
            }

            // Policy errors are logged even when they cause the handshake to be refused.
            logger.LogInformation("[CloudDiagnosticTest] Certificate errors from {host}: {sslErrors}", hostname, sslErrors);

            return sslErrors == SslPolicyErrors.None;
        };
    }

    /// <summary>
    /// Tests the name resolution for an endpoint and returns the resulting statistics.
    /// </summary>
    /// <param name="initialResult">The initial result object containing the Endpoint and Hostname, used to seed the return value.</param>
    /// <returns>EndpointDiagnosticResult containing the results of the endpoint hostname resolution</returns>
    private async Task<EndpointDiagnosticResult> TestEndpointResolution(EndpointDiagnosticResult initialResult)
    {
        var hostname = initialResult.Hostname;

        try
        {
            using var dnsTimeoutCts = new CancellationTokenSource(TimeSpan.FromMilliseconds(diagnosticResolutionTimeoutMs));

            var dnsStartTime = DateTime.UtcNow;
            var addresses = await dnsWrapper.GetHostAddressesAsync(hostname, dnsTimeoutCts.Token);

            var queryDuration = (DateTime.UtcNow - dnsStartTime).TotalMilliseconds;

            logger.LogInformation(
                "[CloudDiagnosticTest] DNS resolution for {host} returned {count} addresses: {hostAddresses}",
                hostname,
                addresses.Length,
                string.Join(", ", addresses));

            if (queryDuration >= slowResolutionThresholdMs)
            {
                logger.LogWarning(
                    "[CloudDiagnosticTest] Slow DNS resolution for {host} ({queryDuration}ms)",
                    hostname,
                    queryDuration);
            }

            // A lookup that returns zero addresses without throwing still counts as failed.
            return initialResult with
            {
                ResolutionSucceeded = addresses.Length > 0,
                ResolvedAddresses = addresses.Select(ip => ip.ToString()),
                ResolutionLatencyMs = queryDuration
            };
        }
        catch (TaskCanceledException)
        {
            logger.LogInformation(
                "[CloudDiagnosticTest] DNS resolution for {host} timed out after {diagnosticResolutionTimeoutMs}ms",
                hostname,
                diagnosticResolutionTimeoutMs);
            // On timeout, the latency is reported as the configured limit rather than a measured
            // value.
            return initialResult with
            {
                ResolutionSucceeded = false,
                ResolutionLatencyMs = diagnosticResolutionTimeoutMs
            };
        }
        catch (Exception ex)
        {
            logger.LogInformation(ex, "[CloudDiagnosticTest] DNS resolution failed for {host}", hostname);
            // Only the message is recorded. ResolutionSucceeded keeps its seeded false.
            return initialResult with
            {
                RequestException = ex.Message
            };
        }
    }

    private void RecordDiagnosticResults(IEnumerable<EndpointDiagnosticResult> endpointDiagnosticResults)
    {
        foreach (var response in endpointDiagnosticResults)
        {
            var logMessage = new System.Text.StringBuilder(750);
            logMessage.AppendFormat("[CloudDiagnosticTest] Diagnostic result for {0} (host: {1}):", response.Endpoint.ToString(), response.Hostname);
            logMessage.AppendFormat("\r\n\tDNS resolution succeeded: {0}", response.ResolutionSucceeded);
            logMessage.AppendFormat("\r\n\tDNS resolution latency: {0}ms", response.ResolutionLatencyMs);
            logMessage.AppendFormat("\r\n\tResolved addresses: {0}", string.Join(", ", response.ResolvedAddresses));
            logMessage.AppendFormat("\r\n\tHTTPS response received: {0}", response.RequestResponded);
            logMessage.AppendFormat("\r\n\tHTTPS request latency: {0}ms", response.RequestLatencyMs);
            logMessage.AppendFormat("\r\n\tCertificate subject: {0}", response.CertSubject);
            logMessage.AppendFormat("\r\n\tCertificate issuer: {0}", response.CertIssuer);
            logMessage.AppendFormat("\r\n\tCertificate valid from: {0}", response.CertValidFrom);
            logMessage.AppendFormat("\r\n\tCertificate valid to: {0}", response.CertValidTo);
            // An empty exception string is shown as "None" so successful rows stay readable.
            logMessage.AppendFormat("\r\n\tRequest exception: {0}", string.IsNullOrWhiteSpace(response.RequestException)
                ? "None"
                : response.RequestException);

            logger.LogInformation(logMessage.ToString());
        }
    }

    /// <summary>
    /// Handles a StartCloudDiagnosticTest event by probing the diagnostic endpoints and logging
    /// the results. Discards and logs if a diagnostic test is already in progress.
    /// </summary>
    private async Task HandleStartCloudDiagnosticTestAsync(CloudDiagnosticsRequested message)
    {
        // A zero timeout makes this a non-blocking try-acquire. A request that arrives while a
        // test is running is dropped rather than queued.
        if (!await diagnosticSemaphore.WaitAsync(TimeSpan.Zero))
        {
            logger.LogInformation("[CloudDiagnosticTest] Received StartCloudDiagnosticTest message while another diagnostic test is ongoing, ignoring this request");
            return;
        }

        // Early returns inside this try still run the finally block. That means
        // CloudDiagnosticComplete is published and the semaphore is released even when there are
        // no endpoints.
        try
        {
            // Check if any remote endpoints are defined to test; otherwise, bail out since we can't do anything
            if (!diagnosticEndpoints.Any())
            {
                logger.LogWarning("[CloudDiagnosticTest] Unable to run cloud diagnostic test as no remote endpoints are defined");
                return;
            }

            logger.LogInformation("[CloudDiagnosticTest] Received StartCloudDiagnosticTest message, performing diagnostic probe...");

            var diagnosticResults = diagnosticEndpoints.Select(e => new EndpointDiagnosticResult { Endpoint = e, Hostname = e.Host });

            // test DNS resolution
            logger.LogInformation("[CloudDiagnosticTest] Testing name resolution...");

            // All DNS lookups run concurrently, and every one finishes before any HTTPS request
            // starts.
            var resolutionTasks = diagnosticResults.Select(TestEndpointResolution);
            var resolvedEndpoints = await Task.WhenAll(resolutionTasks);

            // test HTTPS request for each endpoint, capturing request statistics and server certificate details
            // where successful
            logger.LogInformation("[CloudDiagnosticTest] Probing remote endpoints over HTTPS...");

            ConcurrentDictionary<string, X509Certificate2> certificates = new();

            // The handler and client are disposed when the try block ends, after all requests have
            // completed and the results are recorded. The client is disposed before its handler.
            using var sslLoggingHandler = new HttpClientHandler
            {
                ServerCertificateCustomValidationCallback = GetServerCertificateLoggingCallback(certificates)
            };
            // Use a dedicated client so the certificate-logging callback does not affect the
            // client used for availability probes.
            using var sslLoggingClient = clientFactory.CreateClient(sslLoggingHandler);

            var httpsTasks = resolvedEndpoints.Select(res => TestEndpointHTTPS(sslLoggingClient, res));
            var probeResults = await Task.WhenAll(httpsTasks);

            var finalResults = probeResults
                .Select(httpsResult =>
                {
                    // The lookup uses the hostname, matching the key used by the certificate
                    // callback.
                    if (!certificates.TryGetValue(httpsResult.Hostname, out var certificate))
                    {
                        logger.LogInformation("[CloudDiagnosticTest] No HTTPS certificate found for {hostname}", httpsResult.Hostname);
                        return httpsResult;
                    }

                    return httpsResult with
                    {
                        CertSubject = certificate.Subject,
                        CertIssuer = certificate.Issuer,
                        CertValidFrom = certificate.GetEffectiveDateString(),
                        CertValidTo = certificate.GetExpirationDateString()
                    };
                })
                .ToList();

            logger.LogInformation("[CloudDiagnosticTest] Diagnostic probe completed, recording test output to logs:");

            RecordDiagnosticResults(finalResults);
        }
        catch (Exception ex)
        {
            logger.LogInformation(ex, "[CloudDiagnosticTest] Test failed with error: ");
        }
        finally
        {
            // Notify that the cloud diagnostic test has completed, regardless of success or failure, so that any waiting services can re-check the cloud
            // availability state and potentially process any messages they were holding.
            subscription.Publish(new CloudDiagnosticComplete());

            // Release after publishing, so a new test cannot start before the completion event for
            // this one is sent.
            diagnosticSemaphore.Release();
        }
    }

    /// <inheritdoc />
    protected override void Dispose(bool disposing)
    {
        // The disposed flag makes repeated Dispose calls do nothing beyond the base call.
        if (!disposed && disposing)
        {
            // Cancelling the current TCS releases any callers still inside
            // WaitForAvailabilityAsync.
            availabilityTcs?.TrySetCanceled();
            diagnosticSemaphore?.Dispose();
            disposed = true;
        }

        base.Dispose(disposing);
    }

    /// <summary>
    /// An immutable record, so each diagnostic stage builds a copy with "with" instead of mutating
    /// a shared result.
    /// </summary>
    private record EndpointDiagnosticResult
    {
        public required Uri Endpoint { get; init; }
        public string Hostname { get; init; } = string.Empty;
        public IEnumerable<string> ResolvedAddresses { get; init; } = Array.Empty<string>();
        public string CertSubject { get; init; } = string.Empty;
        public string CertIssuer { get; init; } = string.Empty;
        public string CertValidFrom { get; init; } = string.Empty;
        public string CertValidTo { get; init; } = string.Empty;
        public string RequestException { get; init; } = string.Empty;
        public bool ResolutionSucceeded { get; init; } = false;
        public double ResolutionLatencyMs { get; init; } = 0;
        public bool RequestResponded { get; init; } = false;
        public double RequestLatencyMs { get; init; } = 0;
    }
}
