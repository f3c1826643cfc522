/*
 * Keeps the telemetry reporting settings (an enabled flag and a server URL) consistent across the
 * key-value database, the telemetry forwarder, the cached fields and an outgoing ZooEntity update.
 * At startup, the constructor reads the saved JSON only to seed the cached fields.
 * InitializeFromSavedConfiguration then pushes those values to the forwarder and announces them. A
 * policy update goes through a raw text prefilter, deserialization, first-device selection, a
 * LensDesktop check and schema extraction, then configures the forwarder, saves and announces.
 * Configure is a direct path that merges an empty URL with the cached one.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using LensControlService.CloudConnectivity.LensMessaging.DataModel;
using LensControlService.CloudConnectivity.LensMessaging.DataModel.Incoming;
using LensControlService.Events;
using LensControlService.Interfaces.Database;
using LensControlService.Utilities.Device;
using LensControlService.Utilities.Json;
using Microsoft.Extensions.Logging;
using IncomingManagementSchema = LensControlService.CloudConnectivity.LensMessaging.DataModel.Incoming.ManagementSchema;
using ManagementSchema = LensControlService.CloudConnectivity.LensMessaging.DataModel.ManagementSchema;

namespace LensControlService.LensMessaging.TelemetryForwarder;

/// <summary>
/// Manages telemetry configuration and handles updates from device management policies
/// </summary>
public class TelemetryConfigurationService : ITelemetryConfigurationService
{
    /// <summary>
    /// The same key is used for Read and Save, so a value written by SaveTelemetryConfiguration is
    /// the one read at the next startup.
    /// </summary>
    private const string TelemetryConfigurationKey = "TelemetryForwarder.Configuration";
    /// <summary>
    /// These names are only used as plain substring checks on the raw policy text before any
    /// parsing.
    /// </summary>
    private const string ReporsEnabledPropertyName = "reports_enabled";
    private const string ReportServerPropertyName = "reports_server";
    private readonly ILogger<TelemetryConfigurationService> logger;
    private readonly ITelemetryForwarder telemetryForwarder;
    private readonly LensMessageSender lensMessageSender;
    private readonly IKeyValueDatabase keyDatabase;
    /// <summary>
    /// One shared array instance is attached as the constraint options of the reports_enabled
    /// property in every outgoing update.
    /// </summary>
    private readonly string[] reportBooleanTypeEventsConstraintsOptions = ["true", "false"];
    /// <summary>
    /// A null enabled value is cached as false here, while the saved JSON may still hold null.
    /// </summary>
    private bool currentTelemetryEnabled;
    /// <summary>
    /// Returned by GetCurrentTelemetryServer and used by Configure as the fallback when it is given
    /// an empty URL.
    /// </summary>
    private string? currentTelemetryServer;

    /// <summary>
    /// Initializes the telemetry configuration service and loads saved configuration
    /// </summary>
    public TelemetryConfigurationService(ILogger<TelemetryConfigurationService> logger, ITelemetryForwarder telemetryForwarder,
        LensMessageSender lensMessageSender, IKeyValueDatabase keyDatabase)
    {
        this.logger = logger;
        this.telemetryForwarder = telemetryForwarder;
        this.lensMessageSender = lensMessageSender;
        this.keyDatabase = keyDatabase;

        // LoadTelemetryConfiguration already falls back to defaults on its own errors. If anything
        // here still throws, the fields keep false and null.
        try
        {
            var savedConfig = LoadTelemetryConfiguration();
            // A missing or null saved flag is treated as disabled.
            currentTelemetryEnabled = savedConfig.ReportsEnabled ?? false;
            currentTelemetryServer = savedConfig.ReportsServer;

            logger.LogDebug("Initialized telemetry configuration service with saved values: Enabled={Enabled}, Server={Server}",
                currentTelemetryEnabled, currentTelemetryServer ?? "(null)");
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Failed to load initial telemetry configuration, using defaults");
        }
    }

    /// <summary>
    /// Initializes the telemetry forwarder with saved configuration on application startup.
    /// Only applies when the current application is LensDesktop.
    /// </summary>
    public void InitializeFromSavedConfiguration()
    {
        try
        {
            // The device id comes from the database "DeviceId" key. ApplyConfigurationToForwarder
            // repeats the same check before it sends the update.
            if (!IsCurrentApplicationLensDesktop())
                return;

            var configuration = LoadTelemetryConfiguration();
            // The constructor only caches values, so the forwarder keeps its options-based
            // settings until this call.
            ApplyConfigurationToForwarder(configuration);
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Failed to initialize telemetry forwarder from saved configuration, will use defaults");
        }
    }

    /// <summary>
    /// Processes telemetry settings from a management policy and updates the forwarder configuration
    /// </summary>
    /// <param name="policy">The management policy containing telemetry settings</param>
    public void ProcessTelemetrySettings(DevicePolicyUpdateReceived policy)
    {
        try
        {
            // A cheap text check that avoids JSON parsing for policies that never mention the
            // reporting properties.
            if (!IsValidPolicyForProcessing(policy))
                return;

            logger.LogDebug("Processing telemetry settings from policy: {Policy}", policy.Policy);

            // ProcessPolicyJson catches its own exceptions, so the outer catch mostly guards the
            // logging and the validation step.
            ProcessPolicyJson(policy.Policy);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to process telemetry settings");
        }
    }

    /// <summary>
    /// Loads telemetry configuration from LensDesktop-provided database
    /// </summary>
    private TelemetryForwarderConfiguration LoadTelemetryConfiguration()
    {
        try
        {
            var configJson = keyDatabase.Read(TelemetryConfigurationKey);

            // A null or empty stored value returns defaults without attempting to parse.
            if (string.IsNullOrEmpty(configJson))
                return GetDefaultConfiguration();

            return DeserializeConfiguration(configJson);
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Failed to deserialize saved telemetry configuration, using defaults");
            // Covers exceptions from both the database read and JsonSerializer, including a
            // JsonException from malformed stored JSON.
            return TelemetryForwarderConfiguration.Default;
        }
    }

    /// <summary>
    /// Saves telemetry configuration to LensDesktop-provided database
    /// </summary>
    private void SaveTelemetryConfiguration(bool? enabled, string? serverUrl)
    {
        try
        {
            // The nullable flag is stored as given, so a policy without a value saves null. On
            // reload, that null maps to false.
            var configuration = new TelemetryForwarderConfiguration
            {
                ReportsEnabled = enabled,
                ReportsServer = serverUrl
            };

            // The JSON is written with camelCase names and read back with case-insensitive
            // matching, so saved values load after a restart.
            var configJson = SerializeConfiguration(configuration);
            keyDatabase.Save(TelemetryConfigurationKey, configJson);

            // If serialization or Save throws, the catch skips these assignments and the cache
            // keeps its previous values.
            currentTelemetryEnabled = enabled ?? false;
            currentTelemetryServer = serverUrl;

            logger.LogDebug("Saved telemetry configuration: {Configuration}", configJson);
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Failed to save telemetry configuration");
        }
    }

    /// <summary>
    /// Processes the policy JSON to extract and apply telemetry settings
    /// </summary>
    private void ProcessPolicyJson(string payloadJson)
    {
        try
        {
            // Each check below exits quietly. A null policy, no device id, a non-LensDesktop
            // device or a missing schema all stop processing before anything is applied.
            var policy = DeserializePolicy(payloadJson);
            if (policy == null) return;

            // Only the first device id in the policy is considered, and any others are ignored.
            var deviceId = GetFirstDeviceId(policy);
            if (string.IsNullOrEmpty(deviceId)) return;

            if (!ApplicationInfoProvider.IsLensDesktopApplication(deviceId, keyDatabase))
                return;

            var managementSchema = ExtractManagementSchema(policy);
            if (managementSchema == null) return;

            // Reached only when the policy parsed, names at least one device, that device is
            // LensDesktop, and the schema path exists.
            ProcessManagementSchema(deviceId, managementSchema);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error processing policy JSON");
        }
    }

    /// <summary>
    /// Processes a specific management schema and configures the telemetry forwarder
    /// </summary>
    private void ProcessManagementSchema(string deviceId, IncomingManagementSchema managementSchema)
    {
        var reportsEnabled = managementSchema.ReportsEnabled;
        var reportsServer = managementSchema.ReportsServer;

        logger.LogInformation(
            "Configuring telemetry forwarder for device {DeviceId}: Enabled={Enabled}, Server={ServerUrl}",
            deviceId, reportsEnabled, reportsServer ?? "(null)");

        // The forwarder is configured and the values saved before the update is sent. A null
        // server is saved and sent as null, while the forwarder's Configure keeps its previous URL
        // when given null or empty.
        ApplyTelemetryConfiguration(reportsEnabled, reportsServer);
        SendZooEntityUpdate(deviceId, reportsEnabled, reportsServer);
    }

    /// <summary>
    /// Applies telemetry configuration to the forwarder and saves it
    /// </summary>
    private void ApplyTelemetryConfiguration(bool? enabled, string? serverUrl)
    {
        // A null enabled value makes the forwarder disabled.
        telemetryForwarder.Configure(enabled, serverUrl);
        SaveTelemetryConfiguration(enabled, serverUrl);
    }

    /// <summary>
    /// Sends a ZooEntity update message for telemetry configuration
    /// </summary>
    private void SendZooEntityUpdate(string deviceId, bool? reportsEnabled, string? reportsServer)
    {
        var zooEntityUpdate = CreateTelemetryZooEntityUpdate(deviceId, reportsEnabled, reportsServer);
        lensMessageSender.SendZooEntityUpdateMessage(zooEntityUpdate);
    }

    /// <summary>
    /// Deserializes the policy JSON
    /// </summary>
    private C10Policy? DeserializePolicy(string payloadJson)
    {
        // Malformed JSON makes Deserialize throw, which ProcessPolicyJson catches. A null result
        // only comes from a JSON literal null.
        var policy = JsonSerializer.Deserialize<C10Policy>(payloadJson, CreateJsonSerializerOptions());

        if (policy == null)
        {
            logger.LogWarning("Failed to deserialize policy JSON");
        }

        return policy;
    }

    /// <summary>
    /// Gets the first device ID from the policy
    /// </summary>
    private string GetFirstDeviceId(C10Policy policy)
    {
        // An empty list yields an empty string, which the caller treats as a stop signal.
        var deviceIds = policy.GetDeviceIds();

        if (deviceIds.Count == 0)
        {
            logger.LogWarning("No device IDs found in policy, cannot send ZooEntity update");
            // Returning an empty string rather than null lets the caller use a single
            // IsNullOrEmpty check.
            return string.Empty;
        }

        return deviceIds[0];
    }

    /// <summary>
    /// Extracts the management schema from the policy
    /// </summary>
    private IncomingManagementSchema? ExtractManagementSchema(C10Policy policy)
    {
        // Any missing level in the null-conditional chain yields null, which stops processing in
        // the caller.
        var managementSchema = policy.Input?.Com?.Valnenex?.ManagementSchema;

        if (managementSchema == null)
            logger.LogDebug("No management schema found in policy");

        return managementSchema;
    }

    /// <summary>
    /// Validates that the policy is suitable for telemetry processing
    /// </summary>
    private bool IsValidPolicyForProcessing(DevicePolicyUpdateReceived policy)
    {
        // Rejects both null and empty policy text.
        if (string.IsNullOrEmpty(policy.Policy))
        {
            logger.LogDebug("Empty policy received, skipping processing");
            return false;
        }

        // Uses a case-sensitive substring match, so the text passes if either name appears
        // anywhere. For example, text containing only "reports_enabled" passes, and the real
        // structure check happens during deserialization.
        if (!policy.Policy.Contains(ReporsEnabledPropertyName)
            && !policy.Policy.Contains(ReportServerPropertyName))
        {
            logger.LogDebug("Policy doesn't contain telemetry settings, skipping processing");
            return false;
        }

        return true;
    }

    /// <summary>
    /// Checks if the current application is LensDesktop
    /// </summary>
    private bool IsCurrentApplicationLensDesktop()
    {
        // The raw "DeviceId" value, possibly null or empty, is passed straight to the provider.
        if (!ApplicationInfoProvider.IsLensDesktopApplication(keyDatabase.Read("DeviceId"), keyDatabase))
        {
            logger.LogDebug("Not a LensDesktop application, skipping telemetry forwarder initialization");
            return false;
        }

        return true;
    }

    /// <summary>
    /// Returns the default telemetry configuration
    /// </summary>
    private TelemetryForwarderConfiguration GetDefaultConfiguration()
    {
        logger.LogDebug("No saved telemetry configuration found, using defaults");
        return TelemetryForwarderConfiguration.Default;
    }

    /// <summary>
    /// Deserializes the configuration from JSON string
    /// </summary>
    private TelemetryForwarderConfiguration DeserializeConfiguration(string configJson)
    {
        // The full stored JSON is logged at debug level before parsing.
        logger.LogDebug("Loading telemetry configuration from database: {ConfigJson}", configJson);

        // A JsonException from bad content propagates to LoadTelemetryConfiguration, which returns
        // defaults.
        var configuration = JsonSerializer.Deserialize<TelemetryForwarderConfiguration>(configJson, CreateJsonSerializerOptions());

        if (configuration == null)
        {
            logger.LogWarning("Deserialized telemetry configuration was null, using defaults");
            return TelemetryForwarderConfiguration.Default;
        }

        logger.LogDebug("Successfully loaded telemetry configuration: Enabled={Enabled}, Server={Server}",
            configuration.ReportsEnabled, configuration.ReportsServer ?? "(null)");

        return configuration;
    }

    /// <summary>
    /// Applies the configuration to the telemetry forwarder and updates internal state
    /// </summary>
    private void ApplyConfigurationToForwarder(TelemetryForwarderConfiguration configuration)
    {
        logger.LogInformation(
            "Initializing telemetry forwarder with saved configuration: Enabled={Enabled}, Server={ServerUrl}",
            configuration.ReportsEnabled, configuration.ReportsServer ?? "(null)");

        // A null flag disables forwarding, and a null or empty server leaves the forwarder's
        // current URL unchanged.
        telemetryForwarder.Configure(configuration.ReportsEnabled, configuration.ReportsServer);

        currentTelemetryEnabled = configuration.ReportsEnabled ?? false;
        currentTelemetryServer = configuration.ReportsServer;

        // The device id is read again, because the update needs an entity id and the earlier read
        // is not kept.
        var deviceId = keyDatabase.Read("DeviceId");

        // The update is skipped when the device id is missing or the device is not LensDesktop.
        // The forwarder and the cache are still updated above.
        if (!string.IsNullOrEmpty(deviceId) && ApplicationInfoProvider.IsLensDesktopApplication(deviceId, keyDatabase))
            SendZooEntityUpdate(deviceId, configuration.ReportsEnabled, configuration.ReportsServer);
    }

    /// <summary>
    /// Serializes the configuration to JSON string
    /// </summary>
    private string SerializeConfiguration(TelemetryForwarderConfiguration configuration)
    {
        // These write options omit the converter used for reading, so the flag is written as true,
        // false or null.
        var serializerOptions = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            WriteIndented = false
        };

        return JsonSerializer.Serialize(configuration, serializerOptions);
    }

    /// <summary>
    /// Creates JSON serializer options with appropriate converters
    /// </summary>
    private JsonSerializerOptions CreateJsonSerializerOptions()
    {
        // A new options instance is built on every call. It reads property names
        // case-insensitively and includes the string-to-nullable-boolean converter.
        return new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            PropertyNameCaseInsensitive = true,
            Converters = { new StringToNullableBooleanConverter() }
        };
    }

    /// <summary>
    /// Creates a ZooEntity update message for telemetry management schema
    /// </summary>
    private DeviceZooEntityUpdateData CreateTelemetryZooEntityUpdate(string deviceId, bool? reportsEnabledStr, string? reportsServer)
    {
        // Despite its name, reportsEnabledStr is a nullable bool and is passed through unchanged.
        var reportsEnabledProperty = CreateReportsEnabledProperty(reportsEnabledStr);
        var reportsServerProperty = CreateReportsServerProperty(reportsServer);

        var managementSchema = CreateManagementSchema(reportsEnabledProperty, reportsServerProperty);

        // The entity id is lowercased with culture-sensitive ToLower. For example, "ABC123"
        // becomes "abc123".
        return new DeviceZooEntityUpdateData
        {
            EntityId = deviceId.ToLower(),
            Data = new()
            {
                Com = new()
                {
                    Valnenex = new()
                    {
                        ManagementSchema = managementSchema
                    }
                }
            }
        };
    }

    /// <summary>
    /// Creates the boolean property for reports_enabled
    /// </summary>
    private BaseBoolProperty CreateReportsEnabledProperty(bool? reportsEnabled)
    {
        // Value may be null when the policy or the saved configuration left the flag unset.
        return new()
        {
            Data = new()
            {
                Value = reportsEnabled,
                Mutable = true,
                Readable = true,
                Constraints = new()
                {
                    Options = reportBooleanTypeEventsConstraintsOptions
                }
            }
        };
    }

    /// <summary>
    /// Creates the string property for reports_server
    /// </summary>
    private BaseStringProperty CreateReportsServerProperty(string? reportsServer)
    {
        // Empty constraint options are sent for the server property, unlike the two fixed options
        // on the flag.
        return new()
        {
            Data = new()
            {
                Value = reportsServer,
                Mutable = true,
                Readable = true,
                Constraints = new()
                {
                    Options = []
                }
            }
        };
    }

    /// <summary>
    /// Creates the management schema containing telemetry properties
    /// </summary>
    private ManagementSchema CreateManagementSchema(BaseBoolProperty reportsEnabledProperty, BaseStringProperty reportsServerProperty)
    {
        // The outgoing schema carries both properties every time, even when only one was present
        // in the policy.
        return new()
        {
            ReportsEnabled = reportsEnabledProperty,
            ReportsServer = reportsServerProperty
        };
    }

    /// <summary>
    /// Gets the current telemetry enabled state
    /// </summary>
    public bool GetCurrentTelemetryEnabled()
    {
        // Reflects the most recent successful save, initialization or Configure call. Before any
        // of these, it is the value loaded in the constructor.
        return currentTelemetryEnabled;
    }

    /// <summary>
    /// Gets the current telemetry server URL
    /// </summary>
    public string? GetCurrentTelemetryServer()
    {
        return currentTelemetryServer;
    }

    /// <summary>
    /// Configures the telemetry forwarder with the specified settings
    /// </summary>
    public void Configure(bool enabled, string? serverUrl)
    {
        currentTelemetryEnabled = enabled;
        // An empty or null URL keeps the cached one. For example, with "srvA" cached,
        // Configure(false, null) sets the flag to false, keeps "srvA", and saves
        // {"reportsEnabled":false,"reportsServer":"srvA"}.
        currentTelemetryServer = !string.IsNullOrEmpty(serverUrl) ? serverUrl : currentTelemetryServer;

        // The forwarder receives the merged URL, so the forwarder, the cache and the saved JSON
        // all hold the same server.
        telemetryForwarder.Configure(enabled, currentTelemetryServer);
        SaveTelemetryConfiguration(enabled, currentTelemetryServer);
    }
}
