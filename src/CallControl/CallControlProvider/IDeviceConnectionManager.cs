using CallControl.Plugins;
using CallControl.Utilities;

namespace CallControl.CallControlProvider
{

	/// <summary>
	/// Service interface and model for USB and Bluetooth connection managers
	/// </summary>
	public interface IDeviceConnectionManager
	{
		// Type of connection
		public enum ConnectionType
		{
			/// <summary>
			/// This enum is separate from ICallFactory.FactoryType despite the same members, so
			/// converting between them needs an explicit mapping.
			/// </summary>
			Usb,
			Bluetooth
		}

		/// <summary>
		/// Connect and return hardware controller
		/// </summary>
		/// <param name="device">Device info to key the connection</param>
		/// <returns>Hardware controller. The manager keeps its own backup hardware controller</returns>
		Result<IDeviceCallController, string> Connect(IDevice device );

		/// <summary>
		/// Disconnect and cleanup
		/// </summary>
		void Disconnect(IDevice device);
		
		/// <summary>
		/// Lookup is by device id string, while Connect is keyed by an IDevice; a failure comes
		/// back as the string error.
		/// </summary>
		Result<IDeviceCallController, string> GetController(string deviceId);

		bool IsConnected(string deviceId);
	}
}
