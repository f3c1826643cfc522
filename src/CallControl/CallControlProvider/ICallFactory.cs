/*
 * Declares how calls are built: an incoming call also takes a contact number, image, details and
 * ringtone, an outgoing call only a name, and both bind to a device controller.
 */
using LensControlService.Utilities;
using System;

namespace CallControl.CallControlProvider
{
	/// <summary>
	/// Factory to create Soft wrapper instances
	/// </summary>
	public interface ICallFactory
	{
		public enum FactoryType {
		  Usb,
		  Bluetooth
		}
		
		ICall CreateIncomingCall(IDeviceCallController controller, Guid pluginId, Guid callId, string contactName, string contactNumber,
			Uri contactImage, string callDetails, Uri ringtone);

		ICall CreateOutgoingCall(IDeviceCallController controller, Guid pluginId, Guid callId, string contactName);
	}
}
