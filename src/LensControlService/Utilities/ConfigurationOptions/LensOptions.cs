namespace LensControlService.Utilities.ConfigurationOptions;

/// <summary>
/// Units differ between members (seconds, milliseconds, minutes, hours, days), and each name's
/// suffix gives its unit. For example, the 168-hour login retry window default is seven days.
/// </summary>
public class LensOptions
{
  public bool DisableCloudConnectivity { get; set; }
  public string ProductCatalogPath { get; set; } = string.Empty;
  /// <summary>
  /// No initializer, so this is 0 when absent from configuration; the same holds for the loop
  /// interval below.
  /// </summary>
  public double ProductCatalogDataCacheLifetimeInDays { get; set; }
  public double LensMessagingLoopIntervalInSeconds { get; set; }

  /// <summary>
  /// Generic exponential retry starting interval used for external dependencies the service
  /// brings up (GraphQL, account service, etc.) during device enumeration and similar flows.
  /// </summary>
  public double GraphQlRetryIntervalInSeconds { get; set; } = 2.0;

  /// <summary>
  /// Per-attempt HTTP timeout for generic external dependency calls.
  /// </summary>
  public int GraphQlTimeoutInSeconds { get; set; } = 15;

  /// <summary>
  /// Maximum delay for the capped exponential backoff for external dependencies.
  /// </summary>
  public double GraphQlMaxBackoffSeconds { get; set; } = 600.0;

  /// <summary>
  /// Shared retry window for login-critical flows.
  /// </summary>
  public double GraphQlLoginRetryWindowInHours { get; set; } = 168.0;

  /// <summary>
  /// Retry window for non-login-critical flows.
  /// </summary>
  public double GraphQlGeneralRetryWindowInHours { get; set; } = 1.0;

  public double GraphQlBackoffExponent { get; set; } = 2.0;
  /// <summary>
  /// Milliseconds, while the other GraphQL delays are in seconds; 2000 is two seconds.
  /// </summary>
  public int GraphQlRetryJitterMaxMilliseconds { get; set; } = 2000;

  /// <summary>
  /// Number of attempts for the IoT/cloud MQTT reconnect loop. -1 means unlimited (capped by
  /// <see cref="IotRetryWindowInHours"/>).
  /// </summary>
  public int IotMaxDisconnectRetryCount { get; set; } = -1;

  /// <summary>Initial base delay for the IoT reconnect backoff.</summary>
  public int IotBaseRetryDelaySeconds { get; set; } = 2;

  /// <summary>
  /// The IoT delay settings are int, so they take whole seconds only, unlike the double GraphQL
  /// ones.
  /// </summary>
  public double IotBackoffExponent { get; set; } = 2.0;

  /// <summary>Capped maximum delay for the IoT reconnect backoff.</summary>
  public int IotMaxRetryDelaySeconds { get; set; } = 600;
  /// <summary>
  /// Milliseconds; 1000 is one second, half the GraphQL jitter default.
  /// </summary>
  public int IotRetryJitterMaxMilliseconds { get; set; } = 1000;

  /// <summary>
  /// Total wall-clock retry window for IoT/cloud reconnect after an unexpected disconnect. Once
  /// exceeded, the reconnect loop stops retrying cloud and triggers cloud recovery only. Default
  /// 1 hour to preserve pre-existing background-reconnect behaviour.
  /// </summary>
  public double IotRetryWindowInHours { get; set; } = 1.0;

  /// <summary>
  /// Bounded wait for cloud recovery completion after a manual login triggers
  /// <see cref="LensControlService.Interfaces.External.ICommService.ResetCloudMessagingConnection"/>.
  /// Manual login still fails fast on local pairing failures; this only governs how long the
  /// login flow waits for cloud recovery (IoT listener refresh and shared MQTT reconnect) to
  /// complete after pairing succeeds. If the timeout elapses, the login still succeeds and the
  /// cloud recovery issue is surfaced via health monitoring/logs.
  /// </summary>
  public int ManualLoginResetCloudRecoveryTimeoutMinutes { get; set; } = 5;

  /// <summary>
  /// Bounded HTTP timeout for the browser-auth remote log download. The default
  /// <c>HttpClient.Timeout</c> is 100s, which is too short for slow environments to fetch a
  /// large archive from S3. This bounded wait surfaces a clear timeout failure instead of an
  /// indefinite hang. Default is 3 minutes (180 seconds).
  /// </summary>
  public double RemoteLogDownloadTimeoutSeconds { get; set; } = 180.0;
}
