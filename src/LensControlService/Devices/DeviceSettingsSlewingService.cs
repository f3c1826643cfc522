using LensControlService.DeviceLibraries;
using LensControlService.Events;
using LensControlService.BraroRa;
using LensControlService.Utilities;
using LensControlService.Utilities.ConfigurationOptions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Collections.Concurrent;

namespace LensControlService.Devices;

/// <summary>
/// Provides automated "slewing" of device settings at scheduled intervals. 
/// This service handles requests to adjust motorized settings like focus, zoom, 
/// or indexing, allowing them to increment or decrement at a controlled rate 
/// until they reach their physical limits or their maximum allowed slew time.
/// </summary>
public sealed class DeviceSettingsSlewingService : EventHandlingBackgroundService
{
    private const string ServiceName = nameof(DeviceSettingsSlewingService);

    private readonly IDeviceOperations deviceOperations;
    private readonly long maximumSlewTimeMs;
    /// <summary>
    /// Keyed by device id only, so one device has at most one slew at a time. A request for a
    /// different setting on the same device replaces the running one.
    /// </summary>
    private readonly ConcurrentDictionary<string, CancellationTokenSource> activeSlewOperations = new();
    private readonly ConcurrentDictionary<string, DeviceData> attachedDevices = new();

    /// <summary>
    /// Initializes a new instance of the <see cref="DeviceSettingsSlewingService"/> class.
    /// Configures subscriptions for device slew requests and hardware lifecycle events.
    /// </summary>
    /// <param name="logger">The logging instance to use for diagnostic messages.</param>
    /// <param name="eventBus">The internal event bus for subscribing to requests and publishing updates.</param>
    /// <param name="deviceOperations">The hardware abstraction interface used to read and write device settings.</param>
    /// <param name="deviceSettingsOptions">Configuration options determining safeguards like the maximum allowed slew time.</param>
    public DeviceSettingsSlewingService(
        ILogger<DeviceSettingsSlewingService> logger,
        IBus eventBus,
        IDeviceOperations deviceOperations,
        IOptions<DeviceSettingsOptions> deviceSettingsOptions)
        : base(logger, ServiceName, eventBus)
    {
        this.logger = logger;
        this.deviceOperations = deviceOperations;
        // Converted to milliseconds in long arithmetic, for example 30 seconds becomes 30000. This
        // is compared with the summed step delays, not with wall-clock time.
        maximumSlewTimeMs = deviceSettingsOptions.Value.MaximumSlewSeconds * 1000L;

        subscription
            .RegisterBlocking<DeviceSettingSlewRequested>(HandleDeviceSettingSlewRequested)
            .RegisterBlocking<DeviceAttached>(HandleDeviceAttached)
            .RegisterBlocking<DeviceDetached>(HandleDeviceDetached);
    }

    /// <summary>
    /// Gracefully performs shutdown operations. Ensures all active hardware 
    /// slewing loops are cancelled immediately when the service stops.
    /// </summary>
    /// <param name="ungracefulShutdownToken">Token triggered if the platform forces a hard termination deadline.</param>
    protected override void Shutdown(CancellationToken ungracefulShutdownToken)
    {
        logger.LogInformation("Starting shutdown of {ServiceName}", ServiceName);
        // Entries are cancelled and disposed but not removed from the dictionary.
        foreach (var operation in activeSlewOperations)
        {
            logger.LogInformation("Cancelling ongoing slew operation for device {DeviceId}", operation.Key);
            operation.Value.Cancel();
            operation.Value.Dispose();
        }
        logger.LogInformation("Finished shutdown of {ServiceName}", ServiceName);
    }

    /// <summary>
    /// Routes incoming slew requests to the appropriate handler. Manages 
    /// cancellation tokens for active tracking and interrupts existing loops 
    /// if a new request for the same device setting is issued.
    /// </summary>
    /// <param name="request">The event packet containing the target device IDs and relative direction.</param>
    private void HandleDeviceSettingSlewRequested(DeviceSettingSlewRequested request)
    {
        if (request.Active)
        {
            var cancellation = new CancellationTokenSource();
            // An existing slew for this device is cancelled and removed before the new token
            // source is registered.
            if (activeSlewOperations.ContainsKey(request.DeviceId))
            {
                StopSlew(request.DeviceId);
            }

            // This fails only if another request registered the same device id between StopSlew
            // and here.
            if (!activeSlewOperations.TryAdd(request.DeviceId, cancellation))
            {
                // I don't think this would ever hit this unless there is a race condition somewhere
                OnSlewError(request, "Conflicts with existing slew operation");
                return;
            }
            // Fire and track the background hardware loop
            tasksTracker.Add(SlewDeviceSetting(request, cancellation.Token));
        }
        else
        {
            // Completely unslew by reading the hardware target value after. 
            tasksTracker.Add(UnslewDeviceSetting(request, gracefulShutdownToken));
        }
    }

    /// <summary>
    /// Cleans up active cancellation tasks and memory cache when a hardware device is unplugged, preventing loop leaks on non-existent targets.
    /// </summary>
    /// <param name="deviceDetatched">The device removal alert event context.</param>
    private void HandleDeviceDetached(DeviceDetached deviceDetatched)
    {
        attachedDevices.TryRemove(deviceDetatched.Properties.DeviceId, out var _);
        // Stops any slew on the device so its loop stops writing to a device that is no longer
        // attached.
        StopSlew(deviceDetatched.Properties.DeviceId);
    }

    /// <summary>
    /// Caches hardware discovery records for quicker polling lookups during background slew tracking.
    /// </summary>
    /// <param name="deviceAttached">The newly registered capabilities context.</param>
    private void HandleDeviceAttached(DeviceAttached deviceAttached) =>
        attachedDevices.TryAdd(deviceAttached.Properties.DeviceId, deviceAttached.Properties);

    private void StopSlew(string deviceId)
    {
        logger.LogDebug("Stopping ongoing slew on device: {DeviceId}", deviceId);
        if (activeSlewOperations.TryRemove(deviceId, out var operation))
        {
            // The entry is removed before cancelling, so a slew that sees its token cancelled no
            // longer owns the dictionary entry.
            operation.Cancel();
            operation.Dispose();
        }
        else
        {
            logger.LogDebug("No ongoing slew found for device: {DeviceId}", deviceId);
        }
    }

    /// <summary>
    /// Stops whatever slew is currently registered for this device id, then publishes the error
    /// status.
    /// </summary>
    private void OnSlewError(DeviceSettingSlewRequested request, string errorMessage)
    {
        // If anything goes wrong then I don't want to keep attempting this. 
        StopSlew(request.DeviceId);
        logger.LogError(
            "[{ServiceName}] Unable to handle slew request for {SettingName} on {DeviceId}. ${ErrorMessage}",
            ServiceName,
            request.SettingName,
            request.DeviceId,
            errorMessage);

        subscription.Publish(new DeviceSettingSlewStatus
        {
            DeviceId = request.DeviceId,
            SettingName = request.SettingName,
            ErrorDesc = errorMessage
        });
    }

    /// <summary>
    /// Active and Status are always opposites: Active is true while the slew runs, and Status is
    /// true once it has ended.
    /// </summary>
    private void OnSlewUpdate(DeviceSettingSlewRequested request, long value, bool isComplete)
    {
        subscription.Publish(new DeviceSettingSlewStatus
        {
            DeviceId = request.DeviceId,
            SettingName = request.SettingName,
            Active = !isComplete,
            Status = isComplete,
            Value = value,
        });
    }

    private async Task UnslewDeviceSetting(DeviceSettingSlewRequested request, CancellationToken cancellationToken)
    {
        // Cancels the running slew first, then reads the device to report the value it actually
        // stopped at.
        StopSlew(request.DeviceId);
        if (!attachedDevices.TryGetValue(request.DeviceId, out var device))
        {
            OnSlewError(request, "device not attached");
            return;
        }

        var setting = await deviceOperations.GetSettingAsync(device.PrimaryConnectionBusDeviceId, request.SettingName, cancellationToken);

        // A null setting or a setting with no integer value is reported as an error.
        if (setting != null)
        {
            if (setting.ValueInt.HasValue)
            {
                OnSlewUpdate(request, setting.ValueInt.Value, true);
                return;
            }
        }

        OnSlewError(request, "unable to determine value afterslew operation.");
    }
    private async Task SlewDeviceSetting(DeviceSettingSlewRequested request, CancellationToken cancellationToken)
    {
        long slew = 0;
        // Rate is both the delay between steps, in milliseconds, and the amount added to the
        // elapsed-time total per step.
        var delay = TimeSpan.FromMilliseconds(request.Rate);

        // 1. Ensure the device is still attached in our internal memory cache
        if (!attachedDevices.TryGetValue(request.DeviceId, out var device))
        {
            OnSlewError(request, "Device not found among attached devices.");
            return;
        }

        // 2. Read current hardware state
        Setting setting = await deviceOperations.GetSettingAsync(device.PrimaryConnectionBusDeviceId, request.SettingName, cancellationToken);
        // Only settings typed "int" can be slewed. A null setting or null metadata is reported as
        // type "null".
        if (setting?.Meta?.Type != "int")
        {
            OnSlewError(request, "Setting is of type " + (setting?.Meta?.Type ?? "null") + " but only int is supported");
            return;
        }

        if (!setting.ValueInt.HasValue)
        {
            OnSlewError(request, "Setting has no current value to initiate slew");
            return;
        }

        // 3. Initialize starting tracking data
        var currentValue = setting.ValueInt.Value;
        // Missing bounds default to 0. With both missing, the first write clamps the value to 0
        // and the loop ends.
        var lowerBound = setting.Meta.MinRange ?? 0;
        var upperBound = setting.Meta.MaxRange ?? 0;
        // This is just a gaurd agains someone using negative numbers for rate. 
        var direction = request.Value >= 0
            ? Math.Max(setting.Meta.RangeStep ?? 0, request.Value)
            : Math.Min((setting.Meta.RangeStep ?? 0) * -1, request.Value);

        // Publishes the starting value as an active status before the first write.
        OnSlewUpdate(request, currentValue, false);

        // 4. Continuous loop until canceled or hitting physical hardware limits
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                // Calculate step relative to motor range bounds, write down the new incremental step to hardware
                currentValue = Math.Min(Math.Max(currentValue + direction, lowerBound), upperBound);
                await deviceOperations.SetSettingAsync(new()
                {
                    DeviceType = device.DeviceType,
                    Path = device.PrimaryConnectionBusDeviceId,
                    SettingName = request.SettingName,
                    SettingValue = currentValue,
                    AutoMode = false,
                    SkipVerification = true,
                }, cancellationToken);

                // Clamp evaluation: if we hit or exceed our calculated motor limits, exit automatically
                if (currentValue >= upperBound || currentValue <= lowerBound) break;
            }
            catch (InvalidOperationException)
            {
                // This will cover the odd cases where the device or connection was removed or closed underneath the slew
                OnSlewError(request, "Encountered error updating setting");
                return;
            }

            try
            {
                // Enforce a timed timeout wall to protect hardware from locking forever
                slew += request.Rate;
                await Task.Delay(delay, cancellationToken);
                if (slew > maximumSlewTimeMs) break;
            }
            catch (TaskCanceledException)
            {
                break;
            }
        }

        // 5. Exit Updates: Get the level of the setting we stopped it at. 
        OnSlewUpdate(request, currentValue, true);

        // 6. Fire back output change update so consumers know the loop ended
        setting = await deviceOperations.GetSettingAsync(device.PrimaryConnectionBusDeviceId, request.SettingName, gracefulShutdownToken);
        if (setting != null)
        {
            subscription.Publish(new DeviceSettingValueRead
            {
                DeviceId = request.DeviceId,
                Setting = setting
            });
        }

        // When cancelled, StopSlew has already removed this slew's entry, and the entry may now
        // belong to a replacing slew, so it is left alone.
        if (!cancellationToken.IsCancellationRequested)
        {
            StopSlew(request.DeviceId);
        }
    }
}
