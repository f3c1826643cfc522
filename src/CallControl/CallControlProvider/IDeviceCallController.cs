using CallControlSDK;
using System;

namespace CallControl.CallControlProvider
{
	/// <summary>
	/// Interface required by the lower level device call controller (USB or Bluetooth)
	/// </summary>
	public interface IDeviceCallController : IDisposable
	{
		/// <summary>
		/// The events here are nullable, so code raising them must cope with no subscribers.
		/// </summary>
		event Action<InternalEvent>? InternalEventReceived;
		void SendInternalCommand(InternalCommand command);

		#region Instrument requests

		/// <summary>
		/// Instrument requests are raised by the device and carry no data; the handler decides what
		/// each means.
		/// </summary>
		event Action? Answer;
		event Action? Terminate;
		event Action? Reject;
		event Action? Hold;
		event Action? Resume;
		event Action? Redial;
		event Action? Flash;
		event Action? Mute;
		event Action? Unmute;

		#endregion

		#region Device communication

		/// <summary>
		/// These methods push a state to the device rather than report one.
		/// </summary>
		void Idle();
		void Incoming();
		void Outgoing();
		void Active();
		void ActiveAndIncoming();
		void ActiveAndHeld();
		void Held();

		/// <summary>
		/// Should be Muted (device) when this is called, but May 2019 refactor
		/// was to make it immediate outgoing requests for now. May 2019 refactor - make the code work initially.
		/// </summary>
		void Muted();
		void Unmuted();

		/// <summary>
		/// Normally driven by an outgoing request to the device
		/// </summary>
		/// <param name="state"></param>
		void MakeTransitionToState(CallState state);

		#endregion
	}
}
