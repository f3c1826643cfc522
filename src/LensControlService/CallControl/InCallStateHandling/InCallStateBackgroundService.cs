using System.Collections.Concurrent;
using LensControlService.Events;
using LensControlService.Interfaces;
using LensControlService.BraroRa;
using Microsoft.Extensions.Logging;

namespace LensControlService.CallControl.InCallStateHandling;

/// <summary>
/// Provides a background service that monitors for call management state using a polling
/// task by command and a blocking state change for other state CC monitors.
/// Publishes a <see cref="InCallUpdated"/>event when the state changes.
/// </summary>
public sealed class InCallStateBackgroundService : EventHandlingBackgroundService
{
    private bool isDisposed;

    /// <summary>
    /// Null until the first update, so the first call to UpdateInCallStatus always publishes.
    /// </summary>
    private InCallUpdated lastEventPublished;

    /// <summary>
    ///     The frequency in milliseconds to check the call state when the system is on battery. The idea here is to
    ///     reduce the frequency to conserve battery life
    /// </summary>
    public int OnBatteryCallMonitorFrequencyMilliseconds { get; init; } = 300000;

    /// <summary>
    ///     The frequency in milliseconds to check the call state when the system is NOT on battery.
    /// </summary>
    public int OnAcPowerCallMonitorFrequencyMilliseconds { get; init; } = 60000;

    /// <summary>
    /// Keyed by device id: whether that device's metadata exposes a call status setting. Polling
    /// runs only while at least one value is true.
    /// </summary>
    private readonly ConcurrentDictionary<string, bool> devicesCallStatusSupport = [];
    private readonly IDeviceBlockingState deviceBlockingState;

    private CancellationTokenSource? cancelPollingTask;
    private bool onBattery;

    /// <summary>
    /// Creates the service and registers its event handlers.
    /// </summary>
    /// <param name="logger"> The logger instance used for logging operational information and errors. </param>
    /// <param name="eventBus"> The event bus is used to communicate with other services in a decoupled fashion.</param>
    /// <param name="deviceBlockingState"> Used to check call control state changes.</param>
    public InCallStateBackgroundService(
        ILogger<InCallStateBackgroundService> logger,
        IBus eventBus,
        IDeviceBlockingState deviceBlockingState)
        : base(logger, nameof(InCallStateBackgroundService), eventBus)
    {
        this.deviceBlockingState = deviceBlockingState;
        subscription.RegisterBlocking<SystemBatteryStateChanged>(HandleSystemBatteryStateChanged)
            .RegisterBlocking<DeviceSettingsMetadataRead>(HandleDeviceSettingsMetadataRead);
    }

    protected override void Dispose(bool disposing)
    {
        // Guards against running cleanup twice when Dispose is called more than once.
        if (!isDisposed)
        {
            if (disposing)
            {
                cancelPollingTask?.Dispose();
            }

            isDisposed = true;
        }
    }

    private bool AnyStatusSupported()
    {
        return devicesCallStatusSupport.Values.Any(supported => supported);
    }

    /// <summary>
    /// Initializes the service asynchronously and subscribes to in-call state change notifications.
    /// </summary>
    /// <returns>A task that represents the asynchronous initialization operation.</returns>
    protected override async Task InitializeAsync(CancellationToken gracefulShutdownToken)
    {
        deviceBlockingState.OnInCallStateChanged += OnInCallStateChanged;
    }

    /// <summary>
    /// Shuts down the service and releases resources.
    /// </summary>
    /// <param name="ungracefulShutdownToken">
    /// The cancellation token indicating that shutdown was requested due to unexpected termination.
    /// </param>
    protected override void Shutdown(CancellationToken ungracefulShutdownToken)
    {
        deviceBlockingState.OnInCallStateChanged -= OnInCallStateChanged;
    }

    private void OnInCallStateChanged(bool inCall)
    {
        // Runs on the tracked task runner, so the code raising the event is not held up by logging
        // and publishing.
        tasksTracker.Run(() => { UpdateInCallStatus(inCall); });
    }

    private void CheckPollingTaskNeeded()
    {
        // Cancel before Dispose so the running loop sees the cancellation and leaves through its
        // break.
        cancelPollingTask?.Cancel(); // Cancel the previous polling task if it exists
        cancelPollingTask?.Dispose();

        if (AnyStatusSupported())
        {
            // Linked to the shutdown token, so shutdown also stops the polling loop.
            cancelPollingTask = CancellationTokenSource.CreateLinkedTokenSource(gracefulShutdownToken);
            // The interval is fixed when the loop starts, so a battery change takes effect only
            // through a restart here. For example, 60000 ms polls every minute on AC and 300000 ms
            // every five minutes on battery.
            var frequencyMilliseconds = onBattery
                ? OnBatteryCallMonitorFrequencyMilliseconds
                : OnAcPowerCallMonitorFrequencyMilliseconds;
            // Kept in a local so the loop keeps its own token after cancelPollingTask is replaced.
            var pollingToken = cancelPollingTask.Token;
            tasksTracker.Add(Task.Run(async () =>
            {
                while (!pollingToken.IsCancellationRequested)
                {
                    try
                    {
                        // The delay comes first, so the first refresh happens one full interval
                        // after the loop starts.
                        await Task.Delay(TimeSpan.FromMilliseconds(frequencyMilliseconds), pollingToken);
                    }
                    catch (TaskCanceledException)
                    {
                        break;
                    }

                    await deviceBlockingState.RefreshCallState(false);
                }
            }, pollingToken));
        }
        else
        {
            // Null means no loop is running, so the next call's null-conditional Cancel and
            // Dispose do nothing.
            cancelPollingTask = null;
        }
    }

    private void HandleSystemBatteryStateChanged(SystemBatteryStateChanged batteryState)
    {
        // Only a real flip of the battery flag restarts polling.
        if (batteryState.OnBattery != onBattery)
        {
            onBattery = batteryState.OnBattery;
            CheckPollingTaskNeeded();
        }
    }

    private void HandleDeviceSettingsMetadataRead(DeviceSettingsMetadataRead metadata)
    {
        // A device counts as supporting call status if its metadata has either of these two
        // settings.
        var statusSetting = metadata.SettingsMetadata.Where(s => s.Name is "Call Status Check InCall" or "Headset Call Status")
            .FirstOrDefault();
        var statusSupported = !string.IsNullOrWhiteSpace(statusSetting?.Name);
        // Read before the update so polling restarts only when the overall answer flips. For
        // example, a second supporting device does not restart a loop that is already running.
        var originalAnyStatusSupported = AnyStatusSupported();

        // Newer metadata for the same device replaces the earlier value.
        devicesCallStatusSupport.AddOrUpdate(metadata.DeviceId, statusSupported, (key, oldValue) => statusSupported);

        if (AnyStatusSupported() != originalAnyStatusSupported)
        {
            CheckPollingTaskNeeded();
        }
    }

    private void UpdateInCallStatus(bool isInCall)
    {
        // Repeated states are dropped, so subscribers see only changes.
        if (lastEventPublished?.IsInCall == isInCall) return;

        lastEventPublished = new InCallUpdated
        {
            IsInCall = isInCall
        };

        logger.LogInformation("System call status changed to {Status}", isInCall ? "in call" : "not in call");
        subscription.Publish(lastEventPublished);
    }
}
