#pragma warning disable IDE0130
namespace LensControlService.DeviceSettingsPoliciesService
#pragma warning restore IDE0130
{
    using LensControlService.BraroRa;
    using System.Collections.Concurrent;
    using System.Reflection;
    using System.Text.Json;
    using LensControlService.CloudConnectivity.LensMessaging.DataModel;
    using LensControlService.CloudConnectivity.LensMessaging.DataModel.Incoming;
    using LensControlService.DeviceSettingsPolicies.DataModel;
    using LensControlService.Events;
    using LensControlService.Interfaces;
    using Microsoft.Extensions.Logging;
    using AudioPolicyUpdates = CloudConnectivity.LensMessaging.DataModel.Incoming.AudioPolicyUpdates;
    using CallControlUpdate = CloudConnectivity.LensMessaging.DataModel.Incoming.CallControlUpdate;
    using DisplayPolicyUpdates = CloudConnectivity.LensMessaging.DataModel.Incoming.DisplayPolicyUpdates;
    using GeneralUpdateSchema = CloudConnectivity.LensMessaging.DataModel.Incoming.GeneralUpdateSchema;
    using ManagementSchema = CloudConnectivity.LensMessaging.DataModel.Incoming.ManagementSchema;
    using ValnenexPerimeterUpdate = CloudConnectivity.LensMessaging.DataModel.Incoming.PolyPerimeterUpdate;
    using PresenterTrackingUpdate = CloudConnectivity.LensMessaging.DataModel.Incoming.PresenterTrackingUpdate;
    using VideoPolicyUpdates = CloudConnectivity.LensMessaging.DataModel.Incoming.VideoPolicyUpdates;
    using WirelessSettingsSchema = CloudConnectivity.LensMessaging.DataModel.Incoming.WirelessSettingsSchema;

    /// <summary>
    /// Turns a cloud C10 policy into per-device setting, lock, reset, telemetry and MTR events.
    /// Devices are addressed through the LensDeviceId to DeviceId map filled by AddOrUpdateDevice.
    /// </summary>
    public class DeviceSettingsPolicyProcessor
    {
        private readonly ILogger<DeviceSettingsPolicyProcessor> logger;
        private readonly ISubscription subscription;
        /// <summary>
        /// Maps setting name, then cloud value, to the device value. It is loaded once from
        /// DataModel/DeviceSetting.json next to the binaries. If it is null, GetSettingValue passes
        /// values through unchanged.
        /// </summary>
        private ConcurrentDictionary<string, ConcurrentDictionary<string, string>>? DeviceSettingsMap { get; set; }
        /// <summary>
        /// LensDeviceId to DeviceId mapping
        /// </summary>
        private readonly ConcurrentDictionary<string, string> lensDeviceIdToDeviceIdMapping = new();
        
        /// <summary>
        /// Delay time in milliseconds to wait before sending a request to the device
        /// </summary>
        private readonly int delayTimeinMs = 10000;

        public DeviceSettingsPolicyProcessor(ILogger<DeviceSettingsPolicyProcessor> logger, ISubscription subscription, IFileSystem fileSystem)
        {
            this.logger = logger;
            this.subscription = subscription;
            string filePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DataModel", "DeviceSetting.json");
            string jsonContent = fileSystem.ReadAllText(filePath);
            // A JSON document holding only "null" leaves the map null. In that case every value
            // passes through unmapped.
            this.DeviceSettingsMap = JsonSerializer.Deserialize<ConcurrentDictionary<string, ConcurrentDictionary<string, string>>>(jsonContent);
            this.LogMapperValues();
        }

        /// <summary>
        /// Logs all the mapper values at trace level.
        /// </summary>
        private void LogMapperValues()
        {
            if (!this.logger.IsEnabled(LogLevel.Trace) || this.DeviceSettingsMap == null)
            {
                return;
            }

            var logMapper = new System.Text.StringBuilder();

            // Select only appends to the builder. The trailing Count() forces it to run, so
            // dropping Count would log nothing. Null or empty settings are neither logged nor
            // counted.
            int settingCount = this.DeviceSettingsMap
                .Where(setting => setting.Value != null && !setting.Value.IsEmpty)
                .Select(setting =>
                {
                    logMapper.AppendLine($"Mapping values for setting: \"{setting.Key}\"");

                    setting.Value.ToList().ForEach(option =>
                    {
                        logMapper.AppendLine($"Key: \"{option.Key}\", Value: \"{option.Value}\"");
                    });

                    logMapper.AppendLine();
                    return setting;
                }).Count();

            if (logMapper.Length > 0)
            {
                logMapper.AppendLine($"End of mapping values, total settings mapped: {settingCount}");
                this.logger.LogTrace("{LogMapper}", logMapper.ToString());
            }
        }

        /// <summary>
        /// A later call for the same LensDeviceId overwrites the DeviceId. The key is stored
        /// exactly as given, while lookups try only its lower- and upper-case forms.
        /// </summary>
        public void AddOrUpdateDevice(string lensDeviceId, string deviceId)
        {
            this.lensDeviceIdToDeviceIdMapping[lensDeviceId] = deviceId;
        }

        public void Process(string policyData)
        {
            this.logger.LogTrace("Received PolicyData from cloud: {PolicyData}", policyData);

            // Malformed JSON throws out of Process. Only a literal JSON null reaches the null
            // check below.
            C10Policy? policy = JsonSerializer.Deserialize<C10Policy>(policyData, Utilities.DefaultJsonOptions.DeserializeLensCloudStringKeyValuePairs);
            
            // If deserialization failed or input is missing, return
            if (policy == null)
            {
                return;
            }
            
            ValnenexSchema? valnenexInput = policy.Input?.Com?.Valnenex;
            if (valnenexInput == null)
            {
                return;
            }

            // Extract locked setting names - these settings are locked on the device
            List<string>? lockedSettingNames = null;
            // A setting counts as locked when its property in LockedCapabilities has a non-blank
            // value. The value itself is ignored; only the names are collected.
            ValnenexSchema? valnenexLockedCapabilities = policy.LockedCapabilities?.Com?.Valnenex;
            if (valnenexLockedCapabilities != null)
            {
                // Collect all property names from all policy types that are not null
                IEnumerable<object> allPolicies = new List<object?>
                {
                    valnenexLockedCapabilities.VideoPolicyUpdates,
                    valnenexLockedCapabilities.AudioPolicyUpdates,
                    valnenexLockedCapabilities.CustomPolicyUpdates,
                    valnenexLockedCapabilities.GeneralSettingsPolicyUpdate,
                    valnenexLockedCapabilities.DiagnosticsPolicyUpdate,
                    valnenexLockedCapabilities.CallControlUpdates,
                    valnenexLockedCapabilities.WirelessSettingsUpdate,
                    valnenexLockedCapabilities.DisplayPolicyUpdates
                }.Where(policy => policy != null).AsEnumerable()!;

                lockedSettingNames = allPolicies
                    .SelectMany(policy => new PolicySettingsHelper(policy).GetPropertiesMap()?
                        .Where(kvp => !string.IsNullOrWhiteSpace(kvp.Value))
                        .Select(kvp => kvp.Key) ?? Enumerable.Empty<string>())
                    .ToList();
            }

            #region Process special policies

            // If Telemetry settings provided, process and send telemetry settings.
            if (valnenexInput.ManagementSchema != null)
            {
                // Telemetry is published before any device setting, and for every LensDeviceId in
                // the policy, whether or not it is mapped.
                this.ProcessTelemetrySettings(policy.GetDeviceIds(), valnenexInput.ManagementSchema);
            }

            // The perimeter object nested in VideoPolicyUpdates is listed separately, so its own
            // properties are read as a separate policy.
            List<object?> policies = new()
            {
                valnenexInput.VideoPolicyUpdates,
                valnenexInput.VideoPolicyUpdates?.PolyPerimeter,
                valnenexInput.CustomPolicyUpdates,
                valnenexInput.GeneralSettingsPolicyUpdate,
                valnenexInput.DiagnosticsPolicyUpdate,
                valnenexInput.CallControlUpdates,
                valnenexInput.WirelessSettingsUpdate,
                valnenexInput.DisplayPolicyUpdates
            };

            // MTR items carry no device id. Each non-null one is processed on its own and
            // schedules its own delayed fetch, so up to three fetches per policy.
            List<object?> mtrPolicies = valnenexInput.MtrUpdate == null
                ? new List<object?>()
                : new List<object?>
                {
                    valnenexInput.MtrUpdate.Mirivo,
                    valnenexInput.MtrUpdate.AudioService,
                    valnenexInput.MtrUpdate.CameraSnapshot
                };

            List<object?> compoundPolicies = new()
            {
                valnenexInput.VideoPolicyUpdates?.PresenterTracking
            };

            List<string> deviceIds = policy.GetDeviceIds();
            
            // Locks are cleared before any setting is sent, so the lock flags in this policy's
            // setting events apply after the clear.
            foreach (string lensDeviceId in deviceIds)
            {
                this.ClearAndUpdateLockedSettings(lensDeviceId);
            }

            // Process all regular policies
            foreach (object? policyItem in policies)
            {
                if (policyItem != null)
                {
                    this.ProcessPolicyUpdate(deviceIds, policyItem, lockedSettingNames);
                }
            }

            // Process compound policies (bus_list settings)
            foreach (object? policyItem in compoundPolicies)
            {
                if (policyItem != null)
                {
                    this.ProcessCompoundPolicyUpdate(deviceIds, policyItem);
                }
            }

            // Process MTR settings
            foreach (object? policyItem in mtrPolicies)
            {
                if (policyItem != null)
                {
                    this.ProcessMtrPolicyUpdate(policyItem);
                }
            }

            // If Audio settings provided, process and send audio settings
            if (valnenexInput.AudioPolicyUpdates != null)
            {
                // Audio runs last, after its ANC and Transparency conflict is resolved.
                this.ProcessAudioSettings(deviceIds, valnenexInput.AudioPolicyUpdates, lockedSettingNames);
            }
            #endregion
        }

        private void ProcessTelemetrySettings(List<string> lensDeviceIds, ManagementSchema management)
        {
            logger.LogDebug("Processing telemetry settings for {DeviceCount} devices", lensDeviceIds.Count);
            
            bool? reportsEnabled = management.ReportsEnabled;
            string? server = management.ReportsServer;

            logger.LogDebug("Configuring telemetry: Enabled={Enabled}, Server={Server}", reportsEnabled, server ?? "default");

            // Request the telemetry configuration
            subscription.Publish(new TelemetryConfigurationRequested
            {
                Enabled = reportsEnabled,
                ServerUrl = server
            });

            // Update the Zoo entity of each device with telemetry configuration
            foreach (string lensDeviceId in lensDeviceIds)
            {
                subscription.Publish(new TelemetryZooEntityUpdateRequested
                {
                    DeviceId = lensDeviceId,
                    ReportsEnabled = reportsEnabled ?? false, //Default to false if not provided
                    ReportsServer = server,
                });
            }
        }

        /// <summary>
        /// Process Audio settings policy, resolving conflicting ANC Mode and Transparency Mode values.
        /// </summary>
        private void ProcessAudioSettings(List<string> lensDeviceIds, AudioPolicyUpdates audioPolicy, List<string>? lockedSettingNames = null)
        {
            if (this.logger.IsEnabled(LogLevel.Debug))
            {
                string lensDeviceIdsForLog = string.Join(", ", lensDeviceIds);
                this.logger.LogDebug("Processing Audio settings policy for [{LensDeviceIds}]", lensDeviceIdsForLog);
            }

            PolicySettingsHelper policyHelper = new PolicySettingsHelper(audioPolicy);
            Dictionary<string, string>? settingsList = policyHelper.GetPropertiesMap();

            // An empty or all-blank map means nothing to send, and no events are published.
            if (settingsList == null || settingsList.All(setting => string.IsNullOrWhiteSpace(setting.Value)))
            {
                this.logger.LogDebug("No values were found for Audio settings policy");
                return;
            }
            
            // Only when both keys are present: an Off value is dropped if the other is on. For
            // example, ANC "Off" with Transparency "High" sends only Transparency. When both are
            // Off or both are on, both are kept.
            if (settingsList.TryGetValue("ANC Mode", out string? ancValue) && settingsList.TryGetValue("Transparency Mode", out string? transValue))
            {
                this.logger.LogDebug("Found Anc Mode value: {AncModeValue} and Transparency Mode value: {TransparencyModeValue}", ancValue, transValue);
                
                if (string.Equals(ancValue, "Off", StringComparison.OrdinalIgnoreCase) && !string.Equals(transValue, "Off", StringComparison.OrdinalIgnoreCase))
                {
                    //Remove ANC settings if it is Off and Transparency Mode is not Off
                    settingsList.Remove("ANC Mode");
                    this.logger.LogDebug("Removed Anc Mode setting because it is 'Off' while Transparency Mode is not 'Off'");
                }
                else if (string.Equals(transValue, "Off", StringComparison.OrdinalIgnoreCase) && !string.Equals(ancValue, "Off", StringComparison.OrdinalIgnoreCase))
                {
                    //Remove Transparency Mode if it is Off and ANC Mode is not Off
                    settingsList.Remove("Transparency Mode");
                    this.logger.LogDebug("Removed Transparency Mode setting because it is 'Off' while Anc Mode is not 'Off'");
                }
            }

            PublishSetSettingsEvents(lensDeviceIds, settingsList, lockedSettingNames);
        }

        private void ProcessMtrPolicyUpdate<T>(T policy)
        {
            this.logger.LogDebug("Processing MtrSchema settings policy for MTR application");
            PolicySettingsHelper policyHelper = new PolicySettingsHelper(policy!);
            Dictionary<string, string>? settingsList = policyHelper.GetPropertiesMap();
            // Publishes one event per named setting with a non-blank value. The fetch then runs
            // even if nothing was published.
            PublishSetMtrSettingsEvents(settingsList);
            PublishFetchMtrSettingsListRequest();
        }

        /// <summary>
        /// Publish a fetch MTR settings list request to the device after a delay.
        /// Waits for a predefined amount of time before sending the request to ensure that the MTR settings are changed on the device.
        /// </summary>
        private void PublishFetchMtrSettingsListRequest()
        {
            // Fire-and-forget: the caller is not delayed, and the fetch is published 10000 ms
            // later with no cancellation.
            _ = Task.Run(async () =>
            {
                await Task.Delay(this.delayTimeinMs);
                this.subscription.Publish(new MtrSettingsRequested());
            });
        }

        /// <summary>
        /// Publish a set MTR settings event for each setting in the settings list.
        /// </summary>
        /// <param name="mtrSettingsList">MTR settings to be published</param>
        private void PublishSetMtrSettingsEvents(Dictionary<string, string>? mtrSettingsList)
        {
            // Populate Mtr settings list to request
            // Recieved payload message: {'mirivo': {'ultrasound': {'enabled': "true"}, 'iqSelective': {'enabled': "true"}, 'rxVoiceAnchor': {'enabled': "true"}, 'strobeLight': {'enabled': "false"}, 'rollCall': {'enabled': "true"}, 'safeVolume': {'enabled': "true"}}, 'audioService': {'audioEnhancement        ': 'off'}, 'cameraSnapshot': {'allowOnSleep': "false"}}

            foreach (KeyValuePair<string, string> setting in mtrSettingsList!)
            {
                if (string.IsNullOrWhiteSpace(setting.Value) || string.IsNullOrWhiteSpace(setting.Key))
                {
                    continue;
                }

                this.subscription.Publish(new MtrSettingUpdateRequested
                {
                    Name = setting.Key,
                    Value = bool.TryParse(setting.Value, out bool boolValue) ? boolValue : setting.Value
                });
            }
        }

        /// <summary>
        /// T is the static type at the call site. Process passes object, so typeof(T).Name in these
        /// logs reads "Object".
        /// </summary>
        private void ProcessPolicyUpdate<T>(List<string> lensDeviceIds, T policy, List<string>? lockedSettingNames = null)
        {
            if (this.logger.IsEnabled(LogLevel.Debug))
            {
                string lensDeviceIdsForLog = string.Join(", ", lensDeviceIds);
                this.logger.LogDebug("Processing {PolicyType} settings policy for [{LensDeviceIds}]", typeof(T).Name, lensDeviceIdsForLog);
            }

            PolicySettingsHelper policyHelper = new PolicySettingsHelper(policy!);

            Dictionary<string, string>? settingsList = policyHelper.GetPropertiesMap();

            if (settingsList == null || settingsList.All(setting => string.IsNullOrWhiteSpace(setting.Value)))
            {
                this.logger.LogDebug("No values were found for {PolicyType} settings policy", typeof(T).Name);
                return;
            }

            this.PublishSetSettingsEvents(lensDeviceIds, settingsList, lockedSettingNames);
        }

        /// <summary>
        /// Processes compound policy updates (like presenter tracking with bus_list format).
        /// Constructs an array of key-value pairs and sends it as a single bus_list setting.
        /// </summary>
        /// <param name="lensDeviceIds">List of device IDs to update</param>
        /// <param name="policy">The compound policy object (e.g., PresenterTrackingUpdate)</param>
        private void ProcessCompoundPolicyUpdate(List<string> lensDeviceIds, object policy)
        {
            Type policyType = policy.GetType();
            PolicySettingsHelper policyHelper = new PolicySettingsHelper(policy);
            Dictionary<string, string>? settingsList = policyHelper.GetPropertiesMap();

            if (settingsList == null || settingsList.All(setting => string.IsNullOrWhiteSpace(setting.Value)))
            {
                this.logger.LogDebug("No values were found for {PolicyType} compound settings policy", policyType.Name);
                return;
            }

            // Get the setting name from the class-level attribute (e.g., "presenter_tracking")
            string? compoundSettingName = policyType
                .GetCustomAttribute<SettingNameAttribute>()?.Name;
            
            if (string.IsNullOrEmpty(compoundSettingName))
            {
                this.logger.LogWarning("Could not determine compound setting name for {PolicyType} - missing SettingName attribute", policyType.Name);
                return;
            }

            // Build array of compound setting values (key-value pairs) using SettingNameAttribute
            List<BusListSettingsValueCompound> compoundValues = new();
            
            // Each property's short name comes from its SettingName attribute. Properties with no
            // resolvable name are dropped from the compound list.
            foreach (KeyValuePair<string, string> setting in settingsList.Where(kvp => !string.IsNullOrWhiteSpace(kvp.Value)))
            {
                string? settingName = SchemaSettingProperties<SettingNameAttribute>(setting.Key)
                    .FirstOrDefault(prop => !string.IsNullOrEmpty(prop?.Name))?.Name;

                if (!string.IsNullOrEmpty(settingName))
                {
                    compoundValues.Add(new BusListSettingsValueCompound
                    {
                        Name = settingName,           // Short name like "body_tracking"
                        Value = setting.Value         // Value like "close_up"
                    });
                }
            }

            if (compoundValues.Count == 0)
            {
                this.logger.LogWarning("No valid values found for compound {PolicyType}", policyType.Name);
                return;
            }

            if (this.logger.IsEnabled(LogLevel.Debug))
            {
                string lensDeviceIdsForLog = string.Join(", ", lensDeviceIds);
                this.logger.LogDebug("Processing compound {SettingName} settings policy for [{LensDeviceIds}]", compoundSettingName, lensDeviceIdsForLog);
            }

            // Send the compound setting to devices
            try
            {
                foreach (string lensDeviceId in lensDeviceIds)
                {
                    // Only the lower- or upper-case form of the LensDeviceId is tried. Devices not
                    // found that way are skipped silently.
                    if (this.lensDeviceIdToDeviceIdMapping.TryGetValue(lensDeviceId.ToLower(), out string? deviceId) ||
                        this.lensDeviceIdToDeviceIdMapping.TryGetValue(lensDeviceId.ToUpper(), out deviceId))
                    {
                        if (this.logger.IsEnabled(LogLevel.Debug))
                        {
                            string compoundValuesJson = JsonSerializer.Serialize(compoundValues);
                            this.logger.LogDebug("Requesting compound {SettingName} setting update with {CompoundValueCount} values for device {DeviceId}: {CompoundValues}",
                                compoundSettingName, compoundValues.Count, deviceId, compoundValuesJson);
                        }

                        // One event per device carries the whole compound list in place of a
                        // scalar value.
                        this.subscription.Publish(new DeviceSettingUpdateRequested
                        {
                            DeviceId = deviceId,
                            SettingName = compoundSettingName,
                            SettingValue = null, // Not used for bus_list
                            SettingValueCompound = compoundValues, // The compound array
                            AutoMode = false
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                this.logger.LogError(ex, "Error while requesting compound setting update");
            }
        }

        /// <summary>
        /// Publish a set setting event for each setting in the settings list.
        /// Checks for auto mode linked setting and includes it in the event.
        /// If setting follows the logic for auto mode setting, it will be skipped because it is handled in the main settings loop.
        /// </summary>
        /// <param name="lensDeviceIds">List of device ids to send the settings to</param>
        /// <param name="settingsList">Settings to be published</param>
        /// <param name="lockedSettingNames">Optional list of setting names that should be locked</param>
        private void PublishSetSettingsEvents(List<string> lensDeviceIds, Dictionary<string, string>? settingsList, List<string>? lockedSettingNames = null)
        {
            try
            {
                foreach (string lensDeviceId in lensDeviceIds)
                {
                    string deviceId = string.Empty;

                    // Get the mapped device id from the lens device id.
                    if (this.lensDeviceIdToDeviceIdMapping.TryGetValue(lensDeviceId.ToLower(), out deviceId!) ||
                        this.lensDeviceIdToDeviceIdMapping.TryGetValue(lensDeviceId.ToUpper(), out deviceId!))
                    {
                        foreach (KeyValuePair<string, string> setting in settingsList!)
                        {
                            // Check if the setting needs the auto mode setting name included and get the value for it.
                            bool autoMode;

                            // HasLinkedAutoModeValue always runs first, so autoMode is always
                            // assigned. A blank value is still sent when its linked auto mode
                            // setting has a value.
                            if (!this.HasLinkedAutoModeValue(setting.Key, settingsList!, out autoMode) && string.IsNullOrWhiteSpace(setting.Value))
                            {
                                continue;
                            }

                            string settingName = setting.Key;

                            // Check if this SettingName should be locked
                            bool lockSetting = lockedSettingNames?.Contains(settingName) == true;

                            // Get camelCase setting name from model
                            string? settingNameFromModel = SchemaSettingProperties<SettingNameAttribute>(setting.Key)
                                .FirstOrDefault(prop => !string.IsNullOrEmpty(prop?.Name))?.Name;

                            // Auto Mode Setting should not be mapped.
                            if (string.Equals(settingNameFromModel, "__AutoModeSetting__"))
                            {
                                continue;
                            }

                            if (!string.IsNullOrEmpty(settingNameFromModel))
                            {
                                settingName = settingNameFromModel;
                            }

                            // The name passed in is the model name when one exists, so
                            // DeviceSettingsMap must be keyed by model names.
                            string? settingValue = this.GetSettingValue(settingName, setting.Value);                            

                            this.logger.LogDebug("Requesting {SettingName} setting update to {SettingValue} (auto: {AutoMode}) for device {DeviceId}", settingName, settingValue, autoMode, deviceId);

                            this.subscription.Publish(new DeviceSettingUpdateRequested
                            {
                                DeviceId = deviceId,
                                SettingName = settingName,
                                SettingValue = settingValue,
                                AutoMode = autoMode,
                                LockSetting = lockSetting
                            });

                            // A Restore Defaults setting also triggers a device reset, right after
                            // its setting event.
                            if (settingName == "Restore Defaults")
                            {
                                this.subscription.Publish(new DeviceResetRequested()
                                {
                                    DeviceId = deviceId
                                });
                            }
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                this.logger.LogError(exception, "Error while requesting setting update");
            }
        }

        /// <summary>
        /// Mapper function to convert the setting name and value to the corresponding machine value.
        /// </summary>
        /// <param name="settingName">Setting name to be mapped</param>
        /// <param name="value">Setting value to be mapped</param>
        /// <returns>Mapped machine value</returns>
        public string? GetSettingValue(string settingName, string value)
        {
            // Example: with a map of {"Mode": {"High": "2"}}, ("Mode", "High") returns "2",
            // ("Mode", "Low") returns "Low", and ("Mode", " ") returns null.
            ConcurrentDictionary<string, string>? values = null;
            string? machineValue = null;

            if (this.DeviceSettingsMap != null && this.DeviceSettingsMap.TryGetValue(settingName, out values) && values.TryGetValue(value, out machineValue))
            {
                return machineValue;
            }

            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }

            return value;
        }

        /// <summary>
        /// Get a specific schema property by setting name.
        /// Works with any attribute type (SettingNameAttribute, JsonPropertyAttribute, etc.)
        /// </summary>
        /// <typeparam name="T">Attribute type to find</typeparam>
        /// <param name="settingName">Setting name to find</param>
        /// <returns>Collection of matching properties with their attributes</returns>
        private static IEnumerable<T> SchemaSettingProperties<T>(string settingName)
            where T : Attribute
        {
            // Each schema type contributes at most one property. A match on the SettingName
            // attribute wins over a match on the C# property name. Callers take the first
            // non-empty attribute, so type order decides between duplicates.
            return new[]
            {
                typeof(CallControlUpdate),
                typeof(VideoPolicyUpdates),
                typeof(AudioPolicyUpdates),
                typeof(CustomPolicyUpdates),
                typeof(GeneralUpdateSchema),
                typeof(WirelessSettingsSchema),
                typeof(ValnenexPerimeterUpdate),
                typeof(PresenterTrackingUpdate),
                typeof(DisplayPolicyUpdates)

            }
            .Select(type => type.GetProperties().FirstOrDefault(p => p.GetCustomAttribute<SettingNameAttribute>()?.Name == settingName)
                            ?? type.GetProperty(settingName))
            .Where(prop => prop != null)
            .Select(prop => prop!.GetCustomAttributes(typeof(T), true).OfType<T>().FirstOrDefault()!);            
        }

        /// <summary>
        /// Request to clear the Locked Settings if applicable.
        /// Requests every time the C10 Policy is received.
        /// Device will not throw an error if there's no Locked Settings to clear.
        /// </summary>
        /// <param name="lensDeviceId">Lens device Id received from C10 Policy</param>
        private void ClearAndUpdateLockedSettings(string lensDeviceId)
        {
            // Unmapped devices get no clear request.
            if (!this.lensDeviceIdToDeviceIdMapping.TryGetValue(lensDeviceId.ToLower(), out string? deviceId) &&
                !this.lensDeviceIdToDeviceIdMapping.TryGetValue(lensDeviceId.ToUpper(), out deviceId))
            {
                return;
            }

            this.subscription.Publish(new ClearLockedSettings
            {
                DeviceId = deviceId
            });
        }

        private bool HasLinkedAutoModeValue(string settingName, Dictionary<string, string> settingsList, out bool autoModeValue)
        {
            autoModeValue = false;

            string? autoModeSettingKey = SchemaSettingProperties<AutoModeSettingAttribute>(settingName)
                .FirstOrDefault(prop => !string.IsNullOrEmpty(prop?.AutoModeSetting))
                ?.AutoModeSetting;

            // True only when the linked auto mode key is present with a non-blank value. The out
            // value is true only for "true" in any case.
            if (string.IsNullOrEmpty(autoModeSettingKey) || !settingsList.TryGetValue(autoModeSettingKey, out string? autoValue) || string.IsNullOrWhiteSpace(autoValue))
            {
                return false;
            }

            autoModeValue = string.Equals(autoValue.ToLower(), "true");
            return true;
        }
    }
}
