using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using LensControlService.CloudConnectivity.GraphQl;
using LensControlService.CloudConnectivity.LensMessaging.DataModel;
using LensControlService.Interfaces;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace LensControlService.LensMessaging.TelemetryForwarder;

/// <summary>
/// Forwards telemetry data to secondary/custom server endpoints
/// </summary>
internal sealed class TelemetryForwarder : ITelemetryForwarder, IDisposable
{
    private readonly ILogger<TelemetryForwarder> logger;
    private readonly IHttpClient httpClient;
    private readonly IGraphQlQuery graphQlQuery;
    private readonly TelemetryForwarderOptions options;
    private bool disposed = false;
    private bool isEnabled;
    private string? forwardingUrl;

    public TelemetryForwarder(ILogger<TelemetryForwarder> logger,
        IHttpClient httpClient,
        IGraphQlQuery graphQlQuery,
        IOptions<TelemetryForwarderOptions> options)
    {
        this.logger = logger;
        this.httpClient = httpClient;
        this.graphQlQuery = graphQlQuery;
        this.options = options.Value;

        // Initialize dynamic properties from options
        isEnabled = this.options.Enabled;
        // The options provide the starting values, and Configure may later replace both.
        forwardingUrl = this.options.SecondaryEndpoint;

        this.logger.LogInformation(
            "TelemetryForwarder initialized with settings: Enabled={Enabled}, ServerUrl={ServerUrl}, FilterCount={FilterCount}",
            isEnabled, forwardingUrl, this.options.MessageTypeFilters?.Count ?? 0);
    }

    /// <summary>
    /// Configures telemetry forwarding settings dynamically
    /// </summary>
    public void Configure(bool? enabled, string? serverUrl)
    {
        // A null enabled turns forwarding off.
        isEnabled = enabled ?? false;

        // An empty URL leaves the current URL in place, so this method can turn forwarding off but
        // can never clear the URL.
        if (!string.IsNullOrEmpty(serverUrl))
            forwardingUrl = serverUrl;

        logger.LogInformation(
            "Telemetry forwarding configured: Enabled={Enabled}, ServerUrl={ServerUrl}",
            isEnabled, forwardingUrl);
    }

    /// <summary>
    /// Asynchronously forwards telemetry data without blocking the caller
    /// </summary>
    public void BeginForwardTelemetryAsync(ILensMessage message, CancellationToken cancellationToken = default)
    {
        // This is fire-and-forget: the task is discarded, and every exception, including
        // ArgumentNullException for a null message, is logged only at Debug. Because the token is
        // also passed to Task.Run, an already-cancelled token stops the work from starting at all.
        _ = Task.Run(async () =>
        {
            try
            {
                await ForwardTelemetryAsync(message, cancellationToken);
            }
            catch (Exception ex)
            {
                // Ignore errors in fire-and-forget mode
                logger.LogDebug(ex, "Telemetry forwarding failed (non-blocking)");
            }
        }, cancellationToken);
    }

    /// <summary>
    /// Forwards telemetry data to the secondary server (if enabled and the message type is not filtered out)
    /// </summary>
    public async Task ForwardTelemetryAsync(ILensMessage message, CancellationToken cancellationToken = default)
    {
        if (message == null)
            throw new ArgumentNullException(nameof(message), "Message cannot be null");

        // Check if forwarding is enabled
        if (!isEnabled || string.IsNullOrEmpty(forwardingUrl))
        {
            logger.LogTrace("Telemetry forwarding is disabled or has no endpoint configured");
            return;
        }

        // Check message type filters
        if (options.MessageTypeFilters?.Count > 0 && !options.MessageTypeFilters.Contains(message.Type))
        {
            logger.LogTrace("Message type {MessageType} is filtered out, not forwarding", message.Type);
            return;
        }

        try
        {
            var secondaryEndpoint = SecondaryEndpoint;
            if (string.IsNullOrEmpty(secondaryEndpoint))
            {
                logger.LogWarning("Secondary telemetry endpoint not configured, skipping forwarding");
                return;
            }

            await SendTelemetryToSecondaryServerAsync(message, secondaryEndpoint, cancellationToken);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to forward telemetry data to secondary server");
            // Do not throw exception - forwarding is optional
        }
    }

    /// <summary>
    /// Gets the secondary endpoint for Data Act compliance forwarding.
    /// Returns the endpoint from options if no URL has been configured dynamically.
    /// </summary>
    public string? SecondaryEndpoint
    {
        get
        {
            // Return dynamically configured URL if available
            if (!string.IsNullOrEmpty(forwardingUrl))
                return forwardingUrl;

            // Fallback to options
            var optionsEndpoint = options.SecondaryEndpoint;

            if (string.IsNullOrEmpty(optionsEndpoint) && logger.IsEnabled(LogLevel.Information))
                logger.LogInformation("No secondary telemetry endpoint available for Data Act compliance");

            return optionsEndpoint;
        }
    }

    /// <summary>
    /// Sends telemetry data to the secondary server
    /// </summary>
    private async Task SendTelemetryToSecondaryServerAsync(ILensMessage message, string endpoint,
        CancellationToken cancellationToken)
    {
        try
        {
            // Serializing with the runtime type writes the concrete message's properties, not only
            // those declared on ILensMessage. Preserve adds $id metadata to the payload, and null
            // properties are omitted.
            var jsonPayload = JsonSerializer.Serialize(message, message.GetType(),
                new JsonSerializerOptions
                {
                    PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
                    WriteIndented = false,
                    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
                    ReferenceHandler = ReferenceHandler.Preserve
                });

            using var content = new StringContent(jsonPayload, Encoding.UTF8, "application/json");
            using var request = new HttpRequestMessage(HttpMethod.Post, endpoint) { Content = content };

            logger.LogTrace("Sending telemetry data to secondary server: {Endpoint}", endpoint);
            var response = await httpClient.SendAsync(request, cancellationToken);

            // A non-success status is only logged; it does not throw and is not retried.
            if (response.IsSuccessStatusCode)
            {
                logger.LogTrace("Successfully forwarded telemetry data to secondary server");
            }
            else
            {
                logger.LogWarning("Secondary server returned non-success status: {StatusCode}", response.StatusCode);
            }
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error sending telemetry data to secondary server");
            // The exception is rethrown so that ForwardTelemetryAsync logs it a second time and
            // swallows it. Callers therefore never see send failures.
            throw;
        }
    }

    /// <summary>
    /// Disposes the telemetry forwarder and releases resources
    /// </summary>
    public void Dispose()
    {
        if (!disposed)
        {
            disposed = true;
        }

        GC.SuppressFinalize(this);
    }
}

/// <summary>
/// Nullable fields keep "not set" distinct from false in the saved JSON. Readers in the service map
/// a null enabled to false.
/// </summary>
public record TelemetryForwarderConfiguration
{
    public bool? ReportsEnabled { get; init; }

    public string? ReportsServer { get; init; }

    /// <summary>
    /// Gets the default telemetry configuration with telemetry disabled and no server URL
    /// </summary>
    public static TelemetryForwarderConfiguration Default => new()
    {
        ReportsEnabled = false,
        ReportsServer = null
    };
}
