using System;

namespace CallControl.CallControlProvider
{
	/// <summary>
	/// Type of call
	/// </summary>
	public enum CallType
	{
		/// <summary>
		/// IncomingCall is the default (0) for an unset CallType.
		/// </summary>
		IncomingCall,
		OutgoingCall
	}

	/// <summary>
	/// Media of the call
	/// </summary>
	public enum CallMedia
	{
		/// <summary>
		/// None is the first member and so the default (0) for an unset CallMedia.
		/// </summary>
		None,
		Audio,
		Video
	}

	/// <summary>
	/// State of the call
	/// </summary>
	public enum CallState
	{
		/// <summary>
		/// Unknown is the first member, so it is the value (0) of any CallState that was never
		/// assigned.
		/// </summary>
		Unknown,

		/// <summary>
		///  SoftPhone and SoftHandset
		/// </summary>
		Ended,

		/// <summary>
		/// SoftPhone and SoftHandset. 
		/// </summary>
		OnHold,

		/// <summary>
		/// SoftPhone only - conference call
		/// </summary>
		OnHoldOthersHeld,

		/// <summary>
		/// SoftPhone and SoftHandset.
		/// </summary>
		Active,

		/// <summary>
		/// SoftPhone and SoftHandset.
		/// </summary>
		Incoming,

		/// <summary>
		/// SoftPhone and SoftHandset.
		/// </summary>
		ActiveAndIncoming,

		/// <summary>
		/// SoftPhone only - conference call
		/// </summary>
		ActiveOthersHeld,

		/// <summary>
		/// SoftPhone and SoftHandset.
		/// </summary>
		Outgoing,
	}

	/// <summary>
	/// Possible mode for headsets that can handle multiple calls at once
	/// </summary>
	/// <see cref="../../../docs/Plantronics_Device_States.md"/>
	public enum CallMode
	{
		/// <summary>
		/// SingleCall is the first member and so the default (0) for an unset CallMode.
		/// </summary>
		SingleCall,
		MultiCall
	}

	/// <summary>
	/// <see cref="CallControl.Messages.Commands.Responses.RejectCallResponse"/>
	/// </summary>
	public enum CallRejectReason
	{
		/// <summary>
		/// The values are set explicitly, so reordering these members does not change the number
		/// each reason maps to.
		/// </summary>
		UserIgnored = 0,
		TimedOut = 1,
		OtherIncomingCall = 2,
		EmergencyCallExists = 3,
		InvalidCallState = 4
	}

	public enum EventType
	{
		Call
	}

	/// <summary>
	/// Interface for Audio Media Call in USB Telephony Device HID Class.
	/// For telephony call control function it is a compilation of inputs and outputs.
	/// Call-control outputs produce signals which are used to set the state of constant and momentary controls on telephone devices.
	/// Call control inputs are information about the state of constant and momentary controls on a telephone set.
	/// </summary>
	public interface ICall
	{
		CallType Type { get; }
		CallState State { get; }

		Guid Id { get; }
		string ContactName { get; }
		/// <summary>
		/// StartTime is the only member callers can set through this interface; the rest are
		/// read-only.
		/// </summary>
		DateTime StartTime { get; set; }
		Guid PluginId { get; }

		/// <summary>
		/// Mode
		/// </summary>
		void SetCallMode(CallMode callMode);

		/// <summary>
		/// Called device / device survey
		/// </summary>
		/// List of all calls will give the Call State for diagnostics purses
		CallInfo GetCallInfo();

		/// <summary>
		/// Buddy call state has changed.
		/// </summary>
		/// <param name="callId"></param>
		/// <param name="callState"></param>
		void OnBuddyCallStateChanged(Guid callId, CallState callState);

		/// <summary>
		/// Accept call event.
		/// </summary>
		void SetCallAccepted();

		/// <summary>
		/// Incoming call event
		/// </summary>
		void SetCallIncoming();

		/// <summary>
		/// Active and ringing call event.
		/// </summary>
		void SetCallActiveAndRinging();

		/// <summary>
		/// Active held others call event
		/// </summary>
		void SetCallActiveOthersHeld(	);

		/// <summary>
		/// Active call event.
		/// </summary>
		void SetCallActive();

		/// <summary>
		/// Call ended event
		/// </summary>
		void SetCallEnded();

		/// <summary>
		/// Call held event.
		/// </summary>
		void SetCallHeld();

		/// <summary>
		/// Held others event
		/// </summary>
		void SetCallHeldOthersHeld();

		/// <summary>
		/// Call unheld event.
		/// </summary>
		void SetCallUnHeld();

		/// <summary>
		/// Set the device state to the state of the call when connecting
		/// </summary>
		void SyncDeviceState();

		/// <summary>
		/// Register software request listener.
		/// </summary>
		/// <param name="listener"></param>
		void RegisterSoftphoneRequestListener(ISoftphoneRequestDispatcher listener);

		/// <summary>
		/// Unregister software request listener.
		/// </summary>
		/// <param name="listener"></param>
		void UnregisterSoftphoneRequestListener(ISoftphoneRequestDispatcher listener);

		/// <summary>
		/// Paired with UnregisterControllerEvents below.
		/// </summary>
		void RegisterControllerEvents();
		void UnregisterControllerEvents();
	}
}
