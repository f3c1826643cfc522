/*
 * Tracks one call's state and keeps a headset in step with it in two directions. The softphone
 * calls the Set* methods, which drive the IDeviceCallController and then update State. Button
 * events raised by the controller become requests sent to the registered
 * ISoftphoneRequestDispatcher. The eventSource field records which side started the current
 * action: each device handler sets it to VoipSubsystem, and every real State change resets it to
 * SoftphoneApp. The state-changing methods and the handlers serialize on lockObject, and
 * controller events are subscribed in the constructor and dropped by SetCallEnded once the device
 * has gone idle.
 */
using LensControlService.Utilities;
using Microsoft.Extensions.Logging;
using System;
using static CallControl.CallControlProvider.ICallFactory;

namespace CallControl.CallControlProvider
{
	public class VoipCall : ICall
	{
		/// <summary>
		/// Device link for this call: its button events are handled here, and its state methods are
		/// what the Set* calls drive.
		/// </summary>
		private readonly IDeviceCallController controller;
		/// <summary>
		/// Receiver of requests built from device buttons; while it is null, each handler's request
		/// is dropped by the null-conditional call.
		/// </summary>
		private ISoftphoneRequestDispatcher? softphoneListener;
		private readonly ILogger<VoipCall> logger;

		/// <summary>
		/// Starts as Unknown, the enum's zero value, until the constructor sets Incoming or
		/// Outgoing, and is written only through the State setter so every change is logged and
		/// resets eventSource.
		/// </summary>
		private CallState callState;
		private CallState buddyCallState;
		/// <summary>
		/// Which side started the action in progress; SetCallAccepted and GetCallInfo use it to
		/// tell a device-driven action from a softphone one.
		/// </summary>
		private VoipCall.EventSource eventSource;
		/// <summary>
		/// Defaults to SingleCall, the enum's first member.
		/// </summary>
		private CallMode callMode;
		private readonly object lockObject = new();

		public Guid Id { get; }
		public string ContactName { get; }
		public DateTime StartTime { get; set; }
		public CallType Type { get; }
		public Guid PluginId { get; }

		/// <summary>
		/// State
		/// </summary>
		public CallState State
		{
			get => callState;
			private set
			{
				// Assigning the current value does nothing: no log line, and eventSource keeps its
				// value.
				if (value != callState)
				{
					if (logger.IsEnabled(LogLevel.Information))
						logger.LogInformation(DecorateLog($"VoipCall(): Call state changed: {callState} --> {value}."));

					callState = value;
					OnStateChanged();
				}
			}
		}

		private void OnStateChanged()
		{
			// A VoipSubsystem mark lasts only until the next transition. Example: a device Answer
			// sets VoipSubsystem, SetCallAccepted then takes its device branch and sets Active,
			// and this resets the source to SoftphoneApp.
			eventSource = EventSource.SoftphoneApp;
		}


		/// <summary>
		/// Indication that something's happened with the other call (on multiple call systems)
		/// </summary>
		/// Some devices will sometimes activate calls themselves. So we need to sync our incoming
		/// state. Other triggers here are likely when we make UnBusy on the device.
		public void OnBuddyCallStateChanged(Guid callId, CallState callState)
		{
			if (logger.IsEnabled(LogLevel.Information))
				logger.LogInformation("OnBuddyCallStateChanged {@callId}: CallState: {@callState}", callId, callState);

			// The buddy state is only stored; no transition or device command follows from it
			// here.
			this.buddyCallState = callState;
		}


		public void SetCallMode(CallMode callMode)
		{
			// Example: on a new call the mode is SingleCall, so SetCallMode(SingleCall) logs a
			// warning and changes nothing, while SetCallMode(MultiCall) is stored.
			if (this.callMode != callMode)
			{
				if (logger.IsEnabled(LogLevel.Information))
					logger.LogInformation("VoipCall(): Call mode changed: {@thisCallMode} ---> {@callMode}", this.callMode, callMode);

				this.callMode = callMode;
			}
			else if (logger.IsEnabled(LogLevel.Warning))
				logger.LogWarning("SetCallMode() : bad mode --> {@callMode}", callMode);
		}

		#region ICall methods

		public VoipCall(IDeviceCallController controller, Guid PluginId, Guid callId, string contactName, CallType callType, 
			ILogger<VoipCall> logger)
		{
			this.controller = controller;
			this.PluginId = PluginId;
			this.Id = callId;
			this.ContactName = contactName;
			this.StartTime = DateTime.UtcNow;
			this.Type = callType;
			this.eventSource = EventSource.SoftphoneApp;
			this.logger = logger;
			// Handlers are wired before the initial state is set, so a device button raised from
			// here on already reaches this call.
			RegisterControllerEvents();

			// State goes through its setter, so the first transition is logged as Unknown -->
			// Incoming or Outgoing. The logger and Id must already be assigned, because the setter
			// logs through DecorateLog.
			if (Type == CallType.IncomingCall)
			{
				State = CallState.Incoming;
				if (logger.IsEnabled(LogLevel.Information))
					logger.LogInformation(DecorateLog("VoipCall(): Incoming call created."));
			}
			else if (Type == CallType.OutgoingCall)
			{
				State = CallState.Outgoing;
				if (logger.IsEnabled(LogLevel.Information))
					logger.LogInformation(DecorateLog("VoipCall(): Outgoing call created."));
			}
			else if (logger.IsEnabled(LogLevel.Error))
				logger.LogError("VoipCall(): bad CallType");
		}

		/// <summary>
		/// Decorate with call Id and current thread id
		/// </summary>
		private string DecorateLog(string message) =>
			message + $" Call id: [{this.Id}]. Thread id: {System.Threading.Thread.CurrentThread.ManagedThreadId}";

		public void SetMute()
		{
			if (logger.IsEnabled(LogLevel.Error))
				logger.LogError(DecorateLog("SetMute(): Not implemented"));
		}

		public void SetUnmuted()
		{
			if (logger.IsEnabled(LogLevel.Error))
				logger.LogError(DecorateLog("SetUnmuted(): Not implemented"));
		}

		public void SetCallAccepted()
		{
			lock (lockObject)
			{
				if (logger.IsEnabled(LogLevel.Information))
					logger.LogInformation(DecorateLog($"SetCallAccepted(): CallState: {State}. EventSource: {eventSource}"));

				// Accepting an already active call is refused without touching the device, State
				// or eventSource.
				if (State == CallState.Active)
				{
					if (logger.IsEnabled(LogLevel.Error))
						logger.LogError("SetCallAccepted(): called for already active call.");
					return;
				}

				// Both branches set the device active, but they differ on failure. The softphone
				// branch returns and leaves State unchanged, while NotifyCallActive only logs its
				// exception, so a device-started accept still ends as Active.
				if (eventSource == EventSource.SoftphoneApp)
				{
					try
					{
						if (logger.IsEnabled(LogLevel.Information))
							logger.LogInformation("SetCallAccepted(): called by softphone GUI.");

						controller.Active();
					}
					catch (Exception ex)
					{
						if (logger.IsEnabled(LogLevel.Error))
							logger.LogError(DecorateLog("SetCallAccepted(): exception: " + ex.Message));
						return;
					}
				}
				else
				{
					if (logger.IsEnabled(LogLevel.Information))
						logger.LogInformation("SetCallAccepted(): called by device.");

					NotifyCallActive();
				}

				State = CallState.Active;
			}
		}


		public void SetCallActive()
		{
			lock (lockObject)
			{
				if (logger.IsEnabled(LogLevel.Information))
					logger.LogInformation(DecorateLog($"SetCallActive(): CallState: {State}. EventSource: {eventSource}."));

				if (State == CallState.Active)
				{
					if (logger.IsEnabled(LogLevel.Error))
						logger.LogError("SetCallActive(): called for already active call.");
					return;
				}
				try
				{
					// Unlike SetCallAccepted, this ignores eventSource and always drives the
					// device before changing State.
					controller.Active();
				}
				catch (Exception ex)
				{
					if (logger.IsEnabled(LogLevel.Error))
						logger.LogError(DecorateLog("SetCallActive(): exception: " + ex.Message));
					return;
				}
				State = CallState.Active;
			}
		}


		public void SetCallEnded()
		{
			lock (lockObject)
			{
				if (logger.IsEnabled(LogLevel.Information))
					logger.LogInformation(DecorateLog($"SetCallEnded(): CallId: {Id}, CallState: {State}. EventSource: {eventSource}."));

				// A second end is refused, so Idle is not sent again.
				if (State == CallState.Ended)
				{
					if (logger.IsEnabled(LogLevel.Error))
						logger.LogError("SetCallEnded(): called for already ended call.");
					return;
				}

				// Ending a call that is still ringing is only logged as a rejection; the device
				// steps that follow are the same.
				if (State == CallState.Incoming)
				{
					if (logger.IsEnabled(LogLevel.Information))
						logger.LogInformation(DecorateLog("SetCallEnded(): Call rejected."));
				}
				else
				{
					if (logger.IsEnabled(LogLevel.Information))
						logger.LogInformation(DecorateLog ("SetCallEnded(): Call ended."));
				}

				// If Idle throws, the method returns before unsubscribing, so the call keeps its
				// state and still receives device events.
				try
				{
					controller.Idle();
				}
				catch (Exception ex)
				{
					if (logger.IsEnabled(LogLevel.Error))
						logger.LogError(DecorateLog("SetCallEnded(): exception: " + ex.Message));
					return;
				}

				// Handlers are removed before State becomes Ended, so no later device button
				// reaches a finished call.
				UnregisterControllerEvents();

				State = CallState.Ended;
			}
		}

		public void SetCallHeld()
		{
			lock (lockObject)
			{
				logger.LogInformation("SetCallHeld(): CallId: {id}, CallState: {State}. EventSource: {eventSource}.", Id, State, eventSource);

				// Only a plain OnHold is skipped; from OnHoldOthersHeld the device is sent Held
				// again and State becomes OnHold.
				if (State == CallState.OnHold)
				{
					logger.LogInformation("SetCallHeld(): Ignored. CallId: {id}, CallState: {State}. EventSource: {eventSource}.", Id, State, eventSource);
					return;
				}

				try
				{
					controller.Held();
					// State changes only if Held did not throw.
					State = CallState.OnHold;
				}
				catch (Exception ex)
				{
					logger.LogError(ex, "SetCallHeld(): exception for call: {id}.", Id);
					return;
				}
			}
		}

		public void SetCallHeldOthersHeld()
		{
			lock (lockObject)
			{
				logger.LogInformation("SetCallHeldOthersHeld(): CallId: {id}, CallState: {State}. EventSource: {eventSource}.", Id, State, eventSource);

				// From a plain OnHold this sends Held again and moves to OnHoldOthersHeld.
				if (State == CallState.OnHoldOthersHeld)
				{
					logger.LogInformation("SetCallHeldOthersHeld(): Ignored. CallId: {id}, CallState: {State}. EventSource: {eventSource}.", Id, State, eventSource);
					return;
				}

				try
				{
					controller.Held();
					State = CallState.OnHoldOthersHeld;
				}
				catch (Exception ex)
				{
					logger.LogError(ex, "SetCallHeldOthersHeld(): exception for call: {id}.", Id);
					return;
				}
			}
		}

	
		/// <summary>
		/// Return to held state after conference call
		/// </summary>
		public void SetCallUnHeld()
		{
			lock (lockObject)
			{
				// Only a plain OnHold resumes here; OnHoldOthersHeld and all other states are left
				// as they are.
				if (State != CallState.OnHold)
				{
					if (logger.IsEnabled(LogLevel.Information))
						logger.LogInformation(DecorateLog($"SetCallUnHeld(): Ignored. CallState: {State}. EventSource: {eventSource}."));
					return;
				}

				if (logger.IsEnabled(LogLevel.Information))
					logger.LogInformation(DecorateLog($"SetCallUnHeld(): CallState: {State}. EventSource: {eventSource}."));

				try
				{
					controller.Active();
				}
				catch (Exception ex)
				{
					if (logger.IsEnabled(LogLevel.Error))
						logger.LogError(DecorateLog("SetCallUnHeld(): exception: " + ex.Message));
					return;
				}
				State = CallState.Active;
			}
		}

		public void SyncDeviceState()
		{
			lock (lockObject)
			{
				if (logger.IsEnabled(LogLevel.Information))
					logger.LogInformation("SyncDeviceState(): Syncing device state to CallState: {state}. CallId: {callId}.", State, this.Id);
				try
				{
					// Pushes the current State to the device as it is; a failure is only logged
					// and State is not changed.
					controller.MakeTransitionToState(State);
				}
				catch (Exception ex)
				{
					if (logger.IsEnabled(LogLevel.Error))
						logger.LogError(DecorateLog("SyncDeviceState(): exception: " + ex.Message));
				}
			}
		}

		public void RegisterSoftphoneRequestListener(ISoftphoneRequestDispatcher listener)
		{
			lock (lockObject)
			{
				// Holds a single listener, so registering replaces any earlier one.
				this.softphoneListener = listener;
			}
		}

		public void UnregisterSoftphoneRequestListener(ISoftphoneRequestDispatcher listener)
		{
			lock (lockObject)
			{
				// Clears the listener whatever argument is passed.
				this.softphoneListener = null;
			}
		}

		#endregion

		#region Instrument events
		private void OnVoipAnswerRequestedEvent()
		{
			lock (lockObject)
			{
				if (logger.IsEnabled(LogLevel.Information))
					logger.LogInformation(DecorateLog($"OnVoipAnswerRequestedEvent(): CallState: {State}."));

				// A device Answer is forwarded only while ringing. If the call is already Active,
				// the device is set active again to match, and other states are logged as errors
				// with nothing sent.
				if (State == CallState.Incoming || State == CallState.ActiveAndIncoming)
				{
					// Marks the device as the source, so a later SetCallAccepted takes its device
					// branch.
					this.eventSource = EventSource.VoipSubsystem;
					softphoneListener?.SendAnswerCallRequest(PluginId, this.Id);
				}
				else if (State == CallState.Active)
				{
					NotifyCallActive();
				}
				else
				{
					if (logger.IsEnabled(LogLevel.Error))
						logger.LogError(DecorateLog($"OnVoipAnswerRequestedEvent(): invalid state: {State}"));
				}
			}
		}

		private void OnVoipEndRequestedEvent()
		{
			lock (lockObject)
			{
				logger.LogInformation("OnVoipEndRequestedEvent(): CallId: {Id}, CallState: {State}.", Id, State);
				// End is forwarded in any state without changing State; the call becomes Ended
				// only through SetCallEnded.
				this.eventSource = EventSource.VoipSubsystem;
				softphoneListener?.SendEndCallRequest(PluginId, this.Id);
			}
		}

		private void OnVoipRejectRequestedEvent()
		{
			lock (lockObject)
			{
				if (logger.IsEnabled(LogLevel.Information))
					logger.LogInformation(DecorateLog($"OnVoipRejectRequestedEvent(): CallState: {State}."));

				// Like End, Reject is forwarded in any state and leaves State as it is.
				this.eventSource = EventSource.VoipSubsystem;
				softphoneListener?.SendRejectCallRequest(PluginId, this.Id);
			}
		}

		private void OnVoipHoldRequestedEvent()
		{
			logger.LogInformation("OnVoipHoldRequestedEvent(): CallState: {State}, CallId: {callId}.", State, Id);
			lock (lockObject)
			{
				// The source is marked VoipSubsystem even when the request below is then ignored
				// or logged as invalid.
				this.eventSource = EventSource.VoipSubsystem;

				if (State == CallState.Active || State == CallState.ActiveOthersHeld)
				{
					logger.LogInformation("OnVoipHoldRequestedEvent(): Sending HOLD request.");
					softphoneListener?.SendHoldCallRequest(PluginId, this.Id);
				}
				else if (State == CallState.ActiveAndIncoming)
				{
					// With a second call ringing, the hold button is forwarded as a flash request
					// instead of a hold.
					logger.LogInformation("OnVoipHoldRequestedEvent(): Sending FLASH request.");
					softphoneListener?.SendFlashRequest(PluginId, this.Id);
				}
				else if (State == CallState.OnHold || State == CallState.OnHoldOthersHeld)
				{
					logger.LogInformation("OnVoipHoldRequestedEvent(): Ignored, call already held. CallId: {id}, CallState: {State}.", Id, State);
					return;
				}
				else
					logger.LogError("OnVoipHoldRequestedEvent(): Invalid state: {State} for call: {id}.", State, Id);
			}
		}

		private void OnVoipResumeRequestedEvent()
		{
			lock (lockObject)
			{
				logger.LogInformation("OnVoipResumeRequestedEvent(): CallState: {State}, {CallId}.", State, Id);
				
				this.eventSource = EventSource.VoipSubsystem;
				try
				{
					// Unlike the other handlers, resume updates the device and State first and
					// only then asks the softphone; if Active throws, nothing is sent.
					controller.Active();
					State = CallState.Active;
				}
				catch (Exception ex)
				{
					if (logger.IsEnabled(LogLevel.Error))
						logger.LogError(ex, DecorateLog("OnVoipResumeRequestedEvent(): exception."));
					return;
				}
				// If State changed above, the setter has already reset eventSource to SoftphoneApp
				// by the time this request goes out.
				softphoneListener?.SendResumeCallRequest(PluginId, this.Id);
			}
		}

		private void OnVoipFlashRequestedEvent()
		{
			lock (lockObject)
			{
				if (logger.IsEnabled(LogLevel.Information))
					logger.LogInformation(DecorateLog($"OnVoipFlashRequestedEvent(): CallState: {State}."));
				
				this.eventSource = EventSource.VoipSubsystem;
				// Forwarded in any state, with no state check.
				softphoneListener?.SendFlashRequest(PluginId, this.Id);
			}
		}

		private void OnVoipMuteRequestedEvent()
		{
			lock (lockObject)
			{
				if (logger.IsEnabled(LogLevel.Information))
					logger.LogInformation(DecorateLog($"OnVoipMuteRequestedEvent(): CallState: {State}."));

				this.eventSource = EventSource.VoipSubsystem;
				// Mute requests carry the plugin id and a flag, not this call's id.
				softphoneListener?.SendSetMuteRequest(PluginId, true);
			}
		}

		private void OnVoipUnmuteRequestedEvent()
		{
			lock (lockObject)
			{
				if (logger.IsEnabled(LogLevel.Information))
					logger.LogInformation(DecorateLog($"OnVoipUnmuteRequestedEvent(): CallState: {State}."));
				
				this.eventSource = EventSource.VoipSubsystem;
				softphoneListener?.SendSetMuteRequest(PluginId, false);
			}
		}

		#endregion

		#region Internal instrument methods

		/// <summary>
		/// Common call active code
		/// </summary>
		public void NotifyCallActive()
		{
			// Sets the device active without taking lockObject or touching State. Exceptions are
			// logged and swallowed, so callers cannot tell that it failed.
			try
			{
				if (logger.IsEnabled(LogLevel.Information))
					logger.LogInformation(DecorateLog($"NotifyCallActive(): called. CallState: {State}."));

				controller.Active();
			}
			catch (Exception ex)
			{
				if (logger.IsEnabled(LogLevel.Error))
					logger.LogError(DecorateLog("NotifyCallActive(): exception: " + ex.Message));
			}
		}

		#endregion

		public CallInfo GetCallInfo()
		{
			// Built fresh from current fields on each call. DurationMilliseconds is the time since
			// StartTime, truncated: a call started 2.5 s ago gives 2500. UserAction reports
			// DeviceEvent only while eventSource is still VoipSubsystem, so any state change since
			// the last device request reports SoftphoneUI. Any Type other than IncomingCall
			// reports Outgoing.
			return new CallInfo()
			{
				PluginGuid = this.PluginId,
				Id = this.Id.ToString(),
				Direction = Type == CallType.IncomingCall ? LensControlService.Utilities.CallDirection.Incoming
						: LensControlService.Utilities.CallDirection.Outgoing,
				DurationMilliseconds = (int)(DateTime.UtcNow - StartTime).TotalMilliseconds,
				LineType = CallLineType.PSTN,
				Type = "Call",
				UserAction = eventSource == EventSource.VoipSubsystem ? CallUserAction.DeviceEvent : CallUserAction.SoftphoneUI
			};
		}

		public void SetCallIncoming()
		{
			lock (lockObject)
			{
				if (logger.IsEnabled(LogLevel.Information))
					logger.LogInformation(DecorateLog($"SetCallIncoming(): CallState: {State}. EventSource: {eventSource}."));
				try
				{
					// Sets the device ringing and moves to Incoming from any state, without
					// checking the current one.
					controller.Incoming();
				}
				catch (Exception ex)
				{
					if (logger.IsEnabled(LogLevel.Error))
						logger.LogError(DecorateLog("SetCallIncoming(): exception: " + ex.Message));
					return;
				}
				State = CallState.Incoming;
			}
		}

		public void SetCallActiveAndRinging()
		{
			lock (lockObject)
			{
				logger.LogInformation("SetCallActiveAndRinging(): CallId: {callId}, CallState: {callState}. EventSource: {eventSource}.", Id, State, eventSource);
				try
				{
					// Applied from any state; if the device call throws, State stays as it was.
					controller.ActiveAndIncoming();
				}
				catch (Exception ex)
				{
					logger.LogError(ex, "SetCallIncoming(): Unexpected error occurred.");
					return;
				}
				State = CallState.ActiveAndIncoming;
			}
		}

		public void SetCallActiveOthersHeld()
		{
			lock (lockObject)
			{
				logger.LogInformation("SetCallActiveAndHeld(): CallId: {callId}, CallState: {callState}. EventSource: {eventSource}.", Id, State, eventSource);
				try
				{
					// Applied from any state; if the device call throws, State stays as it was.
					controller.ActiveAndHeld();
				}
				catch (Exception ex)
				{
					logger.LogError(ex, "SetCallActiveAndHeld(): Unexpected error occurred.");
					return;
				}
				State = CallState.ActiveOthersHeld;
			}
		}

		public void RegisterControllerEvents()
		{
			// Calling this again adds each handler a second time, so one button would then run its
			// handler twice.
			controller.Answer += OnVoipAnswerRequestedEvent;
			controller.Terminate += OnVoipEndRequestedEvent;
			controller.Hold += OnVoipHoldRequestedEvent;
			controller.Reject += OnVoipRejectRequestedEvent;
			controller.Resume += OnVoipResumeRequestedEvent;
			controller.Flash += OnVoipFlashRequestedEvent;
			controller.Mute += OnVoipMuteRequestedEvent;
			controller.Unmute += OnVoipUnmuteRequestedEvent;
		}

		public void UnregisterControllerEvents()
		{
			// Each -= removes one subscription of that handler and does nothing for a handler that
			// is not subscribed.
			controller.Answer -= OnVoipAnswerRequestedEvent;
			controller.Terminate -= OnVoipEndRequestedEvent;
			controller.Hold -= OnVoipHoldRequestedEvent;
			controller.Reject -= OnVoipRejectRequestedEvent;
			controller.Resume -= OnVoipResumeRequestedEvent;
			controller.Flash -= OnVoipFlashRequestedEvent;
			controller.Mute -= OnVoipMuteRequestedEvent;
			controller.Unmute -= OnVoipUnmuteRequestedEvent;
		}

		/// <summary>
		/// SoftphoneApp is the starting value and the value restored on every State change; the
		/// device event handlers set VoipSubsystem.
		/// </summary>
		private enum EventSource
		{
			SoftphoneApp = 0,
			VoipSubsystem = 1
		}

	}
}
