using CallControl.Plugins;

namespace CallControl.Services.ActiveDeviceStore
{
	/// <summary>
	/// Contains information about the active audio device for a specific plugin.
	/// </summary>
	public sealed record ActiveAudioDeviceInfo
	{
		/// <summary>
		/// Gets the plugin GUID identifier.
		/// </summary>
		public Guid PluginId { get; init; } = Guid.Empty;

		/// <summary>
		/// Gets the audio device name.
		/// </summary>
		public string DeviceName { get; init; } = string.Empty;

		/// <summary>
		/// Gets the audio device ID.
		/// </summary>
		public string DeviceId { get; init; } = string.Empty;

		/// <summary>
		/// Gets the audio device path.
		/// </summary>
		public string DevicePath { get; init; } = string.Empty;

		/// <summary>
		/// Gets the audio device PID.
		/// </summary>
		public uint DevicePid { get; init; } = 0;

		/// <summary>
		/// Gets the underlying IDevice reference.
		/// </summary>
		public IDevice? SystemDevice { get; init; } = null;

		/// <summary>
		/// Gets or sets whether the device is currently activated/in use.
		/// </summary>
		public bool Activated { get; set; } = false;

		/// <summary>
		/// Gets the timestamp when this active device was created.
		/// </summary>
		public DateTime CreatedAt { get; init; } = DateTime.UtcNow;
	}
}
