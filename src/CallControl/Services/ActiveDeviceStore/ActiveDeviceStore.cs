using CallControl.Plugins;
using Microsoft.Extensions.Logging;

namespace CallControl.Services.ActiveDeviceStore
{
	/// <summary>
	/// Manages active audio device information for all plugins.
	/// Thread-safe implementation using lock-based synchronization.
	/// </summary>
	public sealed class ActiveDeviceStore : IActiveDeviceStore, IAudioMixerMuteListener
	{
		private readonly Microsoft.Extensions.Logging.ILogger<ActiveDeviceStore> logger;

		/// <summary>
		/// Event raised when VCM mixer mute status changes.
		/// </summary>
		public event Action<string, bool>? AudioMixerMuteChanged;

		// Plugin ID -> Active audio device mapping
		private readonly System.Collections.Concurrent.ConcurrentDictionary<Guid, ActiveAudioDeviceInfo> plugin2ActiveDevice = new();

		// Lock object for synchronization
		private readonly object storeLock = new();

		public ActiveDeviceStore(Microsoft.Extensions.Logging.ILogger<ActiveDeviceStore> logger)
		{
			this.logger = logger;
		}

		/// <summary>
		/// Gets the active audio device information for the specified plugin.
		/// </summary>
		public ActiveAudioDeviceInfo GetActiveDevice(Guid pluginGuid)
		{
			// Returns null when the plugin has no entry, even though the return type does not show
			// it.
			lock (storeLock)
			{
				plugin2ActiveDevice.TryGetValue(pluginGuid, out var device);
				return device;
			}
		}

		/// <summary>
		/// Checks if the specified plugin has an active device.
		/// </summary>
		public bool HasActiveDevice(Guid pluginGuid)
		{
			lock (storeLock)
			{
				return plugin2ActiveDevice.ContainsKey(pluginGuid);
			}
		}

		/// <summary>
		/// Sets the active audio device information for the specified plugin.
		/// Only updates if the incoming device has meaningful information (DeviceName or DeviceId is not empty),
		/// or if the plugin has no active device yet.
		/// </summary>
		/// <exception cref="ArgumentNullException">Thrown when deviceInfo is null.</exception>
		public void SetActiveDevice(Guid pluginGuid, ActiveAudioDeviceInfo deviceInfo)
		{
			ArgumentNullException.ThrowIfNull(deviceInfo);
			// The dictionary is concurrent, but the lock makes the read, compare and write one
			// atomic step relative to SetActivated's scans over all entries.
			lock (storeLock)
			{
				// Check if the plugin already has an active device with the same name or ID.
				if (plugin2ActiveDevice.TryGetValue(pluginGuid, out var existingDevice))
				{
					// A plugin with no entry is always stored, even with an empty name and ID. An
					// existing entry is replaced only when the incoming info counts as an update.
					if (!IsPluginDeviceUpdated(deviceInfo, existingDevice))
					{
						logger.LogInformation(
							"SetActiveDevice: Plugin {PluginGuid} already has device {DeviceName}, skipping update",
							pluginGuid,
							deviceInfo.DeviceName);
						return;
					}
				}

				// The whole entry is replaced, so Activated afterwards is whatever the incoming
				// info carries.
				plugin2ActiveDevice[pluginGuid] = deviceInfo;

				logger.LogInformation(
					"SetActiveDevice: Plugin {PluginGuid} -> Device {DeviceName} (Activated: {Activated})",
					pluginGuid,
					deviceInfo.DeviceName,
					deviceInfo.Activated);
			}
		}

		/// <summary>
		/// The checks run in this order: name or ID change, then instance, path, PID and ID. For
		/// example, an existing name "Headset A" and an incoming "headset a" with an empty ID is
		/// not a name change, because case is ignored. The decision then falls to the path checks.
		/// </summary>
		private static bool IsPluginDeviceUpdated(ActiveAudioDeviceInfo incoming, ActiveAudioDeviceInfo existing)
		{
			bool hasMeaningfulDeviceName = !string.IsNullOrEmpty(incoming.DeviceName);
			bool hasMeaningfulDeviceId = !string.IsNullOrEmpty(incoming.DeviceId);

			// Info with an empty name and an empty ID never overwrites an existing entry.
			if (!hasMeaningfulDeviceName && !hasMeaningfulDeviceId)
				return false;

			// An empty incoming field never counts as a change, so only the fields that are filled
			// in are compared.
			bool deviceNameChanged = hasMeaningfulDeviceName &&
				!string.Equals(incoming.DeviceName, existing.DeviceName, StringComparison.OrdinalIgnoreCase);
			bool deviceIdChanged = hasMeaningfulDeviceId &&
				!string.Equals(incoming.DeviceId, existing.DeviceId, StringComparison.OrdinalIgnoreCase);
			if (deviceNameChanged || deviceIdChanged)
				return true;

			// Without a path and a system device with an ID, the remaining fields cannot show a
			// change, so the existing entry is kept.
			if (string.IsNullOrEmpty(incoming.DevicePath) || incoming.SystemDevice == null || string.IsNullOrEmpty(incoming.SystemDevice.GetId()))
				return false;

			// Check the device instance + id change
			if (!ReferenceEquals(incoming.SystemDevice, existing.SystemDevice))
				return true;

			if (!string.Equals(incoming.DevicePath, existing.DevicePath, StringComparison.OrdinalIgnoreCase))
				return true;

			if (incoming.DevicePid != existing.DevicePid)
				return true;

			// This is reached only with the same instance, so it catches an ID that the instance
			// now reports differently.
			string? existingId = existing.SystemDevice?.GetId();
			string? incomingId = incoming.SystemDevice.GetId();
			if (!string.Equals(incomingId, existingId, StringComparison.OrdinalIgnoreCase))
				return true;

			return false;
		}

		/// <summary>
		/// Sets the activated status of the audio device for the specified plugin.
		/// Calls the IDevice's SetActivated/SetDeactivated methods when status changes.
		/// For shared devices, only calls SetActivated if no other plugin is using the device.
		/// </summary>
		public bool SetActivated(Guid pluginGuid, bool activated)
		{
			// Several plugins can share one device. The device's SetActivated runs only for the
			// first activating plugin, and SetDeactivated runs only when no other activated plugin
			// shares it. For example, with plugins A and B on one headset: A on activates the
			// device, B on only sets the flag, A off keeps the device active, and B off
			// deactivates it.
			lock (storeLock)
			{
				if (!plugin2ActiveDevice.TryGetValue(pluginGuid, out var deviceInfo))
				{
					logger.LogWarning(
						"SetActivated: Plugin {PluginGuid} has no active device to update",
						pluginGuid);
					return false;
				}

				var systemDevice = deviceInfo.SystemDevice;

				if (activated)
				{
					// Check if another plugin is already using this device
					bool deviceAlreadyActivated = systemDevice != null &&
						plugin2ActiveDevice.Any(kv =>
							kv.Key != pluginGuid &&
							kv.Value.Activated &&
							kv.Value.SystemDevice != null &&
							IsSameDevice(kv.Value.SystemDevice, systemDevice));

					if (deviceAlreadyActivated)
					{
						logger.LogInformation(
							"SetActivated: Plugin {PluginGuid} device {DeviceName} is already activated by another plugin, marking plugin as activated",
							pluginGuid,
							deviceInfo.DeviceName);
					}
					else
					{
						// The store implements IAudioMixerMuteListener, and that callback raises
						// AudioMixerMuteChanged.
						systemDevice?.SetActivated(this);
					}

					// The flag is set even when SystemDevice is null.
					deviceInfo.Activated = true;
				}
				else
				{
					deviceInfo.Activated = false;

					// Check if another plugin is still using this device
					bool deviceStillInUse = systemDevice?.IsActivated() == true &&
						plugin2ActiveDevice.Any(kv =>
							kv.Key != pluginGuid &&
							kv.Value.Activated &&
							kv.Value.SystemDevice != null &&
							IsSameDevice(kv.Value.SystemDevice, systemDevice));

					if (!deviceStillInUse)
					{
						if (systemDevice?.IsActivated() == true)
						{
							systemDevice.SetDeactivated();
						}
						else
						{
							logger.LogInformation(
								"SetActivated: Plugin {PluginGuid} device {DeviceName} is already deactivated, skipping",
								pluginGuid,
								deviceInfo.DeviceName);
						}
					}
					else
					{
						logger.LogInformation(
							"SetActivated: Plugin {PluginGuid} deactivated but device {DeviceName} is still in use by another plugin, keeping device activated",
							pluginGuid,
							deviceInfo.DeviceName);
					}
				}

				logger.LogInformation(
					"SetActivated: Plugin {PluginGuid} device {DeviceName} activated = {Activated}",
					pluginGuid,
					deviceInfo.DeviceName,
					activated);
				// Returns true whenever the plugin has an entry, whether or not the device itself
				// was called.
				return true;
			}
		}

		/// <summary>
		/// Removes the active device information for the specified plugin.
		/// </summary>
		public bool Remove(Guid pluginGuid)
		{
			lock (storeLock)
			{
				// Removing never calls SetDeactivated, so an activated device stays activated
				// unless SetActivated(false) ran first.
				bool removed = plugin2ActiveDevice.TryRemove(pluginGuid, out var removedDevice);

				if (removed)
				{
					logger.LogDebug(
						"Remove: Removed active device {DeviceName} for plugin {PluginGuid}",
						removedDevice?.DeviceName ?? "unknown",
						pluginGuid);
				}

				return removed;
			}
		}

		/// <summary>
		/// Gets all plugins and their active device information.
		/// Returns a snapshot of the current state.
		/// </summary>
		public IReadOnlyList<(Guid PluginId, ActiveAudioDeviceInfo Device)> GetAllActiveDevices()
		{
			lock (storeLock)
			{
				// The list is built under the lock, so later adds and removes do not change its
				// membership.
				return plugin2ActiveDevice
					.Select(kv => (kv.Key, kv.Value))
					.ToList()
					.AsReadOnly();
			}
		}

		/// <summary>
		/// Gets all plugin GUIDs that have inactive active device information.
		/// Returns a snapshot of the current state, ordered by creation time (most recent first).
		/// </summary>
		public IReadOnlyList<Guid> GetPluginsWithInactiveDevices()
		{
			lock (storeLock)
			{
				// "Inactive" includes entries that were never activated. The newest CreatedAt
				// comes first.
				return plugin2ActiveDevice
					.Where(kv => !kv.Value.Activated)
					.OrderByDescending(kv => kv.Value.CreatedAt)
					.Select(kv => kv.Key)
					.ToList()
					.AsReadOnly();
			}
		}

		/// <summary>
		/// Gets all plugin GUIDs that have an activated active device.
		/// Returns a snapshot of the current state.
		/// </summary>
		public IReadOnlyList<Guid> GetPluginsWithActivatedDevices()
		{
			lock (storeLock)
			{
				return plugin2ActiveDevice
					.Where(kv => kv.Value.Activated)
					.Select(kv => kv.Key)
					.ToList()
					.AsReadOnly();
			}
		}

		/// <summary>
		/// Clears all active device information.
		/// </summary>
		public void Clear()
		{
			lock (storeLock)
			{
				int count = plugin2ActiveDevice.Count;
				plugin2ActiveDevice.Clear();

				logger.LogDebug(
					"Clear: Removed {Count} active device entries",
					count);
			}
		}

		/// <summary>
		/// Gets called with the device's changed mixer mute status.
		/// </summary>
		public void OnAudioMixerMuteChanged(string devFriendlyName, bool isMute)
		{
			// Handlers run synchronously on the caller's thread, outside storeLock.
			AudioMixerMuteChanged?.Invoke(devFriendlyName, isMute);
		}

		/// <summary>
		/// Compares two IDevice objects to determine if they represent the same underlying device.
		/// First checks reference equality; if that fails, compares the device IDs using GetId().
		/// </summary>
		/// <param name="device1">The first device to compare.</param>
		/// <param name="device2">The second device to compare.</param>
		/// <returns>True if the devices represent the same underlying device; otherwise, false.</returns>
		private static bool IsSameDevice(IDevice device1, IDevice device2)
		{
			// Fast path: reference equality
			if (ReferenceEquals(device1, device2))
				return true;

			// Compare device IDs
			string? id1 = device1.GetId();
			string? id2 = device2.GetId();

			// If either ID is null or empty, we can't determine equality by ID
			if (string.IsNullOrEmpty(id1) || string.IsNullOrEmpty(id2))
				return false;

			// This is reached only when both IDs are non-empty. An empty ID never matches a
			// different instance.
			return string.Equals(id1, id2, StringComparison.OrdinalIgnoreCase);
		}
	}
}
