/*
 * Turns cloud device policies into firmware-update events for attached lens devices and for the
 * application's own device. The hosted service subscribes to policy, attach, enumeration and
 * registration events on the bus, and forwards each one to a processor that shares its
 * subscription. Attach, enumeration and registration events fill the processor's map from lens
 * device IDs to device IDs. A policy event is then parsed and resolved against that map, and the
 * processor publishes events for postpone limits, firmware targets, schedule removal or
 * automatic-update windows. A policy for a device that was never mapped, other than the
 * application device, produces no events.
 */
using LensControlService.CloudConnectivity.LensMessaging.DataModel.Incoming;
using LensControlService.Events;
using LensControlService.Interfaces;
using LensControlService.Interfaces.Database;
using LensControlService.Utilities;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Text.Json;

namespace LensControlService
{
    public static partial class DependencyInjection
    {
        /// <summary>
        /// Registers the firmware-update policy service as a hosted service, so the host starts and
        /// stops it with the application.
        /// </summary>
        public static IServiceCollection UseDevicePolicies(this IServiceCollection services)
        {
            return services.AddHostedService<DevicePolicies.DeviceFirmwareUpdatePolicyBackgroundService>();
        }
    }
}

namespace LensControlService.DevicePolicies
{
    /// <summary>
    /// Routes bus events to its processor; the handlers registered with RegisterBlocking pass each
    /// event straight to the processor or publish a reply.
    /// </summary>
    public sealed class DeviceFirmwareUpdatePolicyBackgroundService : EventHandlingBackgroundService
    {
        private readonly DeviceFirmwareUpdatePolicyProcessor dfuPoliciesProcessor;

        public DeviceFirmwareUpdatePolicyBackgroundService(ILogger<DeviceFirmwareUpdatePolicyBackgroundService> logger, ILoggerFactory loggerFactory, IBus eventBus, IKeyValueDatabase database, IChannelProvider channelProvider)
            : base(logger, nameof(DeviceFirmwareUpdatePolicyBackgroundService), eventBus)
        {
            // we want access to the strongly typed named logger here
            this.logger = logger;

            // The handlers are registered before the processor is built, and the processor then
            // receives the same subscription object that the handlers use.
            this.subscription
                .RegisterBlocking<DevicePolicyUpdateReceived>(this.HandleDevicePolicyUpdateReceived)
                .RegisterBlocking<DeviceAttached>(this.HandleDeviceAttached)
                .RegisterBlocking<DevicesEnumerated>(this.HandleDevicesEnumerated)
                .RegisterBlocking<ApplicationDeviceRegistered>(this.HandleApplicationRegistered);

            // The processor publishes through this service's subscription rather than its own, so
            // its outgoing events share the service's bus connection.
            this.dfuPoliciesProcessor = new DeviceFirmwareUpdatePolicyProcessor(loggerFactory.CreateLogger<DeviceFirmwareUpdatePolicyProcessor>(), this.subscription, database, channelProvider);
        }

        /// <summary>
        /// The application ID is stored as the lens-side key and the component as the device ID, so
        /// a later policy naming the application ID resolves to this component.
        /// </summary>
        private void HandleApplicationRegistered(ApplicationDeviceRegistered cloud)
        {
            this.dfuPoliciesProcessor.AddOrUpdateDevice(cloud.ApplicationId, cloud.Component);
        }

        private void HandleDevicePolicyUpdateReceived(DevicePolicyUpdateReceived devicePolicyUpdateReceived)
        {
            this.dfuPoliciesProcessor.Process(devicePolicyUpdateReceived.Policy);
        }

        /// <summary>
        /// The postpone count goes out as the string "-1", the same number the processor sends as
        /// an integer when it clears postpone limits.
        /// </summary>
        private void SendDefaultPostponeValuesForDevices(DeviceAttached deviceAttached)
        {
            // Sets default no remind times
            this.subscription.Publish(new DeviceSoftwareSettingsUpdated
            {
                AllowUpdatePostponeTimes = (-1).ToString(),
                DeviceId = deviceAttached.Properties.LensDeviceId
            });
        }

        /// <summary>
        /// The device is mapped before the default postpone event is published, so a policy handled
        /// after this method returns can already resolve the device.
        /// </summary>
        private void HandleDeviceAttached(DeviceAttached deviceAttached)
        {
            dfuPoliciesProcessor.AddOrUpdateDevice(deviceAttached.Properties.LensDeviceId, deviceAttached.Properties.DeviceId);
            this.SendDefaultPostponeValuesForDevices(deviceAttached);
        }

        /// <summary>
        /// Each enumerated device is added to the map; an ID already present is overwritten with
        /// the newer device ID.
        /// </summary>
        private void HandleDevicesEnumerated(DevicesEnumerated devicesEnumerated)
        {
            foreach(var enumeratedDevice in devicesEnumerated.DevicesProperties)
            {
                dfuPoliciesProcessor.AddOrUpdateDevice(enumeratedDevice.LensDeviceId, enumeratedDevice.DeviceId);
            }
        }
    }

    /// <summary>
    /// Holds the device map and the application's device ID, and turns one policy JSON string into
    /// zero or more published events per target device.
    /// </summary>
    internal class DeviceFirmwareUpdatePolicyProcessor
    {
        private readonly ILogger<DeviceFirmwareUpdatePolicyProcessor> logger;
        private readonly ISubscription subscription;
        private readonly IKeyValueDatabase database;
        private readonly string releaseChannel;

        /// <summary>
        /// Keys are stored exactly as callers give them, but lookups try only the lower-case and
        /// upper-case forms of a policy's ID. A key stored as "AbC" is therefore never found.
        /// </summary>
        private readonly ConcurrentDictionary<string, string> lensDeviceIdToDeviceIdMapping = new();
        private readonly string appDeviceId = string.Empty;


        public DeviceFirmwareUpdatePolicyProcessor(ILogger<DeviceFirmwareUpdatePolicyProcessor> logger, ISubscription subscription, IKeyValueDatabase database, IChannelProvider channelProvider)
        {
            this.logger = logger;
            this.subscription = subscription;
            this.database = database;
            // The application device ID is read once, at construction, so a value written to the
            // database later is not seen by this instance.
            this.appDeviceId = database.Read("DeviceId");
            this.releaseChannel = channelProvider.Channel;
        }

        /// <summary>
        /// Later calls with the same lens device ID replace the earlier device ID; nothing is ever
        /// removed from the map.
        /// </summary>
        public void AddOrUpdateDevice(string lensDeviceId, string id)
        {
            this.lensDeviceIdToDeviceIdMapping[lensDeviceId] = id;
        }

        public void Process(string policyData)
        {
            // A null deserialization result ends processing silently. The deserialize call sits
            // outside the try block below, so a JSON error here goes back to the event handler.
            var data = JsonSerializer.Deserialize<C10Policy>(policyData, DefaultJsonOptions.DeserializeLensCloudStringKeyValuePairs);
            if (data == null)
            {
                return;
            }
            // Only policies carrying a software-update section lead to any work; all other policy
            // content is ignored.
            if (data.Input.Com.Valnenex.SoftwareUpdate != null)
            {
                try
                {
                    // The target IDs are chosen in order: the IDs listed in the policy first, then
                    // the top-level DeviceToUpdateId, then Input.Com.DeviceToUpdateId. A fallback
                    // ID is used only when the list is empty.
                    List<string> deviceIds = data.GetDeviceIds();
                    if (deviceIds.Count == 0 && !string.IsNullOrEmpty(data.DeviceToUpdateId))
                    {
                        deviceIds = new List<string>() { data.DeviceToUpdateId };
                        logger.LogDebug("Using deviceToUpdateId: {PolicyDevicetoupdateid}", data.DeviceToUpdateId);
                    }
                    else if (deviceIds.Count == 0 && !string.IsNullOrEmpty(data.Input.Com.DeviceToUpdateId))
                    {
                        deviceIds = new List<string>() { data.Input.Com.DeviceToUpdateId };
                        logger.LogDebug("Using Input.Com.DeviceToUpdateId: {PolicyInputComDevicetoupdateid}", data.Input.Com.DeviceToUpdateId);
                    }
                    this.ProcessSoftwareUpdate(deviceIds, data.Input.Com.Valnenex.SoftwareUpdate);
                }
                catch (Exception exception)
                {
                    // Any failure while resolving devices or publishing, including bad Rules JSON,
                    // is logged and swallowed, so one bad policy does not stop the handler.
                    this.logger.LogError(exception, "Error while processing DFU policy");
                }
            }
        }

        /// <summary>
        /// Resolves each lens device ID to a device ID and picks one path per policy: clear
        /// postpone limits, disable updates, remove schedules, or publish postpone and firmware
        /// targets.
        /// </summary>
        private void ProcessSoftwareUpdate(List<string> lensDeviceIds, SoftwareUpdateSchema softwareUpdate)
        {
            // The early return for an empty list happens only when debug logging is on; otherwise
            // the loops below run over nothing, and no events are published either way.
            if (this.logger.IsEnabled(LogLevel.Debug))
            {
                if (lensDeviceIds.Any())
                {
                    // Aggregate without a seed starts from the first ID, and a blank running value
                    // is replaced rather than joined. For ["a", "b"] the result is "a, b", and for
                    // ["", "b"] it is "b".
                    var lensDeviceIdsString = lensDeviceIds.Aggregate((lensDeviceIdsString, lensDeviceId) =>
                    {
                        if (string.IsNullOrWhiteSpace(lensDeviceIdsString))
                        {
                            return lensDeviceId;
                        }

                        return lensDeviceIdsString + ", " + lensDeviceId;
                    });

                    this.logger.LogDebug("Processing DFU policy for [{Lensdeviceidsstring}]", lensDeviceIdsString);
                }

                else
                {
                    this.logger.LogDebug("Policies has no devices");
                    return;
                }

            }

            // No policies
            if (this.IsPolicyEmpty(softwareUpdate.Policy) && string.IsNullOrWhiteSpace(softwareUpdate.ArchiveUrl) && string.IsNullOrWhiteSpace(softwareUpdate.Policy.DisableSoftwareUpdate))
            {
                // This path runs when UseLatest, Version, ArchiveUrl and DisableSoftwareUpdate are
                // all blank; every mapped device gets a cleared postpone limit, and unmapped IDs
                // are skipped.
                foreach (var lensDeviceId in lensDeviceIds)
                {
                    // The lower-case key is tried first, so for "AbC" the entry "abc" wins over
                    // "ABC" when both exist.
                    if (this.lensDeviceIdToDeviceIdMapping.TryGetValue(lensDeviceId.ToLower(), out var deviceId)
                        || this.lensDeviceIdToDeviceIdMapping.TryGetValue(lensDeviceId.ToUpper(), out deviceId))
                    {
                        HandleClearPostponeDfuPolicy(deviceId, lensDeviceId);
                    }
                }

                return;
            }

            foreach (var lensDeviceId in lensDeviceIds)
            {
                // The third test lets the application device pass without a map entry, but only
                // when the policy ID exactly equals the lower-case form of the stored ID.
                if (this.lensDeviceIdToDeviceIdMapping.TryGetValue(lensDeviceId.ToLower(), out var deviceId)
                        || this.lensDeviceIdToDeviceIdMapping.TryGetValue(lensDeviceId.ToUpper(), out deviceId)
                        || lensDeviceId == this.appDeviceId.ToLower())
                {
                    // The application device uses the stored ID in its original casing, even if
                    // the map also held an entry for it.
                    if (lensDeviceId == this.appDeviceId.ToLower())
                    {
                        deviceId = this.appDeviceId;
                    }
                    // DisableSoftwareUpdate must be exactly "true", and it takes effect only for
                    // the application device; other devices fall through to the normal update
                    // path.
                    if (softwareUpdate.Policy.DisableSoftwareUpdate == "true" && deviceId == this.appDeviceId)
                    {
                        HandleDFUDisabledLensRoom(softwareUpdate.Policy);
                    }
                    else
                    {

                        // Automatic-update windows come only from the application device's policy
                        // and are published before the version handling below.
                        if (softwareUpdate.Policy.SoftwareUpgradeAuto != null && deviceId == this.appDeviceId)
                        {
                            HandleAutomaticUpdateSettingsPolicy(softwareUpdate.Policy);
                        }

                        // Remove all DFU schedules if use latest is false and version is missing

                        if (softwareUpdate.Policy.UseLatest == "false" && string.IsNullOrWhiteSpace(softwareUpdate.Policy.Version))
                        {
                            if(deviceId != null) {
                                HandleDisableDfuPublishRequest(softwareUpdate, deviceId);
                            }
                        }
                        else
                        {
                            if (deviceId != null) {
                                // The postpone event is published before the firmware request for
                                // the same device.
                                HandlePostponeDfuPolicy(softwareUpdate, deviceId, lensDeviceId);
                                HandlePublishFirmwareRequestChange(softwareUpdate, deviceId);
                            }
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Every call in this class leaves useLatest unset, so the published UseLatest is null,
        /// paired with a postpone limit of -1.
        /// </summary>
        private void HandleClearPostponeDfuPolicy(string deviceId, string lensDeviceId, bool? useLatest = null)
        {
            this.subscription.Publish(new PoliciesUpdatePostponeChanged
            {
                DeviceId = deviceId ?? string.Empty,
                AllowUpdatePostponeTimes = -1,
                UseLatest = useLatest,
                LensDeviceId = lensDeviceId ?? string.Empty,
                ApplicationDeviceId = this.appDeviceId
            });
        }

        private void HandlePostponeDfuPolicy(SoftwareUpdateSchema softwareUpdate, string deviceId, string lensDeviceId)
        {
            string releaseNotes = "";
            // The target version is the last stepped version when present, else Policy.Version.
            // For stepped ["1.0", "1.2"] the target is "1.2".
            string? policyVersion = softwareUpdate.Policy?.SteppedUpgrade?.SteppedVersionsList?.LastOrDefault();
            bool isExplicitTarget = false;
            // The flag is set only when UseLatest is blank, IsExplicitTarget is the string "false"
            // and a release channel exists. It is then published as
            // IgnorePolicyDfuAndUseReleaseChannel.
            if (string.IsNullOrWhiteSpace(softwareUpdate.Policy?.UseLatest) && softwareUpdate.Policy?.SteppedUpgrade?.IsExplicitTarget == "false" && this.releaseChannel != null)
            {    
                isExplicitTarget = true;
            }
            
            if (string.IsNullOrWhiteSpace(policyVersion))
            {
                policyVersion = softwareUpdate.Policy?.Version;
            }
            
            if (!string.IsNullOrWhiteSpace(softwareUpdate.Rules))
            {
                // Rules is parsed only to pull out a release-notes URL; a null result or a missing
                // URL leaves an empty string.
                releaseNotes = JsonSerializer.Deserialize<FirmwareComponentsVersions>(softwareUpdate.Rules, DefaultJsonOptions.Deserialize)?.ReleaseNotesUrl ?? string.Empty;
            }
            
           
                // AllowFirmwarePostponeTimes takes precedence over AllowUpdatePostponeTimes. If it
                // is present but not numeric, such as "abc", no postpone event is published at
                // all, because the other branches are skipped.
                if (!string.IsNullOrWhiteSpace(softwareUpdate.Policy?.AllowFirmwarePostponeTimes))
                {
                    if (int.TryParse(softwareUpdate.Policy.AllowFirmwarePostponeTimes.ToString(), out var allowUpdatePostponeTimes))
                    {
                        this.subscription.Publish(new PoliciesUpdatePostponeChanged
                        {
                            DeviceId = deviceId ?? string.Empty,
                            AllowUpdatePostponeTimes = allowUpdatePostponeTimes,
                            UseLatest = softwareUpdate.Policy.UseLatest == "true" ? true : false,
                            Version = policyVersion ?? string.Empty,
                            ArchiveUrl = softwareUpdate.ArchiveUrl ?? string.Empty,
                            LensDeviceId = lensDeviceId ?? string.Empty,
                            ApplicationDeviceId = this.appDeviceId,
                            ReleaseNotesUrl = releaseNotes,
                            IgnorePolicyDfuAndUseReleaseChannel = isExplicitTarget
                        });
                        return;
                    }
                }
                else if (!string.IsNullOrWhiteSpace(softwareUpdate.Policy?.AllowUpdatePostponeTimes))
                {
                    if (int.TryParse(softwareUpdate.Policy.AllowUpdatePostponeTimes, out var allowUpdatePostponeTimes))
                    {
                        this.subscription.Publish(new PoliciesUpdatePostponeChanged
                        {
                            DeviceId = deviceId ?? string.Empty,
                            AllowUpdatePostponeTimes = allowUpdatePostponeTimes,
                            UseLatest = softwareUpdate.Policy.UseLatest == "true" ? true : false,
                            Version = policyVersion ?? string.Empty,
                            ArchiveUrl = softwareUpdate.ArchiveUrl ?? string.Empty,
                            LensDeviceId = lensDeviceId ?? string.Empty,
                            ApplicationDeviceId = this.appDeviceId,
                            ReleaseNotesUrl = releaseNotes,
                            IgnorePolicyDfuAndUseReleaseChannel = isExplicitTarget
                        });
                        return;
                    }
                }
                else
                {
                    // With neither postpone field set, the limit is -1, and UseLatest stays null
                    // when blank instead of turning into false.
                    this.subscription.Publish(new PoliciesUpdatePostponeChanged
                    {
                        DeviceId = deviceId ?? string.Empty,
                        AllowUpdatePostponeTimes = -1,
                        UseLatest = string.IsNullOrWhiteSpace(softwareUpdate.Policy?.UseLatest) ? null : (softwareUpdate.Policy?.UseLatest == "true"),
                        Version = policyVersion ?? string.Empty,
                        ArchiveUrl = softwareUpdate.ArchiveUrl ?? string.Empty,
                        LensDeviceId = lensDeviceId ?? string.Empty,
                        ApplicationDeviceId = this.appDeviceId,
                        ReleaseNotesUrl = releaseNotes,
                        IgnorePolicyDfuAndUseReleaseChannel = isExplicitTarget
                    });
                }
            
           
        }

        private void HandlePublishFirmwareRequestChange(SoftwareUpdateSchema softwareUpdate, string deviceId)
        {
            // The firmware request carries Policy.Version and the full stepped list, not the last
            // stepped entry chosen for the postpone event. Missing values are sent as empty
            // strings or an empty list.
            this.subscription.Publish(new FirmwareUpdateRequestChanged
            {
                DeviceId = deviceId,
                ArchiveUrl = softwareUpdate?.ArchiveUrl ?? string.Empty,
                Version = softwareUpdate?.Policy?.Version ?? string.Empty,
                SteppedVersionsList = softwareUpdate?.Policy?.SteppedUpgrade?.SteppedVersionsList ?? new List<string>(),
                IsExplicitTarget = softwareUpdate?.Policy?.SteppedUpgrade?.IsExplicitTarget ?? string.Empty
            });
        }

        /// <summary>
        /// A policy counts as empty when both UseLatest and Version are blank; the caller adds the
        /// ArchiveUrl and DisableSoftwareUpdate checks.
        /// </summary>
        private bool IsPolicyEmpty(SoftwareUpdateSchema.PolicySchema policy)
        {
            return string.IsNullOrWhiteSpace(policy.UseLatest) && string.IsNullOrWhiteSpace(policy.Version);
        }


        private void HandleDisableDfuPublishRequest(SoftwareUpdateSchema softwareUpdate, string deviceId)
        {
            // The request asks to drop every firmware schedule for this one device and marks
            // firmware updates as disabled for it.
            this.subscription.Publish(new RemoveAllDfuScheduleRequested
            {
                DeviceId = deviceId,
                DfuDisabledForDevice = true
            });
        }

        private void HandleDFUDisabledLensRoom(SoftwareUpdateSchema.PolicySchema policy)
        {
            // When updates are disabled, a fixed window is sent: start "01:00:00", end "03:00:00"
            // and check interval "00:05:00", as produced by TimeSpan.ToString.
            var startTime = new TimeSpan(1, 0, 0);
            var endTime = new TimeSpan(3, 0, 0);
            var checkInterval = new TimeSpan(0, 5, 0);

            var DisableMTRUpdate = true;
            this.subscription.Publish(new DfuAutomaticUpdateSettingsChangeRequested
            {
                StartTime = startTime.ToString(),
                EndTime = endTime.ToString(),
                CheckInterval = checkInterval.ToString(),
                DisableMTRUpdate = DisableMTRUpdate
            });
        }

        /// <summary>
        /// Without a time frame nothing is published; when one exists, its start, end and interval
        /// strings are passed on unchanged.
        /// </summary>
        private void HandleAutomaticUpdateSettingsPolicy(SoftwareUpdateSchema.PolicySchema policy)
        {
            if (policy.SoftwareUpgradeAuto?.TimeFrame == null)
            {
                return;
            }

            this.subscription.Publish(new DfuAutomaticUpdateSettingsChangeRequested
            {
                StartTime = policy.SoftwareUpgradeAuto.TimeFrame.StartTime,
                EndTime = policy.SoftwareUpgradeAuto.TimeFrame.EndTime,
                CheckInterval = policy.SoftwareUpgradeAuto.TimeFrame.CheckInterval
            });
        }
    }

    /// <summary>
    /// Describes one release's rules and its component list; every property starts as an empty
    /// string or an empty list.
    /// </summary>
    internal record SoftwareUpdateRules
    {
        public string ReleaseDate { get; init; } = string.Empty;
        public string Version { get; init; } = string.Empty;
        public string Type { get; init; } = string.Empty;
        public string ReleaseNotes { get; init; } = string.Empty;
        public List<ComponentSchema> Components { get; init; } = new();

        /// <summary>
        /// A single firmware component of a release; MaxDuration starts at zero and the strings
        /// start empty.
        /// </summary>
        public record ComponentSchema
        {
            public string Type { get; init; } = string.Empty;
            public string Pid { get; init; } = string.Empty;
            public string Version { get; init; } = string.Empty;
            public string Description { get; init; } = string.Empty;
            public int MaxDuration { get; init; } = 0;
            public string Filename { get; init; } = string.Empty;
            public string Release { get; init; } = string.Empty;
        }
    }
}
