/*
 * Bridges a call-control provider to the Windows VoIP call coordinator. Each call created here
 * gets a system VoipPhoneCall, and the controller tracks at most two of them: the current call,
 * and the call that was current before it, kept as context. The system's answer, end, hold, reject
 * and resume requests update this state under one lock and then raise the matching Action event.
 * Provider-side methods such as Active, Held, Idle and MakeTransitionToState push state the other
 * way. The microphone controller is opened when the first call appears and closed when no call
 * remains.
 */
namespace CallControlProvider.CallControllers
{
    using System;
    using System.Threading.Tasks;
    using CallControl.CallControlProvider;
    using CallControl.Plugins;
    using CallControlSDK;
    using Microsoft.Extensions.Logging;
    using Windows.ApplicationModel.Calls;
    using Windows.Foundation.Collections;
    using ProviderCallState = CallControl.CallControlProvider.CallState;
    
    internal class BluetoothDeviceCallController : IDeviceCallController, IDisposable
    {
        // VoIP access
        private readonly ILoggerFactory loggerFactory;
        private readonly ILogger logger;
        private readonly VoipCallCoordinator voipCallCoordinator;
        private readonly IMicrophoneController microphoneController;
        /// <summary>
        /// Guards deviceControl and contextDeviceControl. Handlers release it before raising their
        /// event, so subscribers can call back into the lock-taking methods. Nested calls such as
        /// Active into MakeTransitionToState into Idle re-enter it on the same thread, which
        /// Monitor locks allow.
        /// </summary>
        private readonly object syncLock = new();
        /// <summary>
        /// The call that every state change applies to. Null means no system call is live, and then
        /// the microphone is closed or about to be closed.
        /// </summary>
        private DeviceControl? deviceControl = null;
        /// <summary>
        /// The previously current call, kept when a newer call is set up. It is restored if the
        /// newer call is rejected or ended, and dropped once the newer call is answered or made
        /// active or held.
        /// </summary>
        private DeviceControl? contextDeviceControl = null;
       
        #region IDeviceCallController

        /// <summary>
        /// Answer, Terminate, Reject, Hold and Resume are raised by the handlers below only after
        /// the state update succeeds; a handler that returns early raises nothing.
        /// </summary>
        public event Action? Answer;
        public event Action? Terminate;
        public event Action? Reject;
        public event Action? Hold;
        public event Action? Resume;
        public event Action? Redial;
        public event Action? Flash;
        public event Action? Mute;
        public event Action? Unmute;
        public event Action<InternalEvent>? InternalEventReceived;

        /// <summary>
        /// Passed as the service name of every call requested from the coordinator, including
        /// recreated controls.
        /// </summary>
        private static string callServiceName = "Contoso Call Control Service";

        //Not used, Present for future use
        public void SendInternalCommand(InternalCommand command)
        {
        }
        #endregion // IDeviceCallController
        
        /// <summary>
        /// Uses a media-capture microphone controller with its own logger; the internal overload
        /// lets any IMicrophoneController be supplied instead.
        /// </summary>
        public BluetoothDeviceCallController(ILoggerFactory loggerFactory)
            : this(loggerFactory, new MediaCaptureMicrophoneController(loggerFactory.CreateLogger<MediaCaptureMicrophoneController>()))
        { }

        internal BluetoothDeviceCallController(ILoggerFactory loggerFactory, IMicrophoneController microphoneController)
        {
            this.loggerFactory = loggerFactory;
            this.logger = loggerFactory.CreateLogger<BluetoothDeviceCallController>();
            // Every system call in this class is requested through this single coordinator
            // instance.
            this.voipCallCoordinator = VoipCallCoordinator.GetDefault();
            this.microphoneController = microphoneController;
        }
        

        /// <summary>
        /// Only disconnects and disposes the microphone controller; calls still held in
        /// deviceControl or contextDeviceControl are not ended here.
        /// </summary>
        public void Dispose()
        {
            DisconnectController();
            microphoneController?.Dispose();
            //There is no Dispose method for VoipCallCoordinator
        }
        
        /// <summary>
        /// The system call is requested before the VoipCall is returned, so the caller never holds
        /// a call without a matching device control.
        /// </summary>
        public VoipCall CreateVoipCall(Guid pluginId, Guid callId, CallType type)
        {
            var voipCall = new VoipCall(this, pluginId, callId, type.ToString(), type, loggerFactory.CreateLogger<VoipCall>());
            SetupDeviceControlForCall(voipCall);
            return voipCall;
        }

        /// <summary>
        /// Must run under syncLock because it rotates both fields. Example: with A current and no
        /// context, setting up B makes A the context and B current; setting up C then ends A, makes
        /// B the context and C current, so at most two system calls are kept.
        /// </summary>
        private void SetupDeviceControlForCall(VoipCall call)
        {
            lock (syncLock)
            {
                VoipPhoneCall voipPhoneCall;
                if (call.Type == CallType.IncomingCall)
                {       
                    // The call Id string serves as context, contact name and number, so
                    // GetCallContext later logs the Id; the system rings for at most 60 seconds.
                    voipPhoneCall = voipCallCoordinator.RequestNewIncomingCall(call.Id.ToString(), call.Id.ToString(), call.Id.ToString(), null, callServiceName, null,
                                                    "Incoming Call", null, VoipPhoneCallMedia.Audio, TimeSpan.FromSeconds(60));
                }
                else
                {
                    voipPhoneCall = voipCallCoordinator.RequestNewOutgoingCall(call.Id.ToString(), call.Id.ToString(), callServiceName, VoipPhoneCallMedia.Audio);
                }

                // Handlers are hooked before the fields change, so the new call can drive the
                // controller as soon as it becomes current.
                RegisterDeviceControlEvents(voipPhoneCall);
                // Ends the older context first; otherwise it would be overwritten below while its
                // events were still hooked.
                DiscardDeviceControlContext();

                if (deviceControl != null)
                {
                    contextDeviceControl = deviceControl;
                }
                else
                {
                    // Opened only when no call was current, pairing with the Close calls made when
                    // the last call goes away.
                    microphoneController.Open();
                }
                deviceControl = new DeviceControl(voipPhoneCall);
                // The new control starts as Ringing or Outgoing rather than Idle, which
                // MakeTransitionToState checks to decide whether to replace it.
                deviceControl.deviceState = call.Type == CallType.IncomingCall ? CallState.Ringing : CallState.Outgoing;
            }
        }

        /// <summary>
        /// Must hook exactly the handlers that UnregisterDeviceControlEvents unhooks, so that a
        /// dropped call leaves no handler behind.
        /// </summary>
        private void RegisterDeviceControlEvents(VoipPhoneCall deviceControl)
        {
            deviceControl.AnswerRequested += OnAnswerRequested;
            deviceControl.EndRequested += OnEndRequested;
            deviceControl.HoldRequested += OnHoldRequested;
            deviceControl.RejectRequested += OnRejectRequested;
            deviceControl.ResumeRequested += OnResumeRequested;
        }

        private void UnregisterDeviceControlEvents(VoipPhoneCall deviceControl)
        {
            deviceControl.AnswerRequested -= OnAnswerRequested;
            deviceControl.EndRequested -= OnEndRequested;
            deviceControl.HoldRequested -= OnHoldRequested;
            deviceControl.RejectRequested -= OnRejectRequested;
            deviceControl.ResumeRequested -= OnResumeRequested;
        }

        /// <summary>
        /// Caller must hold syncLock. Events are unhooked before ending the call, so the discarded
        /// call no longer reaches the handlers; a failure to end it is logged and the context is
        /// cleared anyway.
        /// </summary>
        private void DiscardDeviceControlContext()
        {
            if (contextDeviceControl != null)
            {
                logger.LogInformation("Discarding device control context: {0}.", contextDeviceControl.GetCallContext());
                UnregisterDeviceControlEvents(contextDeviceControl.control);
                try
                {
                    contextDeviceControl.NotifyCallEnded();
                }
                catch (Exception)
                {
                    // Ignoring if VoipCall is already ended.
                    logger.LogInformation("Unclean discarding of context control.");
                }
                contextDeviceControl = null;
            }
        }

        /// <summary>
        /// Confirms the answer to the system before touching local state. Answering the newer call
        /// makes the previous one obsolete, so the context is ended here; with no current control,
        /// Answer is not raised.
        /// </summary>
        private void OnAnswerRequested(VoipPhoneCall sender, CallAnswerEventArgs args)
        {
            lock (syncLock)
            {
                logger.LogInformation("OnAnswerRequested for {0}.", sender.ContactName);
                sender.NotifyCallActive();
                // all UWP plugins must wait here otherwise the calls don't come up.
                // Speech SDK can add configurable delays in the signaler.cs
                Task.Delay(300).Wait();
                if (deviceControl == null)
                {
                    logger.LogError("OnAnswerRequested - No device control available to answer the call.");
                    return;
                }
                logger.LogInformation("OnAnswerRequested control state {0}.", deviceControl.deviceState);
                deviceControl.deviceState = CallState.Active;

                if (contextDeviceControl != null)
                {
                    logger.LogInformation("OnAnswerRequested - Call answered. Discard device control context.");
                    DiscardDeviceControlContext();
                }
            }
            Answer?.Invoke();
        }

        /// <summary>
        /// Two valid layouts. With a context, the rejected newer call is dropped and the previous
        /// call becomes current again, keeping the microphone open. With only a current call, the
        /// microphone is closed and the controller goes empty. With no current control, only an
        /// error is logged and Reject is not raised.
        /// </summary>
        private void OnRejectRequested(VoipPhoneCall sender, CallRejectEventArgs args)
        {
            lock (syncLock)
            {
                logger.LogInformation("OnRejectRequested for {0}.", sender.ContactName);
                sender.NotifyCallEnded();
                Task.Delay(300).Wait();
                if (contextDeviceControl != null && deviceControl != null)
                {
                    logger.LogInformation("OnRejectRequested - Call rejected: {0}.", deviceControl.GetCallContext());
                    deviceControl.deviceState = CallState.Idle;
                    // The system was already told the call ended through sender, so only the
                    // handlers are removed here.
                    UnregisterDeviceControlEvents(deviceControl.control);
                            
                    deviceControl = contextDeviceControl;
                    contextDeviceControl = null;
                }
                else if (deviceControl != null && contextDeviceControl == null)
                {
                    microphoneController.Close();
                    logger.LogInformation("OnRejectRequested - Ending call: {0}.", deviceControl.GetCallContext());
                    deviceControl.deviceState = CallState.Idle;
                    UnregisterDeviceControlEvents(deviceControl.control);
                    deviceControl = null;
                }
                else
                {
                    logger.LogError("OnRejectRequested - Device control in invalid state: {0}-{1}.",
                        deviceControl != null, contextDeviceControl != null);
                    return;
                }
            }
            Reject?.Invoke();
        }
        
        /// <summary>
        /// Uses reference equality on the sender to tell which of two live calls ended. Example: A
        /// as context and B current; ending B restores A as current, while ending A just drops the
        /// context and keeps B. If neither matches, only an error is logged and Terminate is still
        /// raised.
        /// </summary>
        private void OnEndRequested(VoipPhoneCall sender, CallStateChangeEventArgs args)
        {
            lock (syncLock)
            {
                logger.LogInformation("OnEndRequested for {0}.", sender.ContactName);
                sender.NotifyCallEnded();
                Task.Delay(300).Wait();
                if (contextDeviceControl != null && deviceControl != null)
                {
                    logger.LogWarning("OnEndRequested - Both control and context are active: {0}, {1}.",
                        deviceControl.GetCallContext(), contextDeviceControl.GetCallContext());
                    if (sender == deviceControl.control)
                    {
                        logger.LogInformation("OnEndRequested - Ending latest call: {0}.", deviceControl.GetCallContext());
                        deviceControl.deviceState = CallState.Idle;
                        UnregisterDeviceControlEvents(deviceControl.control);
                          
                        deviceControl = contextDeviceControl;
                        contextDeviceControl = null;         
                    }
                    else if (sender == contextDeviceControl.control)
                    {
                        logger.LogInformation("OnEndRequested - Ending previous call: {0}.", contextDeviceControl.GetCallContext());
                        DiscardDeviceControlContext();
                    }
                    else
                    {
                        // should not happen
                        logger.LogError("OnEndRequested - Sender doesn't match any of the controls.");
                    }
                }
                else if (deviceControl != null && contextDeviceControl == null)
                {
                    // The only call is ending, so the microphone is released together with the
                    // control.
                    microphoneController.Close();
                    logger.LogInformation("OnEndRequested - Ending call: {0}.", deviceControl.GetCallContext());
                    deviceControl.deviceState = CallState.Idle;
                    UnregisterDeviceControlEvents(deviceControl.control);
                    deviceControl = null;
                }
                else
                {
                    logger.LogError("OnEndRequested - Device control in invalid state: {0}-{1}.",
                        deviceControl != null, contextDeviceControl != null);
                    return ;
                }
            }
            Terminate?.Invoke();
        }

        /// <summary>
        /// While a context call exists, a hold request is treated as the system holding the other
        /// call automatically, so neither local state nor Hold is changed.
        /// </summary>
        private void OnHoldRequested(VoipPhoneCall sender, CallStateChangeEventArgs args)
        {
            lock (syncLock)
            {
                logger.LogInformation("OnHoldRequested for {0}.", sender.ContactName);
                sender.NotifyCallHeld();
                Task.Delay(300).Wait();
                if (deviceControl == null)
                {
                    logger.LogError("OnHoldRequested - No device control available to hold the call.");
                    return;
                }
                if (contextDeviceControl != null)
                {
                    logger.LogInformation("OnHoldRequested - Ignoring VoipCall auto hold.");
                    return;
                }
                deviceControl.deviceState = CallState.Held;
            }
            Hold?.Invoke();
        }

        /// <summary>
        /// Resume always marks the current control Active, even when the sender is the context
        /// call, and then raises Resume.
        /// </summary>
        private void OnResumeRequested(VoipPhoneCall sender, CallStateChangeEventArgs args)
        {
            lock (syncLock)
            {
                logger.LogInformation("OnResumeRequested for {0}.", sender.ContactName);
                sender.NotifyCallActive();
                Task.Delay(300).Wait();
                if (deviceControl == null)
                {
                    logger.LogError("OnResumeRequested - No device control available to resume the call.");
                    return;
                }
                deviceControl.deviceState = CallState.Active;
            }
            logger.LogInformation("OnResumeRequested: Notifying VoipCall resume.");
            Resume?.Invoke();
        }

        /// <summary>
        /// Making the call active drops any previous context call. The transition is skipped when
        /// the control already records Active, so repeated calls do not re-notify the system.
        /// </summary>
        public void Active()
        {
            lock (syncLock)
            {
                if (deviceControl == null)
                {
                    logger.LogError("Active() - No device control available to make active.");
                    return ;
                }
                DiscardDeviceControlContext();
                logger.LogInformation("Active() - Current state: {1}.", deviceControl.deviceState);
                if (deviceControl.deviceState != CallState.Active)
                {
                    MakeTransitionToState(ProviderCallState.Active);
                }
            }
        }

        /// <summary>
        /// Treated the same as Active: only the current call is kept and made active, since just
        /// one live system call is carried forward.
        /// </summary>
        public void ActiveAndHeld()
        {
            lock (syncLock)
            {
                if (deviceControl == null)
                {
                    logger.LogError("ActiveAndHeld() - No device control available to make ActiveAndHeld.");
                    return ;
                }
                DiscardDeviceControlContext();
                logger.LogInformation("ActiveAndHeld() - Current state: {0}.", deviceControl.deviceState);
                if (deviceControl.deviceState != CallState.Active)
                {
                    MakeTransitionToState(ProviderCallState.Active);
                }
            }
        }

        /// <summary>
        /// Only logs; the current and context calls stay as they are.
        /// </summary>
        public void ActiveAndIncoming()
        {
            lock (syncLock)
            {
                if (deviceControl == null)
                {
                    logger.LogError("ActiveAndIncoming() - No device control available to make ActiveAndIncoming.");
                    return ;
                }
                logger.LogInformation("ActiveAndIncoming() - Current state: {0}.", deviceControl.deviceState);
                // Do nothing since our plugin doesn't have call waiting back and forth.
            }
        }

        /// <summary>
        /// Drops the context first so only the current call is held. The transition is skipped when
        /// it is already Held.
        /// </summary>
        public void Held()
        {
            lock (syncLock)
            {
                if (deviceControl == null)
                {
                    logger.LogError("Held() - No device control available to make held.");
                    return ;
                }
                DiscardDeviceControlContext();
                logger.LogInformation("Held() - Current state: {0}.", deviceControl.deviceState);
                if (deviceControl.deviceState != CallState.Held)
                {
                    MakeTransitionToState(ProviderCallState.OnHold);
                }
            }
        }

        /// <summary>
        /// Ends the current call and falls back to the context call if one exists. Example: A as
        /// context and B current; Idle ends B, makes A current and keeps the microphone open. A
        /// second Idle then ends A and closes the microphone.
        /// </summary>
        public void Idle()
        {
            lock (syncLock)
            {
                if (deviceControl == null)
                {
                    logger.LogInformation("Idle() - Device already Idle.");
                    return ;
                }
                logger.LogInformation("Idle() - Current state: {0}.", deviceControl.deviceState);
                if (deviceControl.deviceState == CallState.Idle)
                {
                    logger.LogInformation("Idle() - already in Idle state. Returning.");
                    return;
                }

                if (deviceControl != null)
                {
                    logger.LogInformation("Idle - Closing device control: {0}.", deviceControl.GetCallContext());
                    deviceControl.NotifyCallEnded();
                    UnregisterDeviceControlEvents(deviceControl.control);
                    deviceControl = null;
                }
                
                if (contextDeviceControl != null)
                {
                    logger.LogInformation("Idle - Restoring device control from context: {0}.", contextDeviceControl.GetCallContext());
                    deviceControl = contextDeviceControl;
                    contextDeviceControl = null;
                }

                if (deviceControl == null)
                {
                   microphoneController.Close();
                }
            }
        }

        public void Incoming()
        {
            // no change because our plugin doesn't support call waiting.
        }

        public void Muted()
        {
            // Not implemented
        }

        public void Outgoing()
        {
            // no change because there is no overlapping call that needs to be held.
        }

        public void Unmuted()
        {
            // Not implemented
        }

        /// <summary>
        /// Runs in three steps. It first makes sure a current call exists, restoring the context or
        /// requesting a fresh outgoing call. It then replaces a Ringing call with a fresh active
        /// one and makes the call Active. Only then does it apply newState. Example: OnHold on a
        /// Ringing call ends it, creates and activates a new outgoing call, then holds it, leaving
        /// state Held.
        /// </summary>
        public void MakeTransitionToState(ProviderCallState newState)
        {
            lock (syncLock)
            {
                logger.LogInformation("MakeTransitionToState() - New state: {0}.", newState);
                if (deviceControl == null)
                {
                    logger.LogInformation("MakeTransitionToState() - Device control not available to make transition.");
                    if (contextDeviceControl != null)
                    {
                        logger.LogInformation("MakeTransitionToState() - Restoring device control from context.");
                        deviceControl = contextDeviceControl;
                        contextDeviceControl = null;
                    }
                    else
                    {
                        logger.LogInformation("MakeTransitionToState() - No device control context available either. Recreate device control.");
                        // With no call left to carry the state, a new outgoing system call is
                        // requested; its control starts Idle and is activated further down.
                        var control = voipCallCoordinator.RequestNewOutgoingCall("Recreated control", "Caller", callServiceName, VoipPhoneCallMedia.Audio);
                        RegisterDeviceControlEvents(control);
                        deviceControl = new DeviceControl(control);
                    }
                    // Reopens the microphone on both the restore and the recreate paths, since the
                    // controller had no current call before.
                    microphoneController.Open();
                }
                logger.LogInformation("MakeTransitionToState() - For: {0}.", deviceControl.GetCallContext());
                if (deviceControl.deviceState == CallState.Ringing)
                {
                    // Device submitted a Ringing state. We need a completely new device control which will be set in Active state.
                    logger.LogInformation("MakeTransitionToState() - Discarding Ringing state.");
                    // The ringing call is ended through control directly, so its DeviceControl is
                    // not updated; that object is replaced right after.
                    deviceControl.control.NotifyCallEnded();
                    Task.Delay(300).Wait();
                    UnregisterDeviceControlEvents(deviceControl.control);
                    var newDeviceControl = voipCallCoordinator.RequestNewOutgoingCall("Recreated control", "Caller", callServiceName, VoipPhoneCallMedia.Audio);
                    RegisterDeviceControlEvents(newDeviceControl);
                    deviceControl = new DeviceControl(newDeviceControl);
                    deviceControl.NotifyCallActive();
                    // Set it manually here because if it was OnHold when the Ringing state requested,
                    // we cannot make it active since Ringing state ignores Active state.
                    deviceControl.deviceState = CallState.Active;
                }
                // After this step the current control always records Active, because
                // NotifyCallActive sets it.
                if (deviceControl.deviceState != CallState.Active)
                {
                    logger.LogInformation("MakeTransitionToState() - Make call active.");
                    deviceControl.NotifyCallActive();
                }
                logger.LogInformation("MakeTransitionToState() - Current device state: {0}.", deviceControl.deviceState);
                switch (newState)
                {
                    case ProviderCallState.Ended:
                    case ProviderCallState.Incoming:
                        {
                            // Ended and Incoming both end the current call via Idle, which may
                            // restore a context call as current.
                            this.Idle();
                            break;
                        }
                    case ProviderCallState.OnHold:
                        {
                            deviceControl.NotifyCallHeld();
                            break;
                        }
                    // These states leave the call active as prepared above.
                    case ProviderCallState.Outgoing:
                    case ProviderCallState.Active:
                    case ProviderCallState.ActiveAndIncoming:
                    case ProviderCallState.ActiveOthersHeld:
                    case ProviderCallState.OnHoldOthersHeld:
                        {
                            // Nothing to do
                            break;
                        }
                    // Any other value also ends the call via Idle.
                    default:
                        {
                            this.Idle();
                            break;
                        }
                }
            }
        }

        /// <summary>
        /// Taking syncLock keeps connect and disconnect from interleaving with the Open and Close
        /// calls made on the call paths.
        /// </summary>
        internal void ConnectToController(IDevice device)
        {
            lock (syncLock)
            {
                microphoneController.Connect(device);
            }
        }

        internal void DisconnectController()
        {
            lock (syncLock)
            {
                microphoneController.Disconnect();
            }
        }

        /// <summary>
        /// Pairs a system VoipPhoneCall with the state last recorded for it. Each Notify method
        /// tells the system first, waits 300 ms, and only then records the new state, so
        /// deviceState follows the last notification sent. Handlers and setup code also assign
        /// deviceState directly.
        /// </summary>
        private class DeviceControl
        {
            public VoipPhoneCall control;

            public CallState deviceState;

            public DeviceControl(VoipPhoneCall voipPhoneCall)
            {
                this.control = voipPhoneCall;
                // Starts Idle. SetupDeviceControlForCall overrides this with Ringing or Outgoing,
                // while recreated controls stay Idle until activated.
                this.deviceState = CallState.Idle;
            }

            public void NotifyCallActive()
            {
                control.NotifyCallActive();
                // all UWP plugins must wait here otherwise the calls don't come up.
                // Speech SDK can add configurable delays in the signaler.cs
                Task.Delay(300).Wait();
                deviceState = CallState.Active;
            }

            /// <summary>
            /// Leaves deviceState Held, which Held() checks to avoid holding the call twice.
            /// </summary>
            public void NotifyCallHeld()
            {
                control.NotifyCallHeld();
                Task.Delay(300).Wait();
                deviceState = CallState.Held;
            }

            /// <summary>
            /// Leaves deviceState Idle, which Idle() checks to return early.
            /// </summary>
            public void NotifyCallEnded()
            {
                control.NotifyCallEnded();
                Task.Delay(300).Wait();
                deviceState = CallState.Idle;
            }

            public string GetCallContext()
            {
                // Returns the contact name, which for calls from CreateVoipCall is the call Id
                // string; it is only used in log messages here.
                return this.control.ContactName;
            }   
        }

        /// <summary>
        /// Call states of the call that is available to the APP UI.
        /// </summary>
        private enum CallState
        {
            /// <summary>
            /// Idle marks a control whose system call has been ended, or one that was recreated but
            /// not yet activated.
            /// </summary>
            Idle,
            Outgoing,
            /// <summary>
            /// Set only for new incoming calls; MakeTransitionToState replaces a Ringing control
            /// rather than activating it.
            /// </summary>
            Ringing,
            Answered,
            /// <summary>
            /// Connected, speech flowing, unmuted.
            /// </summary>
            Active,
            ActiveAndIncoming,
            ActiveAndHeld,
            /// <summary>
            /// Set by the hold handler and by NotifyCallHeld.
            /// </summary>
            Held,
            OnHoldOthersHeld,
        };
    }
}
