using System.Threading.Tasks;

namespace LensControlService.Interfaces
{
	/// <summary>
	/// A delegate that will call the latest state as <see cref="ConcurrentDictionary<string, bool>"/> of all the devices in a call state. The dictionary value is true if the device is in a call.
	/// This is used by the <see cref="IDeviceBlockingState"/> to determine the call state of all devices. since devices switched to call state are checked via MIRIVO in a call procedure.
	/// </summary>
	public delegate Task<System.Collections.Concurrent.ConcurrentDictionary<string, bool>> DeviceCallStateGetter();
}
