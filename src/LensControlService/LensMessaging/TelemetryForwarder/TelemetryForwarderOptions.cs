namespace LensControlService.LensMessaging.TelemetryForwarder;

/// <summary>
/// Configuration options for telemetry forwarding
/// </summary>
public class TelemetryForwarderOptions
{
    /// <summary>
    /// Configuration section name for binding from configuration files
    /// </summary>
    public const string SectionName = "TelemetryForwarder";

    /// <summary>
    /// Whether telemetry forwarding is enabled
    /// </summary>
    public bool Enabled { get; set; }

    /// <summary>
    /// The secondary/custom endpoint URL for Data Act compliance forwarding
    /// </summary>
    public string SecondaryEndpoint { get; set; }

    /// <summary>
    /// Interval for refreshing the endpoint URL
    /// </summary>
    public int EnpointURLRefreashInterval { get; set; }

    /// <summary>
    /// Timeout for forwarding requests in seconds
    /// </summary>
    public int RequestTimeoutSeconds { get; set; }

    /// <summary>
    /// List of message types that should be forwarded. Empty list means all types.
    /// </summary>
    public List<string> MessageTypeFilters { get; set; }
}
