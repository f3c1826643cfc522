using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;

namespace LensControlService.Interfaces
{
	/// <summary>
	/// The three flags are synchronous, while call state is reached only through async members.
	/// </summary>
	public interface IDeviceBlockingState
	{
		bool IsDeviceDfuInProgress { get; }
		bool IsLensDesktopUpdateInProgress { get; }
		bool OnBattery { get; }
		Task<bool> IsBlockedAsync();
		/// <summary>
		/// Passing true asks for a reason that leaves battery power out. The other conditions still
		/// count.
		/// </summary>
		Task<string> GetBlockingReasonAsync(bool excludeBattery = false);

		/// <summary>
		/// Event raised when device blocking state changes from blocked to unblocked.
		/// This occurs when Lens Desktop shuts down OR when DFU progress completes OR when on battery power. (Even when it was one of these factors (or combination) , the service is blocked.)
		/// </summary>
		event Action OnBlockingStateUnblocked;

		/// <summary>
		/// Event raised when aggregated device call state changes from anyone in call to no one in call or vice versa.
		/// </summary>
		event Action<bool> OnInCallStateChanged;

		/// <summary>
		/// Event raised when the device call state getter is called.
		/// The setter sets the device's in-call state in a dictionary. The value is true if the device is in a call.
		/// </summary>
		event DeviceCallStateGetter GetDeviceCallStatesAsync;
		/// <summary>
		/// Is device call state changed to inCall or no one is in call state.
		/// </summary>
		Task<bool> IsInCallAsync();
		/// <summary>
		/// A true value means that device is in a call, as with DeviceCallStateGetter.
		/// </summary>
		Task<ConcurrentDictionary<string, bool>> GetDevicesInCallAsync();
		Task RefreshCallState(bool force = false);
		Task SetSoftphoneInCallStatus(string source, bool inCall);
		Task SetDeviceDfuInProgress(bool inProgress);
		Task SetLensDesktopUpdateInProgress(bool inProgress);
		Task SetSystemBatteryState(bool onBattery);
	}
}
