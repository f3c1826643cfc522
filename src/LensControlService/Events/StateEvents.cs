/*
 * Event records for requesting setting updates, reading all settings, receiving snapshots and
 * changing setting locks; properties default to empty values, so only the members marked nullable
 * can be null.
 */
#nullable enable
using System.Collections.Generic;
using System.Collections.Immutable;
using LensControlService.BraroRa;

namespace LensControlService.Events
{
	/// <summary>
	/// Raised when an update is requested.
	/// </summary>
    public record DeviceSettingUpdateRequested : IEvent
	{
		public string DeviceId { get; init; } = string.Empty;
		public string SettingName { get; init; } = string.Empty;
		public object SettingValue { get; init; } = new();
		/// <summary>
		/// Nullable, so a request can leave the lock flag out entirely, unlike AutoMode, which
		/// defaults to false.
		/// </summary>
		public bool? LockSetting { get; init; }
		public bool AutoMode { get; init; }
		/// <summary>
		/// This is the only property with a public setter, so it can be assigned after
		/// construction.
		/// </summary>
		public IEnumerable<BusListSettingsValueCompound>? SettingValueCompound { get; set; }
		/// <summary>
		/// Requests count as Policy-sourced unless the sender sets another source.
		/// </summary>
		public UpdateRequestSource Source { get; init; } = UpdateRequestSource.Policy;
    }

	public record DeviceSettingsRequested : IEvent
	{
		public string DeviceId { get; init; } = string.Empty;
	}

	public record DeviceSettingsRead : IEvent
	{
		public string DeviceId { get; init; } = string.Empty;
		public string SerialNumber { get; init; } = string.Empty;
		public string LensDeviceId { get; init; } = string.Empty;
		/// <summary>
		/// Starts as the shared empty immutable list, so Settings is never null by default.
		/// </summary>
		public IImmutableList<Setting> Settings { get; init; } = ImmutableList<Setting>.Empty;
	}

	public record DeviceSnapshotReceived : IEvent
	{
		public string DeviceId { get; init; } = string.Empty;
		public Setting Setting { get; init; } = new();
		public string FrameId { get; init; } = string.Empty;
    }

	/// <summary>
	/// Positional record that pairs a setting name with its value; unlike its neighbours, it does
	/// not implement IEvent.
	/// </summary>
	public record LockedSetting(string SettingName, object Value);
	public record LockedSettingUpdated : IEvent
	{
		public string DeviceId { get; init; } = string.Empty;
		public string SettingName { get; init; } = string.Empty;
		public object? Value { get; init; }
		public bool? LockSetting { get; init; }
	}
}
