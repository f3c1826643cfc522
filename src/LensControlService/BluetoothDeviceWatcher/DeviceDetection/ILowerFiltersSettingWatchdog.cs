namespace LensControlService.BluetoothDeviceWatcher.DeviceDetection
{
	/// <summary>
	/// Interface to <see cref="LowerFiltersSettingWatchdog"/>
	/// </summary>
	public interface ILowerFiltersSettingWatchdog
	{
		/// <summary>
		/// Starts lower filters list watchdog
		/// </summary>
		bool Start();

		/// <summary>
		/// Stops lower filters list watchdog
		/// </summary>
		void Stop();

		/// <summary>
		/// Checks if the watchdog has been started already
		/// </summary>
		bool Started { get; }
	}
}
