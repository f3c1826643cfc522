/*
 * Receives JSON notifications from the native bus library, queues them, and parses each one on a
 * single background loop, raising a typed event for its kind. Initialize must run first to
 * register the native callback. ProcessNotificationsAsync then drains the queue until its token is
 * cancelled. The callback thread only enqueues and signals an auto-reset handle, so parsing and
 * event handlers all run on the loop's thread. Each dequeued notification is counted in the timing
 * statistics before full parsing, and attach, update and detach notifications also keep a map from
 * native device handle to id, vendor id and product id.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using LensControlService.DeviceLibraries.PolyBus.Dll;
using LensControlService.DeviceLibraries.PolyBus.Dll.DataModel;
using LensControlService.DeviceLibraries.ValnenexBus;
using LensControlService.DeviceLibraries.ValnenexBus.Dll;
using LensControlService.DeviceLibraries.ValnenexBus.Dll.Notifications;
using LensControlService.DeviceLibraries.ValnenexBus.Statistics;
using LensControlService.BraroRa;
using LensControlService.Utilities;
using LensControlService.Utilities.Logging;
using Microsoft.Extensions.Logging;

namespace LensControlService.DeviceLibraries.PolyBus;

internal sealed class PolyBusNotificationsRouter : IDisposable
{
	/// <summary>
	/// Whitelist of accepted event names. Anything else is logged as "Unsupported" and dropped
	/// before any type-specific deserialization. Attached, detached and updated events all reach
	/// the final else branch of ProcessBusNotification.
	/// </summary>
	private readonly string[] supportedNotifications =
	[
		DeviceAttachedNotification,
		DeviceDetachedNotification,
		DeviceUpdatedNotification,
		DeviceSettingChangedNotification,
		CallControlNotification,
		SystemEventNotification,
		DeviceFirmwareUpdateNotification
	];
	private const string DeviceAttachedNotification = "DEVICE_ATTACHED";
	private const string DeviceDetachedNotification = "DEVICE_DETACHED";
	private const string DeviceUpdatedNotification = "DEVICE_UPDATED";
	private const string DeviceSettingChangedNotification = "DEVICE_SETTING_CHANGED";
	private const string CallControlNotification = "CALL_CONTROL_EVENT";
	private const string SystemEventNotification = "DEVICE_SYSTEM_EVENT";
	private const string DeviceFirmwareUpdateNotification = "DEVICE_FIRMWARE_UPDATE";
	private readonly ILogger<PolyBusLibrary> logger;
	private readonly IPolyBusDll dll;
	/// <summary>
	/// The delegate handed to native code is kept in a field so it stays referenced while the
	/// router lives; a delegate referenced only from native code could be garbage-collected.
	/// </summary>
	private BusDeviceNotificationCallback? deviceNotificationCallback;
	/// <summary>
	/// Keyed by native device handle. Attach and update overwrite the entry and detach removes it;
	/// devices filtered out as Apple never enter.
	/// </summary>
	private readonly ConcurrentDictionary<int, (string DeviceId, int Vid, int Pid)> deviceHandleToPathVidPid = new();
	private readonly DeviceTimingStatistics deviceTimingStats;

	public event Action<DeviceNotificationData>? Attached;
	public event Action<DeviceNotificationData>? Detached;
	public event Action<DeviceNotificationData>? Updated;
	public event Action<SettingChangeEventData>? SettingChanged;
	public event Action<BusFirmwareUpdateNotification>? DfuStatusChanged;
	public event Action<BusCallControlCommands, string>? CallControlEventReceived;
	public event Action<DeviceSystemEventNotification>? SystemEventReceived;

	public PolyBusNotificationsRouter(ILogger<PolyBusLibrary> logger, IPolyBusDll? dll = null)
	{
		this.logger = logger;
		this.dll = dll ?? new PolyBusDll();
		deviceTimingStats = new DeviceTimingStatistics(logger);
	}

	public void Dispose()
	{
		notificationsAvailable.Dispose();
	}
	
	private readonly ConcurrentQueue<string> notifications = new();
	/// <summary>
	/// Auto-reset: each Set wakes one wait and then resets. Several enqueues before a wait collapse
	/// into one signal, which loses nothing because the loop keeps calling TryDequeue until the
	/// queue is empty before it waits again.
	/// </summary>
	private readonly EventWaitHandle notificationsAvailable = new(false, EventResetMode.AutoReset);

	// register native callback
	public void Initialize()
	{
		CreateDeviceEventListener();
	}

	/// <summary>
	/// Also schedules deferred statistics logging under the same token. Task.Run gets
	/// CancellationToken.None so the task always starts, and the loop checks the real token itself;
	/// the returned task completes once cancellation is seen.
	/// </summary>
	public async Task ProcessNotificationsAsync(CancellationToken cancellationToken)
	{
		deviceTimingStats.ScheduleDeferredLogging(cancellationToken);

		await Task.Run(() =>
		{
			while (!cancellationToken.IsCancellationRequested)
			{
				if (notifications.TryDequeue(out var notification))
				{
					ProcessBusNotification(notification);
				}
				else
				{
					// wait until a new notification has been enqueued
					WaitHandle.WaitAny([notificationsAvailable, cancellationToken.WaitHandle]);
				}
			}
		}, CancellationToken.None);
	}

	/// <summary>
	/// Native callback target. It does no parsing, so the native thread is never held up by JSON
	/// work or by event handlers.
	/// </summary>
	private void OnBusNotification(string data)
	{
		notifications.Enqueue(data);
		notificationsAvailable.Set();
	}

	/// <summary>
	/// Parses in two passes. A lenient JsonDocument pass pulls "event" and "device_id" for
	/// statistics, then BusNotification picks the branch and each branch deserializes the full text
	/// again into its specific type. Any exception, including one thrown by an event handler, ends
	/// in the outer catch and is logged as "Incorrect", so one bad notification does not stop the
	/// loop.
	/// </summary>
	private void ProcessBusNotification(string data)
	{
		using var _ = new PerformanceLogger(logger, nameof(ProcessBusNotification), Microsoft.Extensions.Logging.LogLevel.Trace);

		// Extract event and device_id for tracking even if parsing fails
		var deviceId = string.Empty;
		var eventType = "unknown";
		try
		{
			// Parse failures are swallowed here so tracking still happens. For a payload that is
			// not JSON, TrackNotification gets "unknown" and an empty device id.
			try
			{
				using (var doc = JsonDocument.Parse(data))
				{
					if (doc.RootElement.TryGetProperty("event", out var evt))
						eventType = evt.GetString() ?? "unknown";
					if (doc.RootElement.TryGetProperty("device_id", out var devId))
						deviceId = devId.GetString() ?? "unknown";
				}
			}
			catch { }

			// track notification even if it fails to parse fully (for accurate count of received notifications)
			deviceTimingStats.TrackNotification(eventType, deviceId);

			var busNotification = JsonSerializer.Deserialize<BusNotification>(data, DefaultJsonOptions.Deserialize) ?? throw new Exception("Base notification could not be parsed");

			// Replaces the first-pass id so later error logs carry the deserialized device id.
			deviceId = busNotification.DeviceId;

			if (!supportedNotifications.Contains(busNotification.Event))
			{
				LogNotificationError(deviceId, $"Received unsupported {busNotification.Event} notification", "Unsupported", data);
				return;
			}

			if (busNotification.Event == DeviceSettingChangedNotification)
			{
				var settingChangedNotification = JsonSerializer.Deserialize<BusSettingChangeNotification>(data, DefaultJsonOptions.Deserialize) ?? throw new Exception("Setting change notification could not be parsed");

				// A notification equal to a freshly constructed Notification is treated the same
				// as a missing one.
				if (settingChangedNotification.Notification == null || settingChangedNotification.Notification == new Notification())
				{
					throw new Exception("Setting change notification contains no notification data");
				}

				ProcessSettingChangeNotification(settingChangedNotification);
			}
			else if (busNotification.Event == CallControlNotification)
			{
				var receivedBusCallControlNotification = (JsonSerializer.Deserialize<BusCallControlNotification>(data, DefaultJsonOptions.Deserialize) ?? throw new Exception("CallControl  notification could not be parsed"));
				
				if (receivedBusCallControlNotification is not null)
				{
					ProcessCallControlNotification(receivedBusCallControlNotification);
				}
			}
			else if (busNotification.Event == SystemEventNotification)
			{
				var receivedBusDeviceSystemEventNotification = JsonSerializer.Deserialize<DeviceSystemEventNotification>(data, DefaultJsonOptions.Deserialize) ?? throw new Exception("System event notification could not be parsed");

				logger.LogTrace("[{DeviceId:l}] Device system event data: {Data:l}", receivedBusDeviceSystemEventNotification.DeviceId, Logger.RemoveFormatting(data));
				ProcessDeviceSystemEvent(receivedBusDeviceSystemEventNotification);
			}
			else if (busNotification.Event == DeviceFirmwareUpdateNotification)
			{
				logger.LogTrace("[{DeviceId:l}] Device firmware update notification received", deviceId);

				var receivedBusDeviceFirmwareUpdateNotification = JsonSerializer.Deserialize<BusFirmwareUpdateNotification>(data, DefaultJsonOptions.Deserialize) ?? throw new Exception("Firmware update notification could not be parsed");
				ProcessFirmwareUpdateNotification(receivedBusDeviceFirmwareUpdateNotification);
			}
			else
			{
				var receivedBusDeviceNotification = JsonSerializer.Deserialize<BusDeviceNotification>(data, DefaultJsonOptions.Deserialize) ?? throw new Exception("Device notification could not be parsed");

				if (receivedBusDeviceNotification.Data == null || receivedBusDeviceNotification.Data == new BraroRa.BusDeviceData())
				{
					throw new Exception("Device notification contains incorrect device data");
				}

				logger.LogTrace("[{DeviceId:l}] Device notification data: {Data:l}", receivedBusDeviceNotification.DeviceId, Logger.RemoveFormatting(data));
				ProcessDeviceNotification(receivedBusDeviceNotification);
			}
		}
		catch (Exception ex)
		{
			LogNotificationError(deviceId, "Error while processing notification", "Incorrect", data, ex);
		}
	}

	/// <summary>
	/// Logs at Error with the exception when one is given, otherwise at Warning. If an exception is
	/// given but Error is disabled, the else-if still logs the message as a warning without it. A
	/// blank device id drops the "[id]" prefix. For example, an unsupported event for device "abc"
	/// logs the warning "[abc] Received unsupported X notification", and at Debug also logs "[abc]
	/// Unsupported notification: " followed by the payload.
	/// </summary>
	private void LogNotificationError(string deviceId, string message, string type, string data, Exception? ex = null)
	{
		var isUnknownDevice = string.IsNullOrWhiteSpace(deviceId);
		if (ex != null && logger.IsEnabled(Microsoft.Extensions.Logging.LogLevel.Error))
		{
			if (isUnknownDevice)
			{
				logger.LogError(ex, message);
			}
			else
			{
				logger.LogError(ex, "[{DeviceId:l}] {Message:l}", deviceId, message);
			}
		}
		else if (logger.IsEnabled(Microsoft.Extensions.Logging.LogLevel.Warning))
		{
			if (isUnknownDevice)
			{
				logger.LogWarning(message);
			}
			else
			{
				logger.LogWarning("[{DeviceId:l}] {Message:l}", deviceId, message);
			}
		}

		if (!logger.IsEnabled(Microsoft.Extensions.Logging.LogLevel.Debug))
		{
			return;
		}

		// The raw payload is only prepared when Debug is enabled. A payload that becomes empty
		// after formatting is removed is logged as "EMPTY".
		data = Logger.RemoveFormatting(data);

		if (string.IsNullOrEmpty(data))
		{
			data = "EMPTY";
		}

		if (isUnknownDevice)
		{
			logger.LogDebug("{Type:l} notification for unknown device: {Data:l}", type, data);
		}
		else
		{
			logger.LogDebug("[{DeviceId:l}] {Type:l} notification: {Data:l}", deviceId, type, data);
		}
	}

	/// <summary>
	/// Turns a device notification into DeviceNotificationData, updates the handle map, raises the
	/// event matching the notification's event name, and then records the device state for timing
	/// statistics.
	/// </summary>
	private void ProcessDeviceNotification(BusDeviceNotification deviceNotification)
	{
		using var _ = new PerformanceLogger(logger,
			$"{nameof(ProcessDeviceNotification)} for {{DeviceId}} with event {{Event}}", Microsoft.Extensions.Logging.LogLevel.Trace,
			[deviceNotification.DeviceId, deviceNotification.Event]);

		var deviceId = deviceNotification.DeviceId;
		var deviceData = deviceNotification.Data;
		var deviceName = string.IsNullOrWhiteSpace(deviceData.DeviceName) ? string.Empty : deviceData.DeviceName;
		// Vendor and product ids default to 0 when Int.FromHexString returns null.
		var vid = Int.FromHexString(deviceData.DeviceVendorId) ?? 0;
		var pid = Int.FromHexString(deviceData.DeviceProductId) ?? 0;

		// Returns before the map update, the events and the state tracking, so these devices
		// produce no events at all.
		if (AppleDevices.IsAppleDevice(vid))
		{
			logger.LogDebug("Recognized apple device with system name: {SystemName}, Pid: {Pid} and Vid: {Vid}, ignoring", deviceName, pid, vid);
			return;
		}
			
		var additionalHeadsetPid = Int.FromHexString(deviceData.AdditionalHeadsetState.HeadsetPid) ?? 0;

		// An update for a handle never seen before is inserted just like an attach.
		if (deviceNotification.Event == DeviceDetachedNotification)
		{
			deviceHandleToPathVidPid.Remove(deviceNotification.DeviceHandle, out var _);
		}
		else
		{
			deviceHandleToPathVidPid[deviceNotification.DeviceHandle] = (deviceId, vid, pid);
		}

		// Null strings from the device data become empty strings. MultiComponentState is copied
		// into a new object only when present.
		var deviceNotificationData = new DeviceNotificationData
		{
			BusDeviceId = deviceId,
			ParentBusDeviceId = deviceNotification.ParentDeviceId,
			Connection = deviceData.Enumerator,
			Name = deviceData.DeviceName ?? string.Empty,
			Vid = vid,
			Pid = pid,
			HeadsetPid = additionalHeadsetPid,
			State = deviceData.DeviceState,
			Enumerator = deviceData.Enumerator,
			Library = deviceData.DeviceLib ?? string.Empty,
			Interface = deviceData.Interface ?? string.Empty,
			HandledBy = deviceNotification.HandledBy ?? string.Empty,
			DfuProtocol = deviceData.DfuProtocol,
			SerialNumber = deviceData.SerialNumber ?? string.Empty,
			Address = deviceData.DeviceAddress ?? string.Empty,
			DeviceType = deviceData.DeviceType,
			IsAbleToBePrimaryForCallControl = deviceData.IsAbleToBePrimaryForCallControl,
			IsLanguageChangeForbidden = deviceData.AdditionalHeadsetState.IsLanguageChangeForbidden,
			HasChargeCase = deviceData.HasChargeCase,
			RecoveryArchivePath = deviceData.RecoveryArchivePath ?? string.Empty,
			MultiComponentState = deviceData.MultiComponentState == null ? null : new MultiComponentState()
			{
				LeftEarbud = deviceData.MultiComponentState.LeftEarbud,
				RightEarbud = deviceData.MultiComponentState.RightEarbud
			},
			DeviceEncryption = deviceData.DeviceEncryption
		};

		// There is no default case; the events routed here are exactly these three.
		switch (deviceNotification.Event)
		{
			case DeviceAttachedNotification:
				Attached?.Invoke(deviceNotificationData);
				break;
			case DeviceDetachedNotification:
				Detached?.Invoke(deviceNotificationData);
				break;
			case DeviceUpdatedNotification:
				Updated?.Invoke(deviceNotificationData);
				break;
		}

		// track device state for timing statistics
		deviceTimingStats.TrackDeviceState(deviceNotificationData.BusDeviceId, deviceNotificationData.Name, deviceNotificationData.State);
	}

	private void ProcessCallControlNotification(BusCallControlNotification callControlNotification)
	{
		CallControlEventReceived?.Invoke(callControlNotification.Method, callControlNotification.Notification);
	}

	/// <summary>
	/// Validates the setting before raising SettingChanged. A validation exception propagates to
	/// ProcessBusNotification's catch, so no event is raised.
	/// </summary>
	private void ProcessSettingChangeNotification(BusSettingChangeNotification settingChangeNotification)
	{
		using var _ = new PerformanceLogger(logger, $"{nameof(ProcessSettingChangeNotification)} for {{DeviceId}}", Microsoft.Extensions.Logging.LogLevel.Trace, [settingChangeNotification.DeviceId]);

		var path = settingChangeNotification.DeviceId;

		ValidateReceivedSettingValue(settingChangeNotification.Notification.Setting);

		SettingChanged?.Invoke(new SettingChangeEventData
		{
			Path = path,
			Setting = settingChangeNotification.Notification.Setting
		});
	}

	private void ProcessFirmwareUpdateNotification(BusFirmwareUpdateNotification firmwareUpdateNotification)
	{
		using var _ = new PerformanceLogger(logger, $"{nameof(ProcessFirmwareUpdateNotification)} for {{DeviceId}}", Microsoft.Extensions.Logging.LogLevel.Trace, [firmwareUpdateNotification.DeviceId]);
		DfuStatusChanged?.Invoke(firmwareUpdateNotification);
	}

	/// <summary>
	/// Throws when any link from the notification to its event data is null. The caller's catch
	/// logs it as an incorrect notification.
	/// </summary>
	private void ProcessDeviceSystemEvent(DeviceSystemEventNotification deviceStatusChangeEvent)
	{
		if (deviceStatusChangeEvent?.Notification?.Event?.EventData == null)
		{
			throw new Exception($"System event notification of type: {deviceStatusChangeEvent?.Notification?.Type} contains no event data");
		}

		SystemEventReceived?.Invoke(deviceStatusChangeEvent);
	}

	private void CreateDeviceEventListener()
	{
		using var _ = new PerformanceLogger(logger, nameof(CreateDeviceEventListener), Microsoft.Extensions.Logging.LogLevel.Trace);

		// Assigned to the field before registering so the delegate is rooted before native code
		// can call it.
		deviceNotificationCallback = OnBusNotification;
		PolyBusDllResultVerifier.Verify(dll.poly_bus_register_notification_callback(deviceNotificationCallback), "failed to register device event callback");
	}

    /// <summary>
    /// Requires a non-null setting with a non-blank name and at least one of Value and
    /// ValueCompound; a setting with both set passes.
    /// </summary>
    private static void ValidateReceivedSettingValue(Setting setting)
    {
	    if (setting == null)
	    {
		    throw new InvalidOperationException("received setting is null");
	    }

	    if (string.IsNullOrWhiteSpace(setting.Name))
	    {
		    throw new InvalidOperationException("received setting has no name");
	    }

	    if (setting.ValueCompound == null && setting.Value == null)
	    {
		    throw new InvalidOperationException("received setting does not have a value nor a value compound");
	    }
    }
}
