using Microsoft.Extensions.Logging;


using Configret = LensControlService.BluetoothDeviceWatcher.DeviceDetection.Interop.Configret;

namespace LensControlService.BluetoothDeviceWatcher.DeviceDetection
{
	/// <summary>
	/// Provider of startable and stoppable watchdog that monitors device notifications reported by Filter Driver
	/// </summary>
	public interface IFilterDriverNotificationListener : IDisposable
	{
		/// <summary>
		/// Starts listening for device notifications
		/// </summary>
		/// <returns>Boolean result</returns>
		Task<bool> StartFilterDriverListener();
		/// <summary>
		/// Stops listening for device notifications
		/// </summary>
		void StopFilterDriverListener(CancellationToken cancellationToken);
		/// <summary>
		/// Checks if the listener has been started already
		/// </summary>
		bool Started { get; }

		/// <summary>
		/// DetectedBluetoothDevice is a struct, so each handler receives its own copy of the three
		/// strings' references. Changing its fields does not affect other handlers.
		/// </summary>
		event Action<DetectedBluetoothDevice> DeviceInitiatedPairing;
	}
}
