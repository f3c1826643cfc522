/*
 * Turns device-level call, acoustic, conversation-analytics, link-quality and TWA events from the
 * bus into events keyed by lens device id, and pushes acoustic-event reporting (AERS) settings
 * from application policy to attached devices. Attach and update events fill a map from bus path
 * to device data. Every event handler uses that map to resolve the path it receives and, when the
 * device is a connector, to redirect to the device connected through it. Call state changes are
 * published at once, while the other four event kinds are appended under a lock to per-device
 * lists that a loop started in InitializeAsync snapshots, clears and publishes every configured
 * interval. Policy updates are applied only after SystemInformationCollected has supplied the
 * application id, and the accepted setting is stored and replayed to devices attached later.
 */
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using LensControlService.CloudConnectivity.GraphQl;
using LensControlService.CloudConnectivity.LensMessaging.DataModel.Incoming;
using LensControlService.Events;
using LensControlService.Events.Data;
using LensControlService.Events.Events.CallControl;
using LensControlService.Interfaces.ClientContext;
using LensControlService.LensServiceApi.Messages;
using DeviceAttached = LensControlService.Events.DeviceAttached;
using DeviceDetached = LensControlService.Events.DeviceDetached;
using DeviceUpdated = LensControlService.Events.DeviceUpdated;
using LensControlService.Utilities;
using Microsoft.Extensions.Logging;

namespace LensControlService.CallControl.CallEvents;

// this service handles reporting is acoustic/aal/room events should be reported to the cloud.
// for Application that is stored as OrgPolicy: Input/Com/Valnenex/Audiopolicyupdates/...
// any changes updates reporting setting -> AcousticEvent Service gets aware and changes device behaviour
public sealed class CallEventsHandlerBackgroundService : EventHandlingBackgroundService
{
    /// <summary>
    /// Maps each single-bit limiter flag to its display label; GetActiveLimiters tests every key
    /// against an incident's bitmask, and a key with several bits would match only when all of them
    /// are set, so each key is a distinct power of two.
    /// </summary>
    private static readonly global::System.Collections.Immutable.ImmutableDictionary<byte, string> activeLimitersBitmaskFlagsDictionary = global::System.Collections.Immutable.ImmutableDictionary.CreateRange([
        global::System.Collections.Generic.KeyValuePair.Create<byte, string>(1, "G616"),
        global::System.Collections.Generic.KeyValuePair.Create<byte, string>(2, "Anti-Startle Level"),
        global::System.Collections.Generic.KeyValuePair.Create<byte, string>(4, "Anti-Startle Duration"),
        global::System.Collections.Generic.KeyValuePair.Create<byte, string>(8, "Anti-Startle Delta"),
        global::System.Collections.Generic.KeyValuePair.Create<byte, string>(16, "Output Level Limiter")
    ]);

    /// <summary>
    /// Application ids seen in ApplicationDeviceRegistered events, mapped to the component of their
    /// first registration; keys compare case-insensitively, so ids that differ only in case count
    /// as one application.
    /// </summary>
    public global::System.Collections.Concurrent.ConcurrentDictionary<string, string> ApplicationRegisteredLensCloudIds { get; private set; } = new(
        global::System.StringComparer.OrdinalIgnoreCase
    );

    private readonly global::System.TimeSpan aersReportingSettingCheckInterval;
    private readonly global::System.TimeSpan eventBatchSendingInterval;
    private readonly global::LensControlService.CloudConnectivity.GraphQl.IGraphQlQuery graphQlQuery;

    /// <summary>
    /// Taken from the client context at construction; when true, attach-time AERS publishing and
    /// the default application setting are both skipped.
    /// </summary>
    private readonly bool isRoom;
    private readonly bool defaultReportAcousticEventsForApplication;

    /// <summary>
    /// Keys are bus device ids (primary connection and USB), so one attached device can sit under
    /// two keys pointing to the same DeviceData; every event handler looks up the path it receives
    /// here.
    /// </summary>
    private readonly global::System.Collections.Generic.Dictionary<string, DeviceData> pathToDeviceDataDictionary = new();
    /// <summary>
    /// Pending acoustic incidents per lens device id, guarded by locking the dictionary itself
    /// because the sending loop drains it from another task; the three batches below follow the
    /// same pattern.
    /// </summary>
    private readonly
        global::System.Collections.Generic.Dictionary<string, global::System.Collections.Generic.List<AcousticIncidentProcessed>>
        acousticIncidentBatch = new();

    private readonly
        global::System.Collections.Generic.Dictionary<string, global::System.Collections.Generic.List<
            ConversationAnalyticsEventProcessed>> conversationAnalyticsBatch = new();

    private readonly
        global::System.Collections.Generic.Dictionary<string, global::System.Collections.Generic.List<LinkQualityEventProcessed>>
        linkQualityBatch = new();

    private readonly global::System.Collections.Generic.Dictionary<string, global::System.Collections.Generic.List<TwaEventProcessed>>
        twaEventBatch = new();

    /// <summary>
    /// Set from SystemInformationCollected; while it is null, no policy can match the current
    /// application and every policy update is ignored.
    /// </summary>
    private string? applicationId;
    /// <summary>
    /// Last ReportAcousticEvents value taken from a matching policy; null until one arrives, and
    /// replayed to each device attached afterwards.
    /// </summary>
    private bool? currentAERSSettingValue;
    public CallEventsHandlerBackgroundService(
        global::Microsoft.Extensions.Logging.ILogger<CallEventsHandlerBackgroundService> logger,
        global::LensControlService.Events.IBus eventBus,
        global::LensControlService.CloudConnectivity.GraphQl.IGraphQlQuery graphQlQuery,
        global::Microsoft.Extensions.Configuration.IConfiguration configuration,
        global::LensControlService.Interfaces.ClientContext.IClientContextProvider clientContextProvider)
        : base(logger, nameof(CallEventsHandlerBackgroundService), eventBus)
    {
        this.graphQlQuery = graphQlQuery;
        // Routes each event type the service reacts to into its handler; attach, update and detach
        // keep the path map current, which all the event handlers depend on.
        subscription.RegisterBlocking<CallStateUpdated>(HandleCallStateUpdated)
            .RegisterBlocking<AcousticIncidentOccurred>(HandleAcousticIncidentOccurred)
            .RegisterBlocking<ConversationAnalyticsEventOccurred>(HandleConversationAnalyticsEventOccurred)
            .RegisterBlocking<LinkQualityEventOccurred>(HandleLinkQualityEventOccurred)
            .RegisterBlocking<TwaEventOccurred>(HandleTwaEvent)
            .RegisterBlocking<DeviceAttached>(HandleDeviceAttached)
            .RegisterBlocking<DeviceUpdated>(HandleDeviceUpdated)
            .RegisterBlocking<DeviceDetached>(HandleDeviceDetached)
            .RegisterBlocking<SystemInformationCollected>(HandleSystemInformation)
            .RegisterBlocking<ApplicationDeviceRegistered>(HandleSendingDefaultAERSValueForApplication)
            .RegisterBlocking<DevicePolicyUpdateReceived>(HandleApplicationPolicyUpdateReceived);

        this.isRoom = clientContextProvider.IsRoom;
        // keeping this false for now - until AERS is available for application as per c10 policy
        this.defaultReportAcousticEventsForApplication = false;

        // Both intervals are mandatory: a missing key throws ArgumentNullException and a malformed
        // value throws from TimeSpan.Parse, so construction fails without them. A value such as
        // "00:00:30" gives a 30-second interval.
        this.aersReportingSettingCheckInterval = TimeSpan.Parse(configuration["CallEvents:AersReportingSettingCheckInterval"]
            ?? throw new ArgumentNullException("CallEvents:AersReportingSettingCheckInterval"));
        // This interval is the pause between batch flushes in
        // StartPeriodicBatchedEventSendingAsync; for example "00:01:00" sends the batches once a
        // minute.
        this.eventBatchSendingInterval = TimeSpan.Parse(configuration["CallEvents:AcousticEventsBatchSendingInterval"]
            ?? throw new ArgumentNullException("CallEvents:AcousticEventsBatchSendingInterval"));
    }

    /// <summary>
    /// Starts the batch-sending loop on the thread pool and returns at once; the running task is
    /// recorded in tasksTracker and ends when gracefulShutdownToken is cancelled.
    /// </summary>
    protected override Task InitializeAsync(CancellationToken gracefulShutdownToken)
    {
        var taskRunPeriodicBatchedEventSendingAsync = Task.Run(async () =>
        {
            logger.LogInformation("Starting periodic batched acoustic event sending");
            await this.StartPeriodicBatchedEventSendingAsync(gracefulShutdownToken);
            logger.LogInformation("Stopped periodic batched acoustic event sending");
        });

        this.tasksTracker.Add(taskRunPeriodicBatchedEventSendingAsync);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Sends one AERS value to a device in two forms: an AERSSettingsReceived addressed by bus path
    /// that carries the TWA and acoustic-incident reporting entries, and two
    /// DeviceSettingUpdateRequested events addressed by device id.
    /// </summary>
    private void PublishAersSettingsForTheDevice(string devicePath, bool aersSettingValue, string deviceId)
    {
        // bool.ToString gives "True" or "False", so lowering yields "true" or "false" for every
        // setting published here.
        var settingValue = aersSettingValue.ToString().ToLower();
        subscription.Publish(new AERSSettingsReceived
        {
            DevicePath = devicePath,
            Settings =
            [
                new AERSEventSetting
                {
                    Name = "TWAReporting", Value = settingValue
                },
                new AERSEventSetting
                {
                    Name = "AcousticIncidentReporting", Value = settingValue
                }
            ],
        });
        subscription.Publish(new DeviceSettingUpdateRequested
        {
            DeviceId = deviceId,
            SettingName = "AAL Acoustic Incident Reporting Mode",
            SettingValue = settingValue
        });
        subscription.Publish(new DeviceSettingUpdateRequested
        {
            DeviceId = deviceId,
            SettingName = "AAL TWA Reporting Mode",
            SettingValue = settingValue
        });
    }

    /// <summary>
    /// Only the first registration of an application id is recorded and acted on; a repeat,
    /// including one differing only in case, is ignored. For non-room clients it then publishes the
    /// default ReportAcousticEvents value, which is false, before any policy has arrived.
    /// </summary>
    private void HandleSendingDefaultAERSValueForApplication(ApplicationDeviceRegistered registered)
    {
        if (!this.ApplicationRegisteredLensCloudIds.ContainsKey(registered.ApplicationId))
        {
            this.ApplicationRegisteredLensCloudIds.TryAdd(registered.ApplicationId, registered.Component);
            if (!this.isRoom)
            {
                logger.LogInformation("Sending Default Values For Report Acoustic Events for Application.");
                subscription.Publish(new ApplicationSettingsUpdated
                {
                    ReportAcousticEvents = this.defaultReportAcousticEventsForApplication
                });
            }
        }
    }

    /// <summary>
    /// Replays the stored AERS value to a newly attached device, addressing it by its primary bus
    /// id, or by its USB id when the primary one is empty. It does nothing for rooms, for a device
    /// with neither id, or before any matching policy has set a value.
    /// </summary>
    private void TryCheckAndPublishAersSettingsForTheAttachedDevice(DeviceAttached deviceAttached)
    {
        if (this.isRoom)
        {
            this.logger.LogInformation("AERS not supported for room systems.");
            return;
        }

        string? aersSettingsDevicePath;
        if (!string.IsNullOrEmpty(deviceAttached.Properties?.PrimaryConnectionBusDeviceId))
        {
            aersSettingsDevicePath = deviceAttached.Properties.PrimaryConnectionBusDeviceId;
        }
        else if (!string.IsNullOrEmpty(deviceAttached.Properties?.UsbConnectionBusDeviceId))
        {
            aersSettingsDevicePath = deviceAttached.Properties.UsbConnectionBusDeviceId;
        }
        else return;

        // publish saved settings to the device
        if (this.currentAERSSettingValue != null)
            this.PublishAersSettingsForTheDevice(aersSettingsDevicePath, this.currentAERSSettingValue.Value, deviceAttached.Properties.DeviceId);
    }

    /// <summary>
    /// Flushes all four batches first and then waits one interval, so the first flush runs
    /// immediately at start. Cancellation during the wait surfaces as TaskCanceledException and
    /// leaves the loop without a further flush; cancellation noticed between iterations exits
    /// through the while condition.
    /// </summary>
    private async Task StartPeriodicBatchedEventSendingAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            this.SendBatchedEventsAndClear<AcousticIncidentEventBatch, AcousticIncidentProcessed>(this.acousticIncidentBatch);
            this.SendBatchedEventsAndClear<ConversationAnalyticsEventBatch, ConversationAnalyticsEventProcessed>(this.conversationAnalyticsBatch);
            this.SendBatchedEventsAndClear<LinkQualityEventBatch, LinkQualityEventProcessed>(this.linkQualityBatch);
            this.SendBatchedEventsAndClear<TwaEventBatch, TwaEventProcessed>(this.twaEventBatch);

            try
            {
                await Task.Delay(this.eventBatchSendingInterval, cancellationToken);
            }
            catch (TaskCanceledException)
            {
                break;
            }
        }
    }

    /// <summary>
    /// Drains one batch dictionary and publishes one T per lens device id, carrying that device's
    /// list. The snapshot and Clear happen under the same lock the handlers take when adding, and
    /// Publish runs after the lock is released, so handlers are not held up by publishing. Because
    /// the keys are removed, the next event for a device creates a new list instead of appending to
    /// one already published. An empty dictionary publishes nothing.
    /// </summary>
    private void SendBatchedEventsAndClear<T, T2>(global::System.Collections.Generic.Dictionary<string, global::System.Collections.Generic.List<T2>> batchedData)
        where T : IBatchedAcousticEvent<T2>, IEvent, new()
    {
        global::System.Collections.Generic.List<global::System.Collections.Generic.KeyValuePair<string, global::System.Collections.Generic.List<T2>>> snapshot;
        lock (batchedData)
        {
            snapshot = batchedData.ToList();
            batchedData.Clear();
        }
        foreach (var batch in snapshot)
        {
            subscription.Publish(new T
            {
                LensDeviceId = batch.Key,
                BatchedData = batch.Value
            });
        }
    }

    /// <summary>
    /// Stores the device data under both its primary and USB bus ids when present, so events
    /// arriving on either path resolve to it; an attach with null Properties or with neither id
    /// stores nothing and, lacking a path, gets no AERS settings either.
    /// </summary>
    private void HandleDeviceAttached(DeviceAttached deviceAttached)
    {
        if (!string.IsNullOrEmpty(deviceAttached.Properties?.PrimaryConnectionBusDeviceId))
        {
            this.pathToDeviceDataDictionary[deviceAttached.Properties.PrimaryConnectionBusDeviceId] = deviceAttached.Properties;
        }
        if(!string.IsNullOrEmpty(deviceAttached.Properties?.UsbConnectionBusDeviceId))
        {
            this.pathToDeviceDataDictionary[deviceAttached.Properties.UsbConnectionBusDeviceId] = deviceAttached.Properties;
        }

        TryCheckAndPublishAersSettingsForTheAttachedDevice(deviceAttached);
    }

    /// <summary>
    /// Finds the first entry whose DeviceId matches the detached device and removes both of its
    /// path keys. When nothing matches, FirstOrDefault returns a default pair whose Value is null,
    /// so the null-conditional checks leave the map unchanged.
    /// </summary>
    private void HandleDeviceDetached(DeviceDetached deviceDetached)
    {
        var parentDeviceData = this.pathToDeviceDataDictionary.FirstOrDefault(x => x.Value.DeviceId == deviceDetached.Properties.DeviceId).Value;
        if (!string.IsNullOrEmpty(parentDeviceData?.PrimaryConnectionBusDeviceId))
        {
            this.pathToDeviceDataDictionary.Remove(parentDeviceData.PrimaryConnectionBusDeviceId);
        }
        if (!string.IsNullOrEmpty(parentDeviceData?.UsbConnectionBusDeviceId))
        {
            this.pathToDeviceDataDictionary.Remove(parentDeviceData.UsbConnectionBusDeviceId);
        }
    }

    /// <summary>
    /// Refreshes the stored data under each bus id present in the update; unlike attach, no AERS
    /// settings are republished, and a path the update no longer carries keeps its old entry.
    /// </summary>
    private void HandleDeviceUpdated(DeviceUpdated deviceUpdated)
    {
        if (!string.IsNullOrEmpty(deviceUpdated.Properties?.PrimaryConnectionBusDeviceId))
        {
            this.pathToDeviceDataDictionary[deviceUpdated.Properties.PrimaryConnectionBusDeviceId] = deviceUpdated.Properties;
        }
        if(!string.IsNullOrEmpty(deviceUpdated.Properties?.UsbConnectionBusDeviceId))
        {
            this.pathToDeviceDataDictionary[deviceUpdated.Properties.UsbConnectionBusDeviceId] = deviceUpdated.Properties;
        }
    }

    /// <summary>
    /// Records the application id that policy updates are matched against; a later
    /// SystemInformationCollected overwrites it.
    /// </summary>
    private void HandleSystemInformation(SystemInformationCollected systemInformationCollected)
    {
        this.applicationId = systemInformationCollected.SystemInformation.ApplicationId;
    }

    /// <summary>
    /// CallStateUpdated carries the bus path in DeviceId. Every resolved call state is published as
    /// a CallConnectionProcessed, and a StoppedConversationAnalytics state also yields a
    /// CallCdrInfoProcessed first, both with the status "stopped". Events from an unknown path are
    /// logged and dropped.
    /// </summary>
    private void HandleCallStateUpdated(CallStateUpdated callStateUpdated)
    {
        if (this.TryGetLensDeviceIdFromDictionaryByPath(callStateUpdated.DeviceId, nameof(CallStateUpdated), out var lensDeviceId))
        {
            if (callStateUpdated.Name == CallStateName.StoppedConversationAnalytics)
            {
                subscription.Publish(new CallCdrInfoProcessed
                {
                    LensDeviceId = lensDeviceId,
                    CallId = callStateUpdated.CallId,
                    CallDirection = callStateUpdated.Direction,
                    EndTime = callStateUpdated.EventTime,
                    LineType = callStateUpdated.LineType,
                    Source = callStateUpdated.Source,
                    Name = this.MapCallsStatusName(callStateUpdated.Name),
                    PluginId = callStateUpdated.PluginId,
                    SoftphoneVersion = callStateUpdated.SoftphoneVersion,
                    CallDurationMs = callStateUpdated.Duration,
                    UserAction = callStateUpdated.UserAction,
                    RelatedDeviceEvent = callStateUpdated.RelatedDeviceEvent
                });
            }
            subscription.Publish(new CallConnectionProcessed
            {
                LensDeviceId = lensDeviceId,
                CallId = callStateUpdated.CallId,
                CallDirection = callStateUpdated.Direction,
                EventTime = callStateUpdated.EventTime,
                LineType = callStateUpdated.LineType,
                Source = callStateUpdated.Source,
                CallStatus = this.MapCallsStatusName(callStateUpdated.Name)
            });
        }
    }

    /// <summary>
    /// Resolves the lens device id and appends a processed incident to that device's batch under
    /// the batch lock, creating the list on the first incident for the device since the last flush;
    /// events from unknown paths are logged and dropped.
    /// </summary>
    private void HandleAcousticIncidentOccurred(AcousticIncidentOccurred acousticIncidentOccurred)
    {
        if (this.TryGetLensDeviceIdFromDictionaryByPath(acousticIncidentOccurred.DevicePath, nameof(AcousticIncidentOccurred), out var lensDeviceId))
        {
            lock (this.acousticIncidentBatch)
            {
                if (!this.acousticIncidentBatch.TryGetValue(lensDeviceId, out var incidents))
                {
                    this.acousticIncidentBatch[lensDeviceId] = [];
                }
                // ActiveLimiters holds the lazy sequence from GetActiveLimiters, which is
                // evaluated whenever it is enumerated; the raw bitmask is kept next to it as
                // LimiterBitMask.
                this.acousticIncidentBatch[lensDeviceId].Add(new AcousticIncidentProcessed
                {
                    LimiterBitMask = acousticIncidentOccurred.ActiveLimiters,
                    ActiveLimiters = this.GetActiveLimiters(acousticIncidentOccurred.ActiveLimiters),
                    IncidentDuration = acousticIncidentOccurred.Duration,
                    GainThreshold = acousticIncidentOccurred.GainThreshold,
                    DurationThreshold = acousticIncidentOccurred.DurationThreshold,
                    AudioLevelBeforeLimiting = acousticIncidentOccurred.PreLimiterSplEstimate,
                    AudioLevelAfterLimiting = acousticIncidentOccurred.PostLimiterSplEstimate,
                    IncidentTime = acousticIncidentOccurred.EventTime,
                    CallId = acousticIncidentOccurred.CallId
                });
            }
        }
    }

    /// <summary>
    /// Follows the same batching pattern as acoustic incidents: the analytics values are copied
    /// field by field into the device's pending list under the lock.
    /// </summary>
    private void HandleConversationAnalyticsEventOccurred(ConversationAnalyticsEventOccurred conversationAnalyticsEventOccurred)
    {
        if (this.TryGetLensDeviceIdFromDictionaryByPath(conversationAnalyticsEventOccurred.DevicePath, nameof(ConversationAnalyticsEventOccurred), out var lensDeviceId))
        {
            lock (this.conversationAnalyticsBatch)
            {
                if (!this.conversationAnalyticsBatch.TryGetValue(lensDeviceId, out var incidents))
                {
                    this.conversationAnalyticsBatch[lensDeviceId] = [];
                }
                this.conversationAnalyticsBatch[lensDeviceId].Add(new ConversationAnalyticsEventProcessed
                {
                    IncidentTime = conversationAnalyticsEventOccurred.EventTime,
                    Periodicity = conversationAnalyticsEventOccurred.Periodicity,
                    FarTalk = conversationAnalyticsEventOccurred.FarTalk,
                    NearTalk = conversationAnalyticsEventOccurred.NearTalk,
                    OverTalk = conversationAnalyticsEventOccurred.OverTalk,
                    TxLevelIn = conversationAnalyticsEventOccurred.TxLevelIn,
                    TxLevelOut = conversationAnalyticsEventOccurred.TxLevelOut,
                    RxLevelIn = conversationAnalyticsEventOccurred.RxLevelIn,
                    RxLevelOut = conversationAnalyticsEventOccurred.RxLevelOut,
                    TxNoiseIn = conversationAnalyticsEventOccurred.TxNoiseIn,
                    TxNoiseOut = conversationAnalyticsEventOccurred.TxNoiseOut,
                    RxNoiseIn = conversationAnalyticsEventOccurred.RxNoiseIn,
                    RxNoiseOut = conversationAnalyticsEventOccurred.RxNoiseOut,
                    TxPeakIn = conversationAnalyticsEventOccurred.TxPeakIn,
                    TxPeakOut = conversationAnalyticsEventOccurred.TxPeakOut,
                    RxPeakIn = conversationAnalyticsEventOccurred.RxPeakIn,
                    RxPeakOut = conversationAnalyticsEventOccurred.RxPeakOut,
                    TxVolume = conversationAnalyticsEventOccurred.TxVolume,
                    RxVolume = conversationAnalyticsEventOccurred.RxVolume,
                    SideToneVolume = conversationAnalyticsEventOccurred.SideToneVolume,
                    CallId = conversationAnalyticsEventOccurred.CallId,
                    LineType = conversationAnalyticsEventOccurred.LineType,
                    Type = conversationAnalyticsEventOccurred.Type,
                });
            }
        }
    }

    /// <summary>
    /// Link quality samples follow the same resolve-then-append pattern under the lock on
    /// linkQualityBatch.
    /// </summary>
    private void HandleLinkQualityEventOccurred(LinkQualityEventOccurred linkQualityEventOccurred)
    {
        if (this.TryGetLensDeviceIdFromDictionaryByPath(linkQualityEventOccurred.DevicePath, nameof(LinkQualityEventOccurred), out var lensDeviceId))
        {
            lock (this.linkQualityBatch)
            {
                if (!this.linkQualityBatch.TryGetValue(lensDeviceId, out var incidents))
                {
                    this.linkQualityBatch[lensDeviceId] = [];
                }
                this.linkQualityBatch[lensDeviceId].Add(new LinkQualityEventProcessed()
                {
                    Periodicity = linkQualityEventOccurred.Periodicity,
                    RSSI = linkQualityEventOccurred.RSSI,
                    LFOM = linkQualityEventOccurred.LFOM,
                    RawLinkQuality = linkQualityEventOccurred.RawLinkQuality,
                    IncidentTime = linkQualityEventOccurred.EventTime,
                    LinkQualityVersion = linkQualityEventOccurred.LinkQualityVersion,
                    CallId = linkQualityEventOccurred.CallId,
                    Type = linkQualityEventOccurred.Type
                });
            }
        }
    }

    /// <summary>
    /// TWA events are batched the same way, renaming the pre- and post-limiter estimates and the
    /// TWA duration and threshold to the processed field names.
    /// </summary>
    private void HandleTwaEvent(TwaEventOccurred twaEvent)
    {
        if (this.TryGetLensDeviceIdFromDictionaryByPath(twaEvent.DevicePath, nameof(TwaEventOccurred), out var lensDeviceId))
        {
            lock (this.twaEventBatch)
            {
                if (!this.twaEventBatch.TryGetValue(lensDeviceId, out var incidents))
                {
                    this.twaEventBatch[lensDeviceId] = [];
                }
                this.twaEventBatch[lensDeviceId].Add(new TwaEventProcessed
                {
                    Periodicity = twaEvent.Periodicity,
                    AudioLevelBeforeLimiting = twaEvent.PreLimiterSplEstimate,
                    AudioLevelAfterLimiting = twaEvent.PostLimiterSplEstimate,
                    Duration = twaEvent.TwaDuration,
                    DurationThreshold = twaEvent.TwaThreshold,
                    IncidentTime = twaEvent.EventTime,
                    CallId = twaEvent.CallId,
                    LineType = twaEvent.LineType
                });
            }
        }
    }

    /// <summary>
    /// Applies an application policy: it deserializes the policy, checks that the policy names the
    /// current application, and stores its ReportAcousticEvents value. When that value is present,
    /// it publishes it to every mapped device path and as an ApplicationSettingsUpdated.
    /// </summary>
    private void HandleApplicationPolicyUpdateReceived(DevicePolicyUpdateReceived received)
    {
        logger.LogTrace("Received application policy data {PolicyData}", received.Policy);

        var policy = global::System.Text.Json.JsonSerializer.Deserialize<C10Policy>(received.Policy, DefaultJsonOptions.DeserializeLensCloudStringKeyValuePairs);
        // A null result, as from the JSON literal null, is logged and dropped here; malformed text
        // makes the deserializer throw before this check is reached.
        if (policy == null)
        {
            logger.LogWarning("Received policy data not valid json {PolicyData}", received.Policy);
            return;
        }

        // The match lowercases both sides, so "App1" and "APP1" match. With applicationId still
        // null, or with DeviceIds null, nothing matches and the policy is ignored.
        var currentApplicationSpecified = policy.DeviceIds?.Find(id => id.ToLower() == this.applicationId?.ToLower()) != null;
        if (!currentApplicationSpecified)
        {
            // to ensure application id matched (if any) as applicationId works for appId=deviceId mapping only.
            // this concept should be improved probably. For appId>deviceId mapping we won't be able to support AERS config
            logger.LogDebug("Received policy data {ReceivedPolicy} is not for the current application {ApplicationId}", received.Policy, this.applicationId);
            return;
        }

        // The stored value is overwritten even when the policy lacks the setting, so such a policy
        // clears the value that later attaches would replay.
        this.currentAERSSettingValue = policy.Input?.Com?.Valnenex?.AudioPolicyUpdates?.ReportAcousticEvents;
        if (this.currentAERSSettingValue != null)
        {
            var aersPolicyValue = this.currentAERSSettingValue;
            logger.LogInformation("Handling new policy settings, report acoustic events [{CurrentAERSSettingValue}]",
                this.currentAERSSettingValue);

            // publish to all attached devices
            foreach (var device in this.pathToDeviceDataDictionary)
            {
                // The map holds a device once per bus id, so a device with both primary and USB
                // ids receives the settings twice, once for each path.
                this.PublishAersSettingsForTheDevice(device.Key, aersPolicyValue.Value, device.Value.DeviceId);
            }

            // Published once per policy, after the device loop, with the same value.
            subscription.Publish(new ApplicationSettingsUpdated
            {
                ReportAcousticEvents = aersPolicyValue
            });
        }
    }

    /// <summary>
    /// Resolves a bus path to the lens device id that events are reported under. If another mapped
    /// device lists the found device as its parent, that device is treated as the main device and
    /// its id is returned: a dongle at path P with DeviceId D, plus a headset whose ParentDeviceId
    /// is D, yields the headset's LensDeviceId. Otherwise the found device's own id is used. An
    /// unknown path logs an error and returns false with a null id.
    /// </summary>
    private bool TryGetLensDeviceIdFromDictionaryByPath(
        string path,
        string eventName,
        [global::System.Diagnostics.CodeAnalysis.MaybeNullWhen(false)] out string lensDeviceId)
    {
        if (this.pathToDeviceDataDictionary.TryGetValue(path, out var parentDeviceData))
        {
            //Check if the device path belongs to the device or the dongle and send lensDeviceId accordingly to BLL
            var mainDevice = this.pathToDeviceDataDictionary.FirstOrDefault(x => x.Value.ParentDeviceId == parentDeviceData.DeviceId).Value;
            // A child without a primary bus id is not used as the main device, and the found
            // device's own id is returned instead. The default pair from FirstOrDefault also lands
            // here, since its Value is null.
            if (string.IsNullOrEmpty(mainDevice?.PrimaryConnectionBusDeviceId))
            {
                lensDeviceId = parentDeviceData.LensDeviceId;
                logger.LogDebug(
                    "The device for which event was raised is already a main device (or dongle but cloud not find the device that is connected to it) (deviceId: {LensDeviceId})",
                    parentDeviceData.LensDeviceId);
            }
            else
            {
                lensDeviceId = mainDevice.LensDeviceId;
                logger.LogDebug(
                    "The device for which event was raised is just a connector (e.g. dongle). Returning main device lensDeviceId instead. (connectorId: {ParentLensDeviceId} mainDeviceId: {ChildLensDeviceId})",
                    parentDeviceData.LensDeviceId, mainDevice?.LensDeviceId);
            }

            return true;
        }

        lensDeviceId = null;
        logger.LogError("Error while handling {EventName}. The device (path: {Path}) for which the event occurred is not attached.", eventName, path);
        return false;
    }

    /// <summary>
    /// Reduces call states to the statuses started, connected and stopped; for example
    /// AnswerSoftphonePluginSent gives "started" and DroppedIncomingSoftphonePlugin gives
    /// "stopped". Any state not listed falls back to its enum name in lower case.
    /// </summary>
    private string MapCallsStatusName(CallStateName statusName)
    {
        var mappedStatusName = statusName switch
        {
            CallStateName.Unknown => "unknown",
            CallStateName.Started => "started",
            CallStateName.Stopped => "stopped",
            CallStateName.ConnectedCallRouter => "connected",
            CallStateName.ConnectedDevice => "connected",
            CallStateName.StoppedConversationAnalytics => "stopped",
            CallStateName.AnswerSoftphonePluginSent => "started",
            CallStateName.OutgoingCallSoftphonePluginSent => "connected",
            CallStateName.EndSoftphonePluginSent => "stopped",
            CallStateName.DroppedIncomingSoftphonePlugin => "stopped",
            _ => statusName.ToString().ToLower()
        };

        return mappedStatusName;
    }

    /// <summary>
    /// Yields the label of each flag whose bit is set in the mask; (~bitMask &amp; key) == 0 holds
    /// exactly when every bit of key is also in bitMask. For bitMask 5 (binary 101), keys 1 and 4
    /// pass, yielding "G616" and "Anti-Startle Duration", while key 2 fails because ~5 &amp; 2 is
    /// 2. The output order follows the dictionary's enumeration, not key order.
    /// </summary>
    private IEnumerable<string> GetActiveLimiters(int bitMask)
    {
        // Zero means no limiters are active. A negative mask is excluded too; without this check,
        // -1 would match all five flags.
        if (bitMask <= 0)
            yield break;

        foreach (var flag in activeLimitersBitmaskFlagsDictionary)
        {
            if ((~bitMask & flag.Key) == 0)
            {
                yield return flag.Value;
            }
        }
    }
}
