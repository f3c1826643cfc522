namespace LensControlService.BluetoothDeviceWatcher
{
	/// <summary>
	/// Result type holding details about detected Bluetooth device
	/// </summary>
	public struct DetectedBluetoothDevice
	{
		/// <summary>
		/// MAC address of bluetooth device
		/// </summary>
		public string macAddress;
		/// <summary>
		/// Unique instance ID retrieved from Bluetooth Host Controller Interface (BlueTooth driver stack)
		/// </summary>
		public string deviceId;
		/// <summary>
		/// Bluetooth type of detected device
		/// </summary>
		public string devBtType;
	}
}
