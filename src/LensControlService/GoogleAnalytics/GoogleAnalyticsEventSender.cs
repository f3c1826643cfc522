/*
 * Posts analytics payloads to the Google Analytics Measurement Protocol. Two settings are fixed at
 * construction: the enabled flag, and a measurement ID chosen by whether the client context is a
 * room. Each send first checks that the parameters are present and contain client_id and events,
 * and it returns early otherwise. It then fetches the API secret over GraphQL on first use,
 * caching it under a semaphore. Finally it converts JsonElement values to plain CLR values,
 * serializes them and posts the JSON. The event name is used only in log messages; the request
 * body is built from the parameters alone, and failures are logged instead of thrown.
 */
using LensControlService.CloudConnectivity.GraphQl;
using LensControlService.Interfaces.ClientContext;
using System.Collections.Immutable;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LensControlService.GoogleAnalytics;

/// <summary>
/// Sends analytics events to the Google Analytics Measurement Protocol.
/// </summary>
public class GoogleAnalyticsEventSender : IAnalyticsEventSender, IDisposable
{
    private readonly HttpClient httpClient;
    private readonly ILogger<GoogleAnalyticsEventSender> logger;
    private readonly IGraphQlQuery graphQlQuery;
    private readonly IClientContextProvider clientContextProvider;
    private readonly string measurementId;
    private readonly bool isEnabled;
    /// <summary>
    /// Has a single slot, so concurrent first sends wait for one GraphQL lookup instead of each
    /// issuing their own.
    /// </summary>
    private readonly SemaphoreSlim secretLock = new SemaphoreSlim(1, 1);
    /// <summary>
    /// An empty value means "not fetched yet" or "lookup gave nothing"; either way, the next send
    /// tries the lookup again.
    /// </summary>
    private string apiSecret = string.Empty;

    public GoogleAnalyticsEventSender(
        HttpClient httpClient,
        IGraphQlQuery graphQlQuery,
        IClientContextProvider clientContextProvider,

        ILogger<GoogleAnalyticsEventSender> logger,
        IConfiguration configuration)
    {
        this.httpClient = httpClient;
        this.logger = logger;
        this.graphQlQuery = graphQlQuery;
        this.clientContextProvider = clientContextProvider;

        // Defaults to false when the key is absent, so nothing is sent unless configuration turns
        // it on.
        isEnabled = configuration.GetValue<bool>("GAnalytics:Enabled", false);
        apiSecret = string.Empty;
        // A missing key yields an empty ID, which makes every send stop at the configuration check
        // after the secret lookup.
        measurementId = clientContextProvider.IsRoom
            ? configuration["GAnalytics:RoomsMeasurementId"] ?? string.Empty
            : configuration["GAnalytics:MeasurementId"] ?? string.Empty;

        logger.LogInformation(
            "Google Analytics Service initialized. Enabled: {IsEnabled}",
            isEnabled
        );
    }

    /// <summary>
    /// Dynamically fetches and caches the API Secret from LENS
    /// </summary>
    private async Task EnsureApiSecretAsync(CancellationToken ct)
    {
        // This is a fast path: once a secret is cached, callers skip the semaphore entirely.
        if (!string.IsNullOrEmpty(apiSecret)) return;

        await secretLock.WaitAsync(ct);
        try
        {
            // This is checked again after acquiring the lock, because a caller that held it may
            // have filled the secret while this one waited.
            if (!string.IsNullOrEmpty(apiSecret)) return; // Double-checked lock

            // Exceptions from the query propagate to SendEventAsync, whose catch blocks log them;
            // a null response leaves the secret empty.
            var response = await graphQlQuery.GetAnalyticsKeyAsync(clientContextProvider.Pid, ct);
            apiSecret = response?.HardwareProduct.Metadata.AnalyticsKey ?? string.Empty;
        }
        finally
        {
            // The lock is released in finally so a throwing or cancelled query cannot leave later
            // sends blocked forever.
            secretLock.Release();
        }
    }

    /// <summary>
    /// Sends an event to Google Analytics Measurement Protocol
    /// </summary>
    public async Task SendEventAsync(string eventName, ImmutableDictionary<string, object> parameters, CancellationToken cancellationToken = default)
    {
        if (!isEnabled)
        {
            logger.LogDebug(
                "Google Analytics is disabled. Skipping event: {EventName}",
                eventName
            );
            return;
        }

        if (parameters is null)
        {
            logger.LogWarning(
                "Google Analytics event data missing. Skipping event: {EventName}",
                eventName
            );
            return;
        }

        // Only the key's presence is checked; its value is passed through unvalidated.
        if (!parameters.ContainsKey("client_id"))
        {
            logger.LogWarning(
                "Google Analytics client_id is missing. Skipping event: {EventName}",
                eventName
            );
            return;
        }

        if (!parameters.ContainsKey("events"))
        {
            logger.LogWarning(
                "Google Analytics events array is missing. Skipping event: {EventName}",
                eventName
            );
            return;
        }

        try
        {
            // This sits inside the try so GraphQL failures are logged like HTTP failures. It also
            // runs before the measurement ID check, so the lookup happens even when that ID is
            // missing.
            await EnsureApiSecretAsync(cancellationToken);

            if (string.IsNullOrWhiteSpace(measurementId) || string.IsNullOrWhiteSpace(apiSecret))
            {
                logger.LogWarning(
                    "Google Analytics not configured. Missing MeasurementId or ApiSecret. Skipping event: {EventName}",
                    eventName
                );
                return;
            }

            // Measurement Protocol endpoint
            var measurementUrl = $"https://www.google-analytics.com/mp/collect?measurement_id={measurementId}&api_secret={apiSecret}";

            // Property names are kept as given (snake_case) because GA won't accept C# default camelCase names
            var options = new JsonSerializerOptions
            {
                PropertyNamingPolicy = null,
                DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
            };

            // Only top-level values are unwrapped here. The serializer can write JsonElement
            // directly, so anything still wrapped deeper is emitted as its original JSON.
            var jsonPayload = JsonSerializer.Serialize(ConvertToSerializableDictionary(parameters, options), options) ?? string.Empty;
            if (string.IsNullOrEmpty(jsonPayload))
                return;

            // The using disposes the request body once the method finishes, after the post has
            // completed.
            using var content = new StringContent(jsonPayload, Encoding.UTF8, "application/json");

            logger.LogDebug("Sending Google Analytics event: {EventName}", eventName);

            // A non-success status is only logged as a warning; the caller is not told that the
            // event was rejected.
            var response = await httpClient.PostAsync(measurementUrl, content, cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                logger.LogWarning(
                    "Failed to send Google Analytics event: {EventName}. Status: {StatusCode}",
                    eventName, response.StatusCode
                );
            }
            else
            {
                logger.LogDebug("Successfully sent Google Analytics event: {EventName}", eventName);
            }
        }
        catch (HttpRequestException ex)
        {
            logger.LogError(ex, "HTTP error sending Google Analytics event: {EventName}", eventName);
        }
        catch (TaskCanceledException ex)
        {
            // The catch order matters: specific HTTP and cancellation cases are logged before the
            // general fallback. An HttpClient timeout also surfaces as TaskCanceledException.
            logger.LogWarning(ex, "Request cancelled while sending Google Analytics event: {EventName}", eventName);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Unexpected error sending Google Analytics event: {EventName}", eventName);
        }
    }

    public void Dispose() => secretLock?.Dispose();

    /// <summary>
    /// Uses System.Text.Json to recursively convert all JsonElement-wrapped values 
    /// back into clean C# types, keeping everything snake_case and ignoring nulls. 
    /// </summary>
    private static Dictionary<string, object> ConvertToSerializableDictionary(ImmutableDictionary<string, object> src, JsonSerializerOptions options)
    {
        // A new mutable dictionary keeps the original keys unchanged; only the values are
        // converted.
        var dict = new Dictionary<string, object>();
        foreach (var kvp in src)
        {
            dict[kvp.Key] = ConvertToSerializable(kvp.Value, options);
        }
        return dict;
    }

    private static object ConvertToSerializable(object value, JsonSerializerOptions options)
    {
        // Values arriving from deserialized bus messages may be JsonElement; those are mapped to
        // CLR values so the payload serializes cleanly.
        if (value is JsonElement element)
        {
            // Objects and arrays are deserialized again into Dictionary<string, object> and
            // object[]. Numbers become long when integral and double otherwise (3 → 3L, 2.5 →
            // 2.5). JSON null becomes null, and any other kind falls back to its raw JSON text.
            return element.ValueKind switch
            {
                JsonValueKind.Object => JsonSerializer.Deserialize<Dictionary<string, object>>(element.GetRawText(), options) ?? new Dictionary<string, object>(),
                JsonValueKind.Array => JsonSerializer.Deserialize<object[]>(element.GetRawText(), options) ?? Array.Empty<object>(),
                JsonValueKind.String => element.GetString() ?? string.Empty,
                JsonValueKind.Number => element.TryGetInt64(out var l) ? l : element.GetDouble(),
                JsonValueKind.True => true,
                JsonValueKind.False => false,
                JsonValueKind.Null => null!,
                _ => element.GetRawText()
            };
        }
        // A value that is not a JsonElement, such as a string or number already in CLR form, is
        // returned unchanged.
        return value;
    }
}
