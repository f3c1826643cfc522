/*
 * Defines the records that JSON notifications from the bus library deserialize into.
 * JsonPropertyName attributes map the snake_case wire names, and a custom converter turns
 * firmware-update state strings into DeviceDFUState. Every property has a default, so fields
 * missing from the JSON leave empty strings, fresh nested records or sentinel values rather than
 * nulls.
 */
using LensControlService.DeviceLibraries.ValnenexBus.Dll.Notifications;
using LensControlService.BraroRa;
using LensControlService.Utilities;
using System.Text.Json.Serialization;

namespace LensControlService.DeviceLibraries.ValnenexBus.Dll.Notifications
{
    /// <summary>
    /// No access modifier, so the record is internal to this assembly.
    /// </summary>
    record BusCallControlNotification
    {
		[JsonPropertyName("event")]
		public string Event { get; init; } = string.Empty;

		/// <summary>
		/// This binds to an enum, and by default System.Text.Json expects its number unless a
		/// string enum converter is configured in the options.
		/// </summary>
		[JsonPropertyName("method")]
		public BusCallControlCommands Method { get; init; }

		/// <summary>
		/// The value stays -1 when the JSON has no request_id.
		/// </summary>
		[JsonPropertyName("request_id")]
		public int RequestId { get; init; } = -1;

		[JsonPropertyName("notification")]
		public string Notification { get; init; } = string.Empty;
	}

	public record FirmwareUpdateInfo
	{
		public string Version { get; init; } = string.Empty;
		public bool Success { get; init; }
	}

	public record FirmwareNotification
	{
		[JsonPropertyName("firmware_update_info")]
		public FirmwareUpdateInfo FirmwareUpdateInfo { get; init; } = new();

		/// <summary>
		/// State stays Unknown when the field is absent, and the converter also maps any
		/// unrecognised string to Unknown.
		/// </summary>
		[JsonPropertyName("state")]
		[JsonConverter(typeof(FirmwareUpdateTypeConverter))]
		public DeviceDFUState State { get; init; } = DeviceDFUState.Unknown;
	}

	public record BusFirmwareUpdateNotification
	{
		/// <summary>
		/// Flags, Event and Notification have no JsonPropertyName, so they bind under their own
		/// names as the serializer options decide.
		/// </summary>
		public string Flags { get; init; } = string.Empty;

		// int representation of the handle
		[JsonPropertyName("device_handle")]
		public int DeviceHandle { get; init; }

		[JsonPropertyName("device_id")]
		public string DeviceId { get; init; } = string.Empty;

		[JsonPropertyName("handled_by")]
		public string HandledBy { get; init; } = string.Empty;

		public string Event { get; init; } = string.Empty;

		public FirmwareNotification Notification { get; init; } = new();
	}

	public class FirmwareUpdateTypeConverter : JsonConverter<DeviceDFUState>
	{
		private const string FirmwareUpdateAvailable = "firmware_update_available";
		private const string FirmwareUpdateStarted = "firmware_update_started";
		private const string FirmwareUpdateCompleted = "firmware_update_completed";

		/// <summary>
		/// Reader matches exact strings, so "firmware_update_started" gives Started, and a JSON
		/// null or any other text gives Unknown, while a non-string token makes GetString throw.
		/// </summary>
		public override DeviceDFUState Read(ref System.Text.Json.Utf8JsonReader reader, Type typeToConvert, System.Text.Json.JsonSerializerOptions options)
		{
			return reader.GetString() switch
			{
				FirmwareUpdateAvailable => DeviceDFUState.Available,
				FirmwareUpdateStarted => DeviceDFUState.Started,
				FirmwareUpdateCompleted => DeviceDFUState.Completed,
				_ => DeviceDFUState.Unknown
			};
		}

		public override void Write(System.Text.Json.Utf8JsonWriter writer, DeviceDFUState value, System.Text.Json.JsonSerializerOptions options)
		{
			// Writer reverses Read, except that any state other than Available, Started or
			// Completed is written as "unknown", which Read turns back into Unknown.
			string stringValue = value switch
			{
				DeviceDFUState.Available => FirmwareUpdateAvailable,
				DeviceDFUState.Started => FirmwareUpdateStarted,
				DeviceDFUState.Completed => FirmwareUpdateCompleted,
				_ => "unknown",
			};
			writer.WriteStringValue(stringValue);
		}
	}

	/// <summary>
	/// Holds only the event name and device id of a notification, and any other JSON fields are
	/// ignored.
	/// </summary>
	record BusNotification
	{
		[JsonPropertyName("event")]
		public string Event { get; init; } = string.Empty;

		[JsonPropertyName("device_id")]
		public string DeviceId { get; init; } = string.Empty;
	}
}
