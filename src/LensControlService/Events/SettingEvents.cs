/*
 * Event records that pair a request for one named device setting with its read result; defaults
 * avoid null strings and settings.
 */
#nullable enable
using LensControlService.BraroRa;

namespace LensControlService.Events
{
	public record DeviceSettingValueRequested : IEvent
	{
		public string DeviceId { get; init; } = string.Empty;
		public string SettingName { get; init; } = string.Empty;
	}

	public record DeviceSettingValueRead : IEvent
	{
		public string DeviceId { get; init; } = string.Empty;
		public Setting Setting { get; init; } = new();
	}
}
