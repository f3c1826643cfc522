/*
 * Keeps an ordered list of the calls that plugins report, in which the last entry is the current
 * call, and moves each call through its states as plugins report incoming, outgoing, accepted,
 * held, resumed, muted and ended calls. For each plugin, the device connection service supplies a
 * controller and a call factory, and the factory builds the call. AddCall and RemoveCall keep
 * controller events attached only to the newest call. The call control app is notified only when a
 * single call exists or the last call has just ended. Softphone requests that calls send back are
 * passed on to every registered listener. Every public entry point takes one lock, and C# locks
 * can be re-entered, so these methods call each other freely while holding it.
 */
using CallControl.CallControlProvider;
using CallControl.CallManager;
using CallControl.Services;
using CallControl.Utilities;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using LensControlService.Utilities;


namespace CallControl.CallControlApp
{
    // CallMgr for applications that uses CallControl Providers
    public class CallManager : ICallManager, ICallEventHandler, ICallStateController, ISoftphoneRequestDispatcher
    {
        private readonly ILogger<CallManager> logger;
        /// <summary>
        /// Supplies the controller and the call factory for a plugin id; each lookup returns a
        /// result that is checked for failure before its Value is used.
        /// </summary>
        private readonly IDeviceConnectionService deviceConnectionService;


        /// <summary>
        /// Raised with a call's info and a state name in three cases: a sole outgoing call is
        /// created, a sole call is accepted, or the list has just become empty. It runs while the
        /// lock is held.
        /// </summary>
        public event Action<CallInfo>? CallControlEvent;
        /// <summary>
        /// True when a sole call enters transaction or is accepted, false when the last call ends;
        /// like CallControlEvent it fires under the lock.
        /// </summary>
        public event Action<bool>? InCallStateChanged;

        /// <summary>
        /// Receivers of softphone requests; each Send method forwards to all of them. The
        /// collection is changed and iterated only under lockObject.
        /// </summary>
        private readonly ICollection<ISoftphoneRequestDispatcher> softphoneListenersList = [];

        /// <summary>
        /// Guards callList and the listener collection. Nested calls such as OnCallHeld into
        /// SetCallHeld re-enter it on the same thread without blocking.
        /// </summary>
        private readonly object lockObject = new();

        // Coupling call won't work if the number of call exceed two because the order of calls can be changed.
        private readonly List<ICall> callList = [];

        // constructor
        public CallManager(IDeviceConnectionService deviceConnectionService, ILoggerFactory loggerFactory)
        {
            this.deviceConnectionService = deviceConnectionService;
            this.logger = loggerFactory.CreateLogger<CallManager>();
        }

        /// <summary>
        /// Must run under lockObject. It appends the call as the new current call and subscribes
        /// this manager for the call's softphone requests, which the Send methods then pass on to
        /// the listeners.
        /// </summary>
        private void AddCall(ICall call)
        {
            // Only the last call may keep controller events, so the call that is current until now
            // is detached before the new one is appended.
            if (callList.Count > 0)
            {
                this.logger.LogInformation("Call: {id}, UnregisterControllerEvents.", callList.Last().Id);
                callList.Last().UnregisterControllerEvents();
            }

            callList.Add(call);
            this.logger.LogInformation("AddCall(): {@callId} created, type: {@callType}. New number of calls: {callNum}.",
                call.Id, call.Type, callList.Count);

            call.RegisterSoftphoneRequestListener(this);
        }

        private void RemoveCall(ICall call)
        {
            // Matching is by Id rather than by reference. An Id that is not in the list is logged
            // and leaves the list and all registrations unchanged.
            var callToRemove = callList.FirstOrDefault(c => c.Id == call.Id);
            if (callToRemove == null)
            {
                this.logger.LogError("RemoveCall(): Failed to remove call {@callId} from call list.", call.Id);
                return;
            }

            callList.Remove(callToRemove);
            this.logger.LogInformation("RemoveCall(): {@callId} removed, type: {@callType}.",
                call.Id, call.Type);

            // Without this, a removed call could still push softphone requests into this manager.
            call.UnregisterSoftphoneRequestListener(this);

            // The call now at the end becomes current again: it gets its controller events back,
            // and SyncDeviceState brings the device in line with that call's state.
            if (callList.Count > 0)
            {
                callList.Last().RegisterControllerEvents();
                callList.Last().SyncDeviceState();
            }

            this.logger.LogInformation("RemoveCall(): Number of calls: {callNum}.", callList.Count);
        }
        public void OnIncomingCall(Guid pluginId, Guid callId, string contactName, string contactNumber, Uri contactImage, string callDetails, Uri ringtone)
        {
            lock (lockObject)
            {
                this.logger.LogInformation("OnIncomingCall(): Receiving call #{callNum}.", callList.Count + 1);

                // An empty id is replaced by a new Guid so that later lookups by Id can find this
                // call.
                if (callId.Equals(Guid.Empty))
                {
                    callId = Guid.NewGuid();
                }

                if (callList.Count > 0)
                {
                    this.logger.LogInformation("OnIncomingCall() New incoming call with current call state: {0}", callList.Last().State);
                }

                // Use deviceConnectionService to get controller and factory for this plugin
                var controllerResult = deviceConnectionService.GetControllerForPlugin(pluginId);
                // Both lookups must succeed; if either fails, no call is created and the list
                // stays as it was.
                if (controllerResult.IsFailure)
                {
                    this.logger.LogWarning("OnIncomingCall() - cannot find controller for plugin {PluginId}: {Error}",
                        pluginId, controllerResult.Error);
                    return;
                }

                var factoryResult = deviceConnectionService.GetCallFactoryForPlugin(pluginId);
                if (factoryResult.IsFailure)
                {
                    this.logger.LogWarning("OnIncomingCall() - cannot find call factory for plugin {PluginId}: {Error}",
                        pluginId, factoryResult.Error);
                    return;
                }

                var callFactory = factoryResult.Value;
                var controller = controllerResult.Value;

                // Let app's new Call Factory create the call and return the interface
                var call = callFactory.CreateIncomingCall(controller, pluginId, callId, contactName, contactNumber, contactImage, callDetails, ringtone);
                AddCall(call);

                // A call that arrives while others exist is marked active and ringing, and a sole
                // call is marked incoming. No app event fires here; the app hears about the call
                // when it is accepted.
                if (callList.Count > 1)
                {
                    callList.Last().SetCallActiveAndRinging();
                }
                else
                {
                    callList.Last().SetCallIncoming();
                }
            }
        }
        public void OnOutgoingCall(Guid pluginId, Guid callId, string contactName)
        {
            lock (lockObject)
            {
                this.logger.LogInformation("OnOutgoingCall()");

                // CreateOutgoingCall takes the same lock again. False means the plugin's
                // controller or factory was missing and no call was added.
                if(false == CreateOutgoingCall(pluginId, callId, contactName))
                {
                    this.logger.LogError("Failed to create outgoing call.");
                    return;
                }

                // Update Call Control app if it is the only call
                if (callList.Count == 1)
                {
                    // The app is notified only when the new call is the sole call. The cast keeps
                    // the numeric value of CallInTransaction, so the two enum types must keep
                    // matching values.
                    CallInfo callInfo = callList.Last().GetCallInfo();
                    callInfo.StateName = (LensControlService.Utilities.CallStateName)CallStateChangeName.CallInTransaction;
                    CallControlEvent?.Invoke(callInfo);

                    InCallStateChanged?.Invoke(true);

                }
            }
        }

        /// <summary>
        /// Returns false only when a lookup fails. Otherwise it adds the call, sets the states of
        /// the new call and the previous call, and returns true.
        /// </summary>
        public bool CreateOutgoingCall(Guid pluginId, Guid callId, string contactName)
        {
            lock (lockObject)
            {
                if (callId == Guid.Empty)
                {
                    callId = Guid.NewGuid();
                }

                // Use deviceConnectionService to get controller and factory for this plugin
                var controllerResult = deviceConnectionService.GetControllerForPlugin(pluginId);
                if (controllerResult.IsFailure)
                {
                    this.logger.LogWarning("CreateOutgoingCall() - cannot find controller for plugin {PluginId}: {Error}",
                        pluginId, controllerResult.Error);
                    return false;
                }

                var factoryResult = deviceConnectionService.GetCallFactoryForPlugin(pluginId);
                if (factoryResult.IsFailure)
                {
                    this.logger.LogWarning("CreateOutgoingCall() - cannot find call factory for plugin {PluginId}: {Error}",
                        pluginId, factoryResult.Error);
                    return false;
                }

                var callFactory = factoryResult.Value;
                var controller = controllerResult.Value;

                // Let app's Outgoing Call Factory create the call and return the interface
                var call = callFactory.CreateOutgoingCall(controller, pluginId, callId, contactName);
                AddCall(call);

                // With two calls the older one becomes held, and with three or more the call just
                // below the new one becomes held with others held; the new call becomes active
                // with others held. Example: [A] plus B leaves A held and B active-others-held;
                // [A,B] plus C leaves B held-others-held, C active-others-held and A unchanged.
                if (callList.Count > 1)
                {
                    if (callList.Count == 2)
                    {
                        callList[callList.Count - 2].SetCallHeld();
                    }
                    else
                    {
                        callList[callList.Count - 2].SetCallHeldOthersHeld();
                    }

                    callList.Last().SetCallActiveOthersHeld();
                }
                else
                {
                    // A lone call goes straight to active, with no held states involved.
                    callList.Last().SetCallActive();
                }
            }

            return true;
        }

        public void OnEndCallAndCreateOutgoingCall(Guid pluginId, Guid callId, string contactName)
        {
            lock (lockObject)
            {
                logger.LogInformation(
                    "OnEndCallAndCreateOutgoingCall: {@callId}, {@contactName}.",
                    callId, contactName);

                if (callList.Count == 0)
                {
                    logger.LogError("OnEndCallAndCreateOutgoingCall() error: Call list is empty.");
                    return;
                }

                // Any other state only logs a warning; the old call is still ended and replaced.
                if (callList.Last().State != CallState.Active &&
                    callList.Last().State != CallState.OnHold &&
                    callList.Last().State != CallState.Incoming)
                {
                    this.logger.LogWarning("OnEndCallAndCreateOutgoingCall() Unexpected call state for ending a meeting: {@callPairCurrentCallState}", callList.Last().State);
                }

                // Get information from current call.
                var startTime = DateTime.UtcNow;

                // StartTime is kept so the replacement call carries on the old call's timing. An
                // empty callId means the current call, and that id is then reused for the new
                // call. Example: last call X and empty callId end X, then create an outgoing call
                // with Id X and X's StartTime.
                if (callList.Last() != null)
                {
                    // Store call timing before the old call is deleted
                    startTime = callList.Last().StartTime;

                    if (callId == Guid.Empty)
                    {
                        callId = callList.Last().Id;
                    }

                    // SetCallEnded re-enters the lock, ends the matching call and removes it
                    // through RemoveCall.
                    SetCallEnded(callId);
                }

                // Unregister Controller Events for the last call before altering the call list.
                if (callList.Count > 0)
                {
                    // If calls remain after the removal, RemoveCall has just re-registered
                    // controller events on the one now last, so they are detached here before the
                    // new call becomes current.
                    callList.Last().UnregisterControllerEvents();
                }

                // Create and add outgoing call
                bool success = CreateOutgoingCall(pluginId, callId, contactName);

                // StartTime is copied only on success. On failure the old call stays ended and
                // removed, and nothing replaces it.
                if (success)
                {
                    callList.Last().StartTime = startTime;
                }
            }
        }

        /// <summary>
        /// Acts on the newest call whatever callId is passed.
        /// </summary>
        public void SetCallAccepted(Guid callId)
        {
            lock (lockObject)
            {
                this.logger.LogInformation("SetCallAccepted()");

                if (callList.Count > 0)
                {
                    callList.Last().SetCallAccepted();

                    // Update the Call Control app only if there is no other call on hold
                    if (callList.Count == 1)
                    {
                        CallInfo callInfo = callList.Last().GetCallInfo();
                        callInfo.StateName = (LensControlService.Utilities.CallStateName)CallStateChangeName.CallConfirmStarted;
                        CallControlEvent?.Invoke(callInfo);

                        InCallStateChanged?.Invoke(true);
                    }
                }
                else
                {
                    logger.LogError("SetCallAccepted(): Can't accept call. Call list is empty.");
                }
            }
        }
        // Incoming Calls / Transaction
        public void OnCallAccepted(Guid pluginId, Guid callId)
        {
            lock (lockObject)
            {
                if (this.logger.IsEnabled(LogLevel.Information))
                {
                    this.logger.LogInformation("OnCallAccepted() - pluginId: {pluginId}, callId: {callId}", pluginId, callId);
                }

                // With several calls, the newest is the accepted one. The previous call goes on
                // hold (held with two calls, held with others held with more), and the newest
                // becomes active with others held, with no app event. With one call or none,
                // SetCallAccepted handles it, including the error for an empty list.
                if (callList.Count > 1)
                {
                    if (callList.Count == 2)
                    {
                        callList[callList.Count - 2].SetCallHeld();
                    }
                    else
                    {
                        callList[callList.Count - 2].SetCallHeldOthersHeld();
                    }

                    callList.Last().SetCallActiveOthersHeld();

                }
                else
                {
                    SetCallAccepted(callId);
                }
            }
        }

        public void OnCallAcceptedOrDeclined(Guid pluginId, Guid callId)
        {
            lock (lockObject)
            {
                if (this.logger.IsEnabled(LogLevel.Information))
                {
                    this.logger.LogInformation("OnCallAcceptedOrDeclined() - pluginId: {pluginId}, callId: {callId}", pluginId, callId);
                }

                // Needs two or more calls. The newest call is ended and removed, then an outgoing
                // call named Ghost Call is created with the given callId for the same plugin, and
                // its result is not checked. Example: [A,B] becomes [A], then the ghost is added,
                // so A is held and the ghost is active with others held.
                if (callList.Count > 1)
                {
                    this.logger.LogInformation("OnCallAcceptedOrDeclined() - Ending incoming call and recreating ghost (outgoing) call.");

                    callList.Last().SetCallEnded();
                    RemoveCall(callList.Last());

                    // Create ghost call (outgoing call with inactive state)
                    CreateOutgoingCall(pluginId, callId, "Ghost Call");

                    this.logger.LogInformation("OnCallAcceptedOrDeclined() - Finished setting up ghost call.");
                }
                else
                {
                    this.logger.LogInformation("OnCallAcceptedOrDeclined() - Logic error only acceptable when there are multiple calls.");
                }
            }
        }


        public void SetCallEnded(Guid callId)
        {
            lock (lockObject)
            {
                this.logger.LogInformation("SetCallEnded: {@callId}.", callId);

                if (callList.Count > 0)
                {
                    // The lookup is by Id first. Only an empty callId falls back to the newest
                    // call; a non-empty Id that is not found is logged and nothing is removed.
                    var call = callList.FirstOrDefault(c => c.Id == callId)
                        ?? (callId == Guid.Empty ? callList.Last() : null);
                    if (call == null)
                    {
                        this.logger.LogError("SetCallEnded(): Call {@callId} not found in call list.", callId);
                        return;
                    }

                    // The call is told it has ended before RemoveCall detaches it and makes the
                    // next call current.
                    call.SetCallEnded();
                    RemoveCall(call);
                }
                else
                {
                    this.logger.LogError("SetCallEnded() called but call list is empty.");
                }
            }
        }

        // End a call
        public void OnCallEnded(Guid pluginId, Guid callId)
        {
            lock (lockObject)
            {
                this.logger.LogInformation("OnCallEnded() - pluginId: {pluginId}, callId: {callId}.", pluginId, callId);

                if (callList.Count == 0)
                {
                    this.logger.LogWarning("OnCallEnded(), call is null (CC started while call is in progress?");
                    return;
                }
                    
                // The info is read before the call is ended, because afterwards the call may be
                // gone from the list. It always comes from the newest call, even when callId names
                // an older one.
                var callInfo = callList.Last().GetCallInfo();
                callInfo.StateName = (LensControlService.Utilities.CallStateName)CallStateChangeName.CallDisconnected;

                SetCallEnded(callId);

                // Only when no calls remain is the app sent the disconnect and told the device is
                // out of call; ending one of several calls sends nothing.
                if (callList.Count == 0)
                {
                    // Update Call Control app if it is the last call to be ended
                    CallControlEvent?.Invoke(callInfo);
                    InCallStateChanged?.Invoke(false);
                }
            }
        }

        // Public methods called by PhoneCallBehaviour
        public void SetCallHeld(Guid callId)
        {
            lock (lockObject)
            {
                logger.LogInformation("SetCallHeld()");

                if (callList.Count == 0)
                {
                    logger.LogError("SetCallHeld(): Called for empty call list.");
                    return;
                }

                // callId is not used. The newest call is put on hold, as held with others held
                // when other calls exist.
                if (callList.Count == 1)
                {
                    callList.Last().SetCallHeld();
                }
                else
                {
                    callList.Last().SetCallHeldOthersHeld();
                }
            }
        }

        public void OnCallHeld(Guid pluginId, Guid callId)
        {
            lock (lockObject)
            {
                this.logger.LogInformation("OnCallHeld() - pluginId: {pluginId}, callId: {callId}.", pluginId, callId);
                // Delegates under the same lock after logging the plugin and the call.
                SetCallHeld(callId);
            }
        }

        public void SetCallUnHeld(Guid callId)
        {
            lock (lockObject)
            {
                this.logger.LogInformation("SetCallUnHeld()");

                if (callList.Count == 0)
                {
                    this.logger.LogError("SetCallUnHeld(): UnHold called for empty call list.");
                    return;
                }

                // callId is not used. Resuming while other calls exist marks the newest call
                // active with others held rather than plain unheld.
                if (callList.Count == 1)
                {
                    callList.Last().SetCallUnHeld();
                }
                else
                {
                    callList.Last().SetCallActiveOthersHeld();
                }
            }
        }

        public void OnCallUnHeld(Guid pluginId, Guid callId)
        {
            lock (lockObject)
            {
                this.logger.LogInformation("OnCallUnHeld() - pluginId: {pluginId}, callId: {callId}.", pluginId, callId);
                SetCallUnHeld(callId);
            }
        }

        public void OnCallMuted(Guid pluginId, Guid callId, bool isMute)
        {
            lock (lockObject)
            {
                this.logger.LogInformation("OnCallMuted() - pluginId: {pluginId}, callId: {callId} muted: {isMute}.", pluginId, callId, isMute);

                // currently we don't really care which call that is muted

                // Get controller for this plugin and send mute/unmute request
                var controllerResult = deviceConnectionService.GetControllerForPlugin(pluginId);
                // Mute goes to the plugin's controller rather than to a call, so callId appears
                // only in the log. A missing controller is logged and the request is dropped.
                if (controllerResult.IsSuccess)
                {
                    if (isMute)
                    {
                        controllerResult.Value.Muted();
                    }
                    else
                    {
                        controllerResult.Value.Unmuted();
                    }
                }
                else
                {
                    this.logger.LogWarning("OnCallMuted() - cannot find controller for plugin {PluginId}: {Error}",
                        pluginId, controllerResult.Error);
                }
            }
        }

        public void RegisterSoftphoneRequestListener(ISoftphoneRequestDispatcher listener)
        {
            lock (lockObject)
            {
                // Duplicates are not checked, so a listener added twice receives each request
                // twice.
                softphoneListenersList.Add(listener);
            }
        }

        public void UnregisterSoftphoneRequestListener(ISoftphoneRequestDispatcher listener)
        {
            lock (lockObject)
            {
                softphoneListenersList.Remove(listener);
            }
        }

        /// <summary>
        /// Each listener is called in its own try block, so an exception from one is logged by its
        /// message and the remaining listeners still receive the request. Listeners run while the
        /// lock is held.
        /// </summary>
        public void SendSetMuteRequest(Guid pluginId, bool isMuted)
        {
            lock (lockObject)
            {
                foreach (ISoftphoneRequestDispatcher listener in softphoneListenersList)
                {
                    try
                    {
                        listener.SendSetMuteRequest(pluginId, isMuted);
                    }
                    catch (Exception ex)
                    {
                        if (logger.IsEnabled(LogLevel.Error))
                        {
                            logger.LogError("SendSetMuteRequest(): Exception: {@message}", ex.Message);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// callId defaults to Guid.Empty and is passed through unchanged; listeners are isolated
        /// from each other as in SendSetMuteRequest.
        /// </summary>
        public void SendAnswerCallRequest(Guid pluginId, Guid callId = default)
        {
            lock (lockObject)
            {
                foreach (ISoftphoneRequestDispatcher listener in softphoneListenersList)
                {
                    try
                    {
                        listener.SendAnswerCallRequest(pluginId, callId);
                    }
                    catch (Exception ex)
                    {
                        if (logger.IsEnabled(LogLevel.Error))
                        {
                            logger.LogError("SendAnswerCallRequest(): Exception: {@message}", ex.Message);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Same fan-out as the other requests; a listener that throws does not stop the rest.
        /// </summary>
        public void SendEndCallRequest(Guid pluginId, Guid callId = default)
        {
            lock (lockObject)
            {
                foreach (ISoftphoneRequestDispatcher listener in softphoneListenersList)
                {
                    try
                    {
                        listener.SendEndCallRequest(pluginId, callId);
                    }
                    catch (Exception ex)
                    {
                        if (logger.IsEnabled(LogLevel.Error))
                        {
                            logger.LogError("SendEndCallRequest(): Exception: {@message}", ex.Message);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Same fan-out; callId defaults to Guid.Empty when the caller does not pass it.
        /// </summary>
        public void SendHoldCallRequest(Guid pluginId, Guid callId = default)
        {
            lock (lockObject)
            {
                foreach (ISoftphoneRequestDispatcher listener in softphoneListenersList)
                {
                    try
                    {
                        listener.SendHoldCallRequest(pluginId, callId);
                    }
                    catch (Exception ex)
                    {
                        if (logger.IsEnabled(LogLevel.Error))
                        {
                            logger.LogError("SendHoldCallRequest(): Exception: {@message}", ex.Message);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Same fan-out pattern as the other requests.
        /// </summary>
        public void SendFlashRequest(Guid pluginId, Guid callId = default)
        {
            lock (lockObject)
            {
                foreach (ISoftphoneRequestDispatcher listener in softphoneListenersList)
                {
                    try
                    {
                        listener.SendFlashRequest(pluginId, callId);
                    }
                    catch (Exception ex)
                    {
                        if (logger.IsEnabled(LogLevel.Error))
                        {
                            logger.LogError("SendFlashRequest(): Exception: {@message}", ex.Message);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Same fan-out pattern; only the exception message is logged, without the stack.
        /// </summary>
        public void SendRejectCallRequest(Guid pluginId, Guid callId = default)
        {
            lock (lockObject)
            {
                foreach (ISoftphoneRequestDispatcher listener in softphoneListenersList)
                {
                    try
                    {
                        listener.SendRejectCallRequest(pluginId, callId);
                    }
                    catch (Exception ex)
                    {
                        if (logger.IsEnabled(LogLevel.Error))
                        {
                            logger.LogError("SendRejectCallRequest(): Exception: {@message}", ex.Message);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Same fan-out pattern as the other requests.
        /// </summary>
        public void SendResumeCallRequest(Guid pluginId, Guid callId = default)
        {
            lock (lockObject)
            {
                foreach (ISoftphoneRequestDispatcher listener in softphoneListenersList)
                {
                    try
                    {
                        listener.SendResumeCallRequest(pluginId, callId);
                    }
                    catch (Exception ex)
                    {
                        if (logger.IsEnabled(LogLevel.Error))
                        {
                            logger.LogError("SendResumeCallRequest(): Exception: {@message}", ex.Message);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Ends all calls related to a specific plugin
        /// </summary>
        /// <param name="pluginId">Plugin ID</param>
        public void OnPluginEndAllCalls(Guid pluginId)
        {
            try
            {
                lock (lockObject)
                {
                    // The ids are collected first because each OnCallEnded removes a call from
                    // callList. Each id is then found by SetCallEnded. App events fire only once
                    // the list becomes empty, which happens only if this plugin owned every call.
                    IEnumerable<Guid> callIds = GetAllCallIdsForPlugin(pluginId);
                    foreach (Guid callId in callIds)
                    {
                        OnCallEnded(pluginId, callId);
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception from a call object or an event handler stops the remaining endings.
                // It is logged with its exception object and not rethrown.
                if (logger.IsEnabled(LogLevel.Error))
                {
                    logger.LogError(ex, "OnPluginEndAllCalls(): Exception");
                }
            }
        }

        private IEnumerable<Guid> GetAllCallIdsForPlugin(Guid pluginId)
        {
            List<Guid> callIds = [];
            lock (lockObject)
            {
                // ToList takes a copy of the list. The returned list is separate from callList, so
                // callers can end calls while going through it, and a plugin with no calls gets an
                // empty list.
                foreach (ICall call in callList.ToList())
                {
                    if (call.PluginId == pluginId)
                    {
                        callIds.Add(call.Id);
                    }
                }
            }
            return callIds;
        }
    }
}
