/*
 * Tracks per-device registration for policy notifications, moving each device from a pending entry
 * to a waiting one and finally to a completed result. ScheduleDevice queues connected devices that
 * are not already registered, and a background loop started by Start raises
 * RequestSendingRegistrationMessage for each pending entry and resends unanswered ones after the
 * response timeout. HandleLensCloudResponse matches the cloud reply by frame id and moves the
 * entry from the ongoing map to the completed map. A reply meaning "registered, no policy" also
 * raises RequestDfuScheduleWhenNoPolicyInPlace. Both maps are keyed by the resolved device id and
 * are shared between the loop thread and the callers.
 */
using System.Collections.Concurrent;
using LensControlService.CloudConnectivity.LensMessaging.DataModel;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace LensControlService.LensMessaging;

/// <summary>
/// Coordinates device policy registration with DXR-C2 service.
/// </summary>
internal sealed class DevicePolicyRegistrationCoordinator : IDisposable
{
    /// <inheritdoc cref="DevicePolicyRegistrationCoordinator"/>
    /// <param name="logger">Logger instance.</param>
    /// <param name="configuration">Configuration instance.</param>
    public DevicePolicyRegistrationCoordinator(ILogger<DevicePolicyRegistrationCoordinator> logger, IConfiguration configuration)
    {
        this.logger = logger;

        // Settings are read in seconds as doubles, so fractional values such as 0.5 are allowed;
        // the fallbacks match the field initializers, which this body overwrites.
        var loopIntervalInSeconds = configuration.GetValue("Lens:PolicyRegistration:LoopIntervalInSeconds", 3.0);
        this.loopInterval = TimeSpan.FromSeconds(loopIntervalInSeconds);

        var responseTimeoutInSeconds = configuration.GetValue("Lens:PolicyRegistration:ResponseTimeoutInSeconds", 60.0);
        this.responseTimeout = TimeSpan.FromSeconds(responseTimeoutInSeconds);
    }

    /// <inheritdoc cref="IDisposable.Dispose" />
    public void Dispose()
    {
        // Signals the loop to stop but does not wait for it; StopAsync is the path that awaits the
        // loop task.
        this.cancellation?.Cancel();
        this.cancellation?.Dispose();
    }

    /// <summary>
    /// Event raised when policy registration requested. Should trigger policy registration notification which should be sent to DXR-C2 service.
    /// </summary>
    public event Action<Guid, string, string>? RequestSendingRegistrationMessage;

    /// <summary>
    /// Event raised when lens could not apply policy because no policies exist. Should trigger policy schedule fetch.
    /// </summary>
    public event Action<string>? RequestDfuScheduleWhenNoPolicyInPlace;

    /// <summary>
    /// Starts automatic registration of devices to listen for device policy notifications.
    /// </summary>
    public void Start()
    {
        // The flag is cleared by the loop task itself when it exits, so after a completed stop
        // Start can launch a fresh loop.
        if (this.registrationTaskStarted)
        {
            this.logger.LogWarning("Not starting new registration task as it is already started");
            return;
        }

        this.registrationTaskStarted = true;
        // A new token source is created for each run, so a source cancelled by an earlier stop
        // does not end the new loop at once.
        this.cancellation = new CancellationTokenSource();
        this.registrationTask = Task.Run(async () =>
        {
            while (true)
            {
                if (this.cancellation.IsCancellationRequested)
                {
                    break;
                }

                // Errors from one pass are swallowed so a single failure does not end the loop;
                // the loop only exits once cancellation is requested.
                try
                {
                    this.LoopRegisterForPolicyChangesAsync();
                }
                catch
                {
                    if (this.cancellation.IsCancellationRequested)
                    {
                        break;
                    }
                }

                try
                {
                    // Cancelling the token interrupts this wait, so a stop takes effect without
                    // waiting out the full interval.
                    await Task.Delay(this.loopInterval, this.cancellation.Token);
                }
                catch
                {
                    if (this.cancellation.IsCancellationRequested)
                    {
                        break;
                    }
                }
            }

            this.registrationTaskStarted = false;
        });
    }

    /// <summary>
    /// Stops automatic registration of devices to listen for device policy notifications.
    /// </summary>
    /// <returns>Task for stop operation.</returns>
    public async Task StopAsync()
    {
        // Clearing both maps means every device has to be scheduled again after a restart,
        // including devices that had already registered.
        this.ongoing.Clear();
        this.completed.Clear();

        this.cancellation!.Cancel();

        await this.registrationTask!;
    }

    public void StartRegistration(IDictionary<string, string> lensDeviceIdToDeviceId, IEnumerable<DeviceInfoStateEntityData> devices)
    {
        foreach (var d in devices)
        {
            this.ScheduleDevice(lensDeviceIdToDeviceId, lensDeviceId: d.DeviceId, lensProductId: d.ProductId, connected: d.Connected);
        }
    }

    public void StartRegistration(IDictionary<string, string> lensDeviceIdToDeviceId, DeviceInfoUpdateData device)
    {
        this.ScheduleDevice(lensDeviceIdToDeviceId, lensDeviceId: device.DeviceId, lensProductId: device.ProductId, connected: device.Connected);
    }

    /// <summary>
    /// Schedules device for policy notification registration.
    /// </summary>
    /// <param name="lensDeviceIdToDeviceId">Lens device id to device id mapping.</param>
    /// <param name="lensDeviceId">Lens device id.</param>
    /// <param name="lensProductId">Lens product id, can be null if this is not known. Re-registration may be required after product id is known.</param>
    /// <param name="connected">Is device connected or not. If false, re-registration is carried out when lens device id is connected.</param>
    /// <param name="force">True to force re-registration even if device is already registered; otherwise false.</param>
    private void ScheduleDevice(IDictionary<string, string> lensDeviceIdToDeviceId, string lensDeviceId, string? lensProductId, bool connected, bool force = false)
    {
        // Devices without a mapping are keyed by their lens id, so the same device must resolve
        // the same way on every call to avoid two entries.
        if (!lensDeviceIdToDeviceId.TryGetValue(lensDeviceId, out var deviceId))
        {
            deviceId = lensDeviceId;
        }

        this.logger.LogDebug("[{DeviceId:l}] Start registration for policy updates, product id: {ProductId} connected: {Connected}", deviceId, lensProductId, connected);
        // Disconnected devices are only logged; they are queued when a later call reports them as
        // connected.
        if (!connected)
        {
            return;
        }

        if (force)
        {
            this.logger.LogDebug("[{DeviceId:l}] Reregistering for policy updates", deviceId);
            // A forced call drops the completed result, so the checks below treat the device as
            // never registered.
            this.completed.TryRemove(deviceId, out var completedRegistration);
        }
        else if (this.completed.TryGetValue(deviceId, out var completedRegistration) && completedRegistration.Status == DevicePolicyRegistrationStatus.Registered)
        {
            this.logger.LogDebug("[{DeviceId:l}] Already registered for policy updates", deviceId);
            return;
        }

        // A device already in flight keeps its existing frame id, and the duplicate request is
        // ignored.
        if (this.ongoing.ContainsKey(deviceId))
        {
            return;
        }

        // A completed ServiceError result does not block this path, so a failed device is queued
        // again on its next scheduling call.
        this.ongoing.TryAdd(deviceId, new RegistrationData
        {
            DeviceId = deviceId,
            LensDeviceId = lensDeviceId,
            LensProductId = lensProductId,
            FrameId = Guid.NewGuid(),
            Status = DevicePolicyRegistrationStatus.Pending,
            Timestamp = DateTime.MinValue,
        });
    }

    public void HandleLensCloudResponse(Guid frameId, int responseCode)
    {
        // Codes 200 and 204 both count as registered; any other code is stored as ServiceError.
        var result = responseCode == this.devicePolicyRegistrationSuccessCode || responseCode == this.devicePolicyRegistrationSuccessButNoPolicyCode ?
            DevicePolicyRegistrationStatus.Registered :
            DevicePolicyRegistrationStatus.ServiceError;

        // Completed entries are searched too, so a late or repeated reply for a frame that already
        // finished overwrites its stored result.
        var registration = this.ongoing.Values.FirstOrDefault(x => x.FrameId == frameId) ?? this.completed.Values.FirstOrDefault(x => x.FrameId == frameId);

        if (registration == null)
        {
            return;
        }

        if (responseCode == this.devicePolicyRegistrationSuccessCode)
        {
            this.logger.LogInformation("[{DeviceId:l}] Registered for policy updates, policies available", registration.DeviceId);
        }
        else if (responseCode == this.devicePolicyRegistrationSuccessButNoPolicyCode)
        {
            this.logger.LogInformation("[{DeviceId:l}] Registered for policy updates, no policies available", registration.DeviceId);
        }
        else
        {
            this.logger.LogInformation("[{DeviceId:l}] Failed to register for policy updates", registration.DeviceId);
        }

        // The completed entry is written before the ongoing one is removed, so the device is in at
        // least one map throughout and a concurrent ScheduleDevice cannot queue it twice.
        var completedRegistration = registration with { Status = result, Timestamp = DateTime.UtcNow };
        this.completed[registration.DeviceId] = completedRegistration;
        this.ongoing.TryRemove(registration.DeviceId, out var _);

        // This runs after the completed map is updated because the handler finds the device there
        // by frame id.
        if (responseCode == this.devicePolicyRegistrationSuccessButNoPolicyCode)
        {
            this.HandleNoPolicyDfuResponseCode(frameId);
        }
    }

    private void LoopRegisterForPolicyChangesAsync()
    {
        // Resends keep the original frame id, so a late reply to an earlier send still matches.
        // For example, with a 60 s timeout and a 3 s loop, an entry sent at time t is resent on
        // the first pass after t+60 s.
        foreach (var r in this.ongoing.Values.Where(r => r.Status == DevicePolicyRegistrationStatus.WaitingForResponse && r.Timestamp.Add(this.responseTimeout) < DateTime.UtcNow))
        {
            this.logger.LogDebug("[{DeviceId:l}] Retrying policy registration", r.DeviceId);

            this.RequestSendingRegistrationMessage?.Invoke(r.FrameId, r.LensDeviceId, r.LensProductId!);
            this.UpdateRegistrationStatusAndTimestamp(r, DevicePolicyRegistrationStatus.WaitingForResponse, DateTime.UtcNow);
        }

        // Values returns a snapshot, so replacing entries inside these loops does not disturb the
        // enumeration.
        foreach (var r in this.ongoing.Values.Where(r => r.Status == DevicePolicyRegistrationStatus.Pending))
        {
            this.logger.LogDebug("[{DeviceId:l}] Attempting to register for policy updates", r.DeviceId);

            this.RequestSendingRegistrationMessage?.Invoke(r.FrameId, r.LensDeviceId, r.LensProductId!);
            this.UpdateRegistrationStatusAndTimestamp(r, DevicePolicyRegistrationStatus.WaitingForResponse, DateTime.UtcNow);
        }
    }

    private void UpdateRegistrationStatusAndTimestamp(RegistrationData registration, DevicePolicyRegistrationStatus status, DateTime timestamp)
    {
        // Records are replaced with a modified copy rather than changed in place, so any reference
        // another thread still holds keeps the old status.
        this.ongoing[registration.DeviceId] = registration with { Status = status, Timestamp = timestamp };
    }

    private void HandleNoPolicyDfuResponseCode(Guid frameId)
    {
        // Calling schedule DFU here because thin client would re-boot before client has received
        // the response for some reason, leading to retry loop forever if we rely on server response.

        var registeredData = this.completed.Values.FirstOrDefault(x => x.FrameId == frameId);
        if (registeredData == null)
        {
            return;
        }

        // The lens id is passed, not the resolved device id, because the schedule request works
        // with lens ids.
        this.RequestDfuScheduleWhenNoPolicyInPlace?.Invoke(registeredData.LensDeviceId);
    }

    private readonly ILogger<DevicePolicyRegistrationCoordinator> logger;

    /// <summary>
    /// Response codes compared against in HandleLensCloudResponse.
    /// </summary>
    private readonly int devicePolicyRegistrationSuccessCode = 200;
    private readonly int devicePolicyRegistrationSuccessButNoPolicyCode = 204;

    private readonly TimeSpan loopInterval = TimeSpan.FromSeconds(3);
    private readonly TimeSpan responseTimeout = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Entries that are Pending or WaitingForResponse, keyed by resolved device id.
    /// </summary>
    private readonly ConcurrentDictionary<string, RegistrationData> ongoing = new();
    /// <summary>
    /// Last outcome per device, either Registered or ServiceError; only Registered suppresses new
    /// scheduling.
    /// </summary>
    private readonly ConcurrentDictionary<string, RegistrationData> completed = new();

    private bool registrationTaskStarted = false;
    private Task registrationTask = Task.CompletedTask;
    private CancellationTokenSource cancellation = new();
}
