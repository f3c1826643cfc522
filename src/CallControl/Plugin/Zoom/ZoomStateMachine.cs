/*
 * Tracks the combined state of one or more Zoom SDK audio calls by recording the commands sent to
 * the SDK and the events received from it, and turns each raw event into one aggregate event for
 * the caller. Callers report outgoing commands through RegisterCommand, feed SDK events through
 * ProcessEvent, and replay HOOK_ON, HOOK_OFF, HOLD or UNHOLD through ProcessSyntheticEvent to
 * re-check commands still pending. Each handler decides from the current aggregate state, the call
 * count, the pending flags and the timestamps of the last recorded commands and events, because
 * the same raw event can mean an answer, a decline, a hangup or a duplicate. All state sits behind
 * one lock, and both histories keep only their newest 64 entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Logging;

namespace CallControl.Plugin.Zoom
{
    /// <summary>
    /// Some observations from usage of Zoom SDK in this PBX:
    /// During an active call, if a second call comes in, 4 events occur in sequence:
    ///  - ZoomAudio_INVITE_RECEIVED
    ///  - ZoomAudio_RING_ON
    ///  - ZoomAudio_HOOK_OFF
    ///  - ZoomAudio_HOLD
    /// Then we have to issue the duplicate commands of ZoomAudio_HOOK_OFF, followed by ZoomAudio_UNHOLD in order to actually answer the call.
    /// If the second call is declined ZoomAudio_HOOK_OFF_SUCCESS occurs after response to ZoomAudio_HOLD.
    /// 
    /// Additional ZoomAudio_HOOK_OFF events (beyond 2 needed to set things up) have a special meaning.
    /// Outgoing Hangup - Cancel Callback:
    ///  - ZoomAudio_HOOK_OFF
    ///  - ZoomAudio_HOOK_ON
    ///  - ZoomAudio_HOOK_OFF
    /// 
    /// Hangup While In Callback:
    /// Case 1:
    ///  - user A user hangs up with incoming call on B ringing
    ///  - ZoomAudio_INVITE
    ///  - ZoomAudio_RING
    ///  - ZoomAudio_HOOK_OFF
    ///  - ZoomAudio_HOOK_ON
    /// Case 2:
    ///  - user A user hangs up when other B is already talking to A:
    ///  - ZoomAudio_HOOK_OFF
    ///  - ZoomAudio_HOOK_ON
    /// Case 3:
    ///  - user A user hangs up during incoming call, before second ZoomAudio_HOOK_OFF is received:
    ///  - ZoomAudio_INVITE
    ///  - ZoomAudio_RING
    ///  - ZoomAudio_HOOK_OFF
    ///  - ZoomAudio_HOOK_ON
    ///
    /// Case 4 - answer an incoming call while there are ended calls still on hold:
    ///  - User A answers incoming call:
    ///  - ZoomAudio_HOOK_OFF
    ///  - ZoomAudio_HOLD (idle calls)
    ///  - ZoomAudio_UNHOLD (active call)
    /// 
    /// Ignore events during incoming call before RING_ON is received.
    /// </summary>
    enum ZoomAggregateState
    {
        /// <summary>
        /// Starting state, also restored by Reset and by a real HOOK_ON event; while in it
        /// RegisterCommand refuses MUTE commands and HandleMuted returns Ignore.
        /// </summary>
        Undefined,
        Ringing,                        // Incoming call received
        ActiveAndRinging,               // Current call active + another call received
        ActiveOthersHeld,               // current call active, other calls on hold
        ActiveOthersHeldAndRinging,     // current call active, another call received, other calls on hold
        HeldOthersHeld,                 // Now focused on call on hold , other call also on hold
        HeldOthersHeldAndRinging,       // Now focused on second call (which is held), third one ringing
        Held,                           // Current call on hold, no other ones
        Active,                         // Current (first) call active, no other ones
        Ended                           // all calls ended
    }
    /// <summary>
    /// Single owner of the aggregate call state. Every public method and every handler takes
    /// stateMachineLock; C# lock is re-entrant for the same thread, so the handlers called from
    /// ProcessEvent and the Reset calls made inside handlers acquire it again without blocking.
    /// </summary>
    internal class ZoomCallStateMachine
    {
        private readonly ILogger<ZoomCallStateMachine> logger;

        /// <summary>
        /// HandleRingOn adds a ringing variant, HOOK_OFF answers or ends calls, and HOLD/UNHOLD
        /// choose a Held or Active variant from numberOfCalls.
        /// </summary>
        private ZoomAggregateState currentState = ZoomAggregateState.Undefined;

        // Command Queue for near-future cross-check against events.
        // Additional (duplicate) ZoomAudioCmdData.ZoomAudio_HOOK_OFF command is used to accept calls.
        // Additional ZoomAudioCmdData.ZoomAudio_HOOK_ON/ZoomAudioCmdData.ZoomAudio_HOOK_OFF command are used to try to end call.
        // Also, sometimes Zoom SDK does not answer our ZoomAudioCmdData.ZoomAudio_HOOK_ON command at all, or prefers to send ZoomAudioCmdData.ZoomAudio_HOOK_OFF instead of ZoomAudioCmdData.ZoomAudio_HOLD event.
        // 
        // Translate received Zoom SDK events to aggregated events.
        private readonly List<(ZoomAudioCmdData, long)> commands = new();
        /// <summary>
        /// Received events with the Unix millisecond time they were recorded. Handlers read
        /// events[^1] as the event being handled and events[^2] as its predecessor, so anything
        /// appended or removed here changes how the next event is read.
        /// </summary>
        private readonly List<(ZoomAudioCmdData, long)> events = new();

        private bool hookOffPending = false;        // ZoomAudioCmdData.ZoomAudio_HOOK_OFF cmd sent, but not "confirmed" by ZoomAudioCmdData.ZoomAudio_HOLD event.
        private bool hookOnPending = false;         // ZoomAudioCmdData.ZoomAudio_HOOK_ON cmd sent, but not "confirmed" by a response, possibly timed out.
        private bool unholdPending = false;         // ZoomAudioCmdData.ZoomAudio_UNHOLD cmd sent, but not "confirmed" yet
        private bool holdPending = false;         // ZoomAudioCmdData.ZoomAudio_HOLD cmd sent, but not "confirmed" yet
        /// <summary>
        /// Last mute state reported to the caller; HandleMuted returns Muted or UnMuted only when
        /// an event changes it, and Reset clears it.
        /// </summary>
        private bool muted = false;
        /// <summary>
        /// Calls believed to be in progress: raised when a HOOK_OFF is read as an answer or a
        /// started call, lowered when a call ends while others are held; reaching zero moves to
        /// Ended, and dropping below zero triggers Reset.
        /// </summary>
        private int numberOfCalls = 0;

        /// <summary>
        /// Maximum number of entries kept in each of commands and events; Trim drops the oldest
        /// ones beyond it.
        /// </summary>
        private const int MaxHistory = 64;
        /// <summary>
        /// Used twice in HandleHookOff: a real HOOK_OFF event within 3000 ms of an earlier HOOK_OFF
        /// event is dropped as a duplicate, and in a ringing state a HOOK_OFF event within 3000 ms
        /// of a HOOK_OFF command counts as answering the new call.
        /// </summary>
        private const int DuplicatedHookOffThreshold = 3000; // ms to still match HookOff
        
        private readonly object stateMachineLock = new();

        public ZoomCallStateMachine(ILoggerFactory loggerFactory)
        {
            logger = loggerFactory.CreateLogger<ZoomCallStateMachine>();
        }

        /// <summary>
        /// Returns to Undefined with no calls, no pending flags, unmuted and with empty histories;
        /// the handlers also call it when numberOfCalls drops below zero.
        /// </summary>
        public void Reset()
        {
            lock (stateMachineLock)
            {
                currentState = ZoomAggregateState.Undefined;
                hookOffPending = false;
                hookOnPending = false;
                unholdPending = false;
                holdPending = false;
                muted = false;
                numberOfCalls = 0;
                commands.Clear();
                events.Clear();
            }
        }

        /// <summary>
        /// Records a command sent to the SDK so later events can be matched against it. HOOK_ON,
        /// HOLD and UNHOLD also set their pending flag; HOOK_OFF only goes into the history, where
        /// HandleHookOff and HandleHookOn look at the last entry. A MUTE command in Undefined is
        /// neither recorded nor accepted and returns false; every other command returns true.
        /// </summary>
        public bool RegisterCommand(ZoomAudioCmdData cmd)
        {
            lock (stateMachineLock)
            {
                if (cmd == ZoomAudioCmdData.ZoomAudio_HOOK_ON)
                    hookOnPending = true;
                else if (cmd == ZoomAudioCmdData.ZoomAudio_HOLD)
                    holdPending = true;
                else if (cmd == ZoomAudioCmdData.ZoomAudio_UNHOLD)
                    unholdPending = true;
                else if (cmd == ZoomAudioCmdData.ZoomAudio_MUTE && currentState == ZoomAggregateState.Undefined)
                    return false;
                // The timestamp lets HandleHookOff measure how long ago the last HOOK_OFF command
                // was sent.
                commands.Add((cmd, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()));
                Trim(commands);
                return true;
            }
        }

        /// <summary>
        /// Entry point for real SDK events. The event is appended to the history before dispatch so
        /// the handler sees it as events[^1]; types with no handler stay in the history and return
        /// Ignore.
        /// </summary>
        public ZoomAggregateEvent ProcessEvent(ZoomAudioCmdData evt)
        {
            lock (stateMachineLock)
            {
                events.Add((evt, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()));
                Trim(events);

                switch (evt)
                {
                    case ZoomAudioCmdData.ZoomAudio_RING_ON:
                        return HandleRingOn();
                    case ZoomAudioCmdData.ZoomAudio_HOOK_OFF:
                        return HandleHookOff();
                    case ZoomAudioCmdData.ZoomAudio_HOOK_ON_FAILED:
                        return HandleHookOnFailed();
                    case ZoomAudioCmdData.ZoomAudio_HOOK_ON:
                        return HandleHookOn();
                    case ZoomAudioCmdData.ZoomAudio_HOLD:
                        return HandleHold();
                    case ZoomAudioCmdData.ZoomAudio_UNHOLD:
                        return HandleResume();
                    case ZoomAudioCmdData.ZoomAudio_MUTE:
                    case ZoomAudioCmdData.ZoomAudio_UNMUTE:
                        return HandleMuted(evt);
                    case ZoomAudioCmdData.ZoomAudio_Flash:
                        return HandleFlash();
                }
                return ZoomAggregateEvent.Ignore;
            }
        }

        /// <summary>
        /// HOOK_ON, HOLD and UNHOLD are replayed only while their pending flag is still set;
        /// otherwise Ignore is returned and nothing is recorded. HOOK_OFF is always replayed.
        /// Replayed HOOK_ON and HOOK_OFF reach their handlers with isSyntheticEvent set, which
        /// skips the duplicate HOOK_OFF guard and settles a HookOffBackoff wait.
        /// </summary>
        public ZoomAggregateEvent ProcessSyntheticEvent(ZoomAudioCmdData evt)
        {
            // Synthetic events are sent by MakeCall() to resend HOOK_ON/HOOK_OFF and store them in events to see
            // what the SDK does with them.
            // After resending it, it becomes a normal event again.
            lock (stateMachineLock)
            {
                switch (evt)
                {
                    case ZoomAudioCmdData.ZoomAudio_HOOK_ON:
                        if (!hookOnPending)
                        {
                            logger.LogInformation("ProcessSyntheticEvent() - HOOK_ON already handled. Nothing to do.");
                            // Prevent actual call HOOK_ON events to be processed.
                            return ZoomAggregateEvent.Ignore;
                        }
                        logger.LogInformation("ProcessSyntheticEvent() - Re-queuing HOOK_ON.");
                        events.Add((evt, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()));
                        Trim(events);
                        return HandleHookOn(true);

                    case ZoomAudioCmdData.ZoomAudio_HOOK_OFF:
                        // Clearing hookOnPending first means the ActiveOthersHeld branch of
                        // HandleHookOff reads this HOOK_OFF as the active call ending instead of
                        // backing off again.
                        hookOnPending = false;
                        logger.LogInformation("ProcessSyntheticEvent() - Re-queuing HOOK_OFF.");
                        events.Add((evt, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()));
                        Trim(events);
                        return HandleHookOff(true);

                    case ZoomAudioCmdData.ZoomAudio_HOLD:
                        if (!holdPending)
                        {
                            logger.LogInformation("ProcessSyntheticEvent() - HOLD handled. No need for retry.");
                            return ZoomAggregateEvent.Ignore;
                        }
                        logger.LogInformation("ProcessSyntheticEvent() - Re-queuing HOLD.");
                        // HandleHold compares this replay with the event before it: a HOOK_OFF
                        // under 4500 ms earlier makes it an answer, and holdPending then stays
                        // set.
                        events.Add((evt, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()));
                        Trim(events);
                        return HandleHold();

                    case ZoomAudioCmdData.ZoomAudio_UNHOLD:
                        if (!unholdPending)
                        {
                            logger.LogInformation("ProcessSyntheticEvent() - UNHOLD handled. No need for retry.");
                            return ZoomAggregateEvent.Ignore;
                        }
                        logger.LogInformation("ProcessSyntheticEvent() - Re-queuing UNHOLD.");
                        events.Add((evt, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()));
                        Trim(events);
                        return HandleResume();

                    default:
                        logger.LogWarning("ProcessSyntheticEvent() - Unexpected synthetic event: {evt}.", evt);
                        return ZoomAggregateEvent.Ignore;
                }
            }
        }
        /// <summary>
        /// An incoming call rings, and hookOnPending is cleared. Active becomes ActiveAndRinging,
        /// ActiveOthersHeld becomes ActiveOthersHeldAndRinging and HeldOthersHeld becomes
        /// HeldOthersHeldAndRinging; every other state, Held and the ringing states included,
        /// becomes Ringing. It always returns Ringing and leaves numberOfCalls for the answering
        /// HOOK_OFF to raise.
        /// </summary>
        private ZoomAggregateEvent HandleRingOn()
        {
            lock (stateMachineLock)
            {
                logger.LogInformation("HandleRingOn() - {calls} call(s) in progress, current state: {callState}", numberOfCalls, currentState);
                logger.LogInformation("HandleRingOn() - commands: {cmds}", string.Join(", ", commands));
                logger.LogInformation("HandleRingOn() -   events: {events}", string.Join(", ", events));

                hookOnPending = false;

                if (currentState == ZoomAggregateState.Active) currentState = ZoomAggregateState.ActiveAndRinging;
                else if (currentState == ZoomAggregateState.ActiveOthersHeld) currentState = ZoomAggregateState.ActiveOthersHeldAndRinging;
                else if (currentState == ZoomAggregateState.HeldOthersHeld) currentState = ZoomAggregateState.HeldOthersHeldAndRinging;
                else currentState = ZoomAggregateState.Ringing;

                logger.LogInformation("HandleRingOn() - {calls} call(s) in progress, current state: {callState}", numberOfCalls, currentState);

                return ZoomAggregateEvent.Ringing;
            }
        }

        /// <summary>
        /// HOOK_OFF is read in this order: a duplicate, the SDK answering a HOOK_ON, answering a
        /// lone ringing call, answering or declining a call that rings next to others, the active
        /// call ending while others are held, and otherwise a call starting. The branch taken sets
        /// both the new state and the returned event.
        /// </summary>
        private ZoomAggregateEvent HandleHookOff(bool isSyntheticEvent = false)
        {
            lock (stateMachineLock)
            {
                logger.LogInformation("HandleHookOff() - {calls} call(s) in progress, current state: {callState}", numberOfCalls, currentState);
                logger.LogInformation("HandleHookOff() - commands: {cmds}", string.Join(", ", commands));
                logger.LogInformation("HandleHookOff() -   events: {events}", string.Join(", ", events));

                ZoomAggregateEvent eventToReturn = ZoomAggregateEvent.Ignore;

                // Duplicate guard, only for real events that have a predecessor. A HOOK_OFF right
                // after RING_ON is the expected answer and never a duplicate. The search starts at
                // events.Count - 2 so the current HOOK_OFF does not match itself. Example: events
                // HOOK_OFF at 1000 and this HOOK_OFF at 2500 give j = 0 and a gap of 1500 ms,
                // within 3000, so it is dropped.
                if (!isSyntheticEvent && events.Count >= 2)
                {
                    // Guard against duplicated ZoomAudioCmdData.ZoomAudio_HOOK_OFF events.
                    if (events[^2].Item1 != ZoomAudioCmdData.ZoomAudio_RING_ON)
                    {
                        // Match ZoomAudioCmdData.ZoomAudio_HOOK_OFF event against first ZoomAudioCmdData.ZoomAudio_HOOK_OFF in the not-too-distant past.
                        int j = events.FindLastIndex(events.Count - 2, static e => e.Item1 == ZoomAudioCmdData.ZoomAudio_HOOK_OFF);
                        if (j >= 0)
                        {
                            // events[^1] is the HOOK_OFF being handled, so this is its gap to the
                            // earlier match.
                            if (events[^1].Item2 - events[j].Item2 <= DuplicatedHookOffThreshold)
                            {
                                logger.LogInformation("HandleHookOff(): HOOK_OFF event closely following another HOOK_OFF event. Ignoring it.");
                                // Removing the duplicate keeps events[^2] pointing at the real
                                // predecessor for the next event, and the early return leaves
                                // every flag and the state untouched.
                                events.RemoveAt(events.Count - 1);
                                return eventToReturn;
                            }
                        }
                    }
                }
                // If a call is declined, both ZoomAudioCmdData.ZoomAudio_HOOK_ON and ZoomAudioCmdData.ZoomAudio_HOOK_OFF are received.
                if (events.Count > 1 && events[^2].Item1 == ZoomAudioCmdData.ZoomAudio_HOOK_ON)
                {
                    // A HOOK_ON directly before this HOOK_OFF is read as the SDK answering a
                    // hangup or decline with HOOK_OFF; the log only names which of the two
                    // applied, and neither the state nor numberOfCalls changes.
                    logger.LogInformation("HandleHookOff(): HookOn followed by HookOff --> {0}. Ignoring Zoom HOOK_OFF event.", currentState switch
                    {
                        ZoomAggregateState.Ringing => "Incoming call has been rejected",
                        ZoomAggregateState.ActiveAndRinging => "Incoming call has been rejected",
                        ZoomAggregateState.ActiveOthersHeldAndRinging => "Incoming call has been rejected",
                        _ => "Call has been ended"
                    });
                    hookOnPending = false;
                    eventToReturn = ZoomAggregateEvent.Ignore;       // HOOK_ON has been responded with HOOK_OFF.
                }
                else if (currentState == ZoomAggregateState.Ringing)
                {
                    logger.LogInformation($"HandleHookOff(): Incoming call has been answered.");
                    // A lone ringing call: the HOOK_OFF that follows RING_ON answers it and makes
                    // it the one counted active call.
                    currentState = ZoomAggregateState.Active;
                    numberOfCalls++;
                    eventToReturn = ZoomAggregateEvent.CallAccepted;
                }
                else if (currentState == ZoomAggregateState.ActiveAndRinging || currentState == ZoomAggregateState.ActiveOthersHeldAndRinging || currentState == ZoomAggregateState.HeldOthersHeldAndRinging)
                {
                    // Second call coming in while another call is active or on hold, but ZoomAudioCmdData.ZoomAudio_RING_ON is received first, therefore current state is wrong.
                    if (commands.Count() > 0 && commands.Last().Item1 == ZoomAudioCmdData.ZoomAudio_HOOK_OFF && DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - commands.Last().Item2 <= DuplicatedHookOffThreshold)
                    {
                        // ZoomAudio_HOLD->ZoomAudio_HOOK_OFF messages indicate that second or subsequent call has been answered --> Fix state
                        logger.LogInformation("HandleHookOff(): Second or subsequent call answered.");
                        // Reached when the last recorded command is HOOK_OFF, sent at most 3000 ms
                        // ago, so this event matches that command; the new call becomes the active
                        // one and the earlier calls count as held.
                        currentState = ZoomAggregateState.ActiveOthersHeld;
                        numberOfCalls++;
                        eventToReturn = ZoomAggregateEvent.CallAccepted;
                    }
                    else
                    {
                        // With no matching command this HOOK_OFF may belong to an answer or a
                        // decline. A real event returns HookOffBackoff and sets hookOffPending,
                        // and a later replayed HOOK_OFF settles it: if a HOLD arrived in between,
                        // HandleHold has cleared hookOffPending and the replay reports
                        // CallAccepted, otherwise it reports CallAcceptedOrDeclined.
                        if (!isSyntheticEvent)
                        {
                            logger.LogInformation("HandleHookOff(): Backing off to see if HOLD will follow.");
                            hookOffPending = true;
                            eventToReturn = ZoomAggregateEvent.HookOffBackoff;
                        }
                        else
                        {
                            if (!hookOffPending)
                            {
                                logger.LogInformation("HandleHookOff(): HOOK_OFF -> HOLD combination. Second or subsequent call answered.");
                                currentState = ZoomAggregateState.ActiveOthersHeld;
                                numberOfCalls++;
                                eventToReturn = ZoomAggregateEvent.CallAccepted;
                            }
                            else
                            {
                                // The count is raised in this case too; CallAcceptedOrDeclined
                                // leaves telling the two apart to the caller.
                                logger.LogInformation("HandleHookOff(): Second incoming call has been either answered or declined via Zoom UI.");
                                currentState = ZoomAggregateState.ActiveOthersHeld;
                                numberOfCalls++;
                                eventToReturn = ZoomAggregateEvent.CallAcceptedOrDeclined;
                            }
                        }
                    }
                }
                else if (currentState == ZoomAggregateState.ActiveOthersHeld)
                {
                    // While a HOOK_ON is pending, this HOOK_OFF may be the SDK's reply to it, so
                    // nothing changes and HookOffBackoff is returned; hookOffPending keeps its
                    // value because the final check skips Backoff results.
                    if (hookOnPending)
                    {
                        logger.LogInformation("HandleHookOff(): Waiting to see if this is case of HOOK_ON being responded with HOOK_OFF by Zoom SDK.");
                        eventToReturn = ZoomAggregateEvent.HookOffBackoff;
                    }
                    else
                    {
                        logger.LogInformation($"HandleHookOff(): Active call ended, remaining ones held.");
                        // Otherwise the active call has ended. Example: with 3 calls the count
                        // drops to 2 and the state becomes HeldOthersHeld; with 2 it drops to 1
                        // and Held; with 1 it drops to 0, the state becomes Ended and both
                        // histories are cleared.
                        numberOfCalls--;
                        eventToReturn = ZoomAggregateEvent.CallEnded;
                        if (numberOfCalls < 0)      // Should not happen, but you never know
                        {
                            logger.LogError("HandleHookOff(): Logic error, numberOfCalls went below zero. Ending all calls and resetting state machine.");
                            // Reset wipes state, flags and histories before AllCallsEnded is
                            // returned.
                            Reset();
                            eventToReturn = ZoomAggregateEvent.AllCallsEnded;
                        }
                        else if (numberOfCalls == 0)
                        {
                            currentState = ZoomAggregateState.Ended;
                            commands.Clear();
                            events.Clear();
                        }
                        else if (numberOfCalls == 1)
                            currentState = ZoomAggregateState.Held;
                        else
                            currentState = ZoomAggregateState.HeldOthersHeld;
                    }
                }
                else
                {
                    // The remaining states (Undefined, Ended, Active, Held, HeldOthersHeld) read
                    // HOOK_OFF as a call starting. Example: from Held with one call the count
                    // becomes 2 and the state ActiveOthersHeld; from Undefined with none it
                    // becomes 1 and Active.
                    logger.LogInformation($"HandleHookOff(): Call has (probably) been answered.");
                    numberOfCalls++;
                    if (numberOfCalls > 1) currentState = ZoomAggregateState.ActiveOthersHeld;
                    else currentState = ZoomAggregateState.Active;
                    eventToReturn = ZoomAggregateEvent.OutgoingCallStarted;
                }

                logger.LogInformation("Leave HandleHookOff() called, {calls} call(s) in progress: {callState}", numberOfCalls, currentState);

                // Every result other than HookOffBackoff clears hookOffPending, so only a backoff
                // carries it forward to the next HOOK_OFF or HOLD.
                if (eventToReturn != ZoomAggregateEvent.HookOffBackoff)
                    hookOffPending = false;

                return eventToReturn;
            }
        }

        /// <summary>
        /// The SDK refused a HOOK_ON: hookOnPending is dropped and EndCallConfirmationShowed is
        /// returned without changing the state or the call count.
        /// </summary>
        private ZoomAggregateEvent HandleHookOnFailed()
        {
            lock (stateMachineLock)
            {
                logger.LogInformation("HandleHookOnFailed() - {calls} call(s) in progress, current state: {callState}", numberOfCalls, currentState);
                logger.LogInformation("HandleHookOnFailed() - commands: {cmds}", string.Join(", ", commands));
                logger.LogInformation("HandleHookOnFailed() -   events: {events}", string.Join(", ", events));

                hookOnPending = false;
                return ZoomAggregateEvent.EndCallConfirmationShowed;
            }
        }

        /// <summary>
        /// Interprets HOOK_ON; hookOnPending is cleared first in every branch. If the last recorded
        /// command was our own HOOK_ON while a call rings next to others, the ringing call was
        /// declined. A replayed HOOK_ON that is still pending ends the active call when others are
        /// held and otherwise returns RecreateCall. A real HOOK_ON in any other case ends
        /// everything.
        /// </summary>
        private ZoomAggregateEvent HandleHookOn(bool isSyntheticEvent = false)
        {
            lock (stateMachineLock)
            {
                logger.LogInformation("HandleHookOn({source}) - {calls} call(s) in progress, current state: {callState}", isSyntheticEvent ? "App" : "SDK", numberOfCalls, currentState);
                logger.LogInformation("HandleHookOn() - commands: {cmds}", string.Join(", ", commands));
                logger.LogInformation("HandleHookOn() -   events: {events}", string.Join(", ", events));

                hookOnPending = false;

                ZoomAggregateEvent returnEvent = ZoomAggregateEvent.Ignore;
                // Plain Ringing is not a decline case here: a real HOOK_ON there falls through and
                // resets to Undefined below.
                if (currentState == ZoomAggregateState.ActiveAndRinging && commands.Count() > 0 && commands.Last().Item1 == ZoomAudioCmdData.ZoomAudio_HOOK_ON)
                {
                    logger.LogInformation("HandleHookOn() - {0} declined.", currentState);
                    currentState = ZoomAggregateState.Active;
                    returnEvent = ZoomAggregateEvent.CallEnded;
                }
                else if ((currentState == ZoomAggregateState.ActiveOthersHeldAndRinging || currentState == ZoomAggregateState.HeldOthersHeldAndRinging) && commands.Count() > 0 && commands.Last().Item1 == ZoomAudioCmdData.ZoomAudio_HOOK_ON)
                {
                    logger.LogInformation("HandleHookOn() - {0} declined.", currentState);
                    // Example: HeldOthersHeldAndRinging becomes HeldOthersHeld and
                    // ActiveOthersHeldAndRinging becomes ActiveOthersHeld; numberOfCalls stays the
                    // same because a ringing call is only counted once a HOOK_OFF answers it.
                    currentState = currentState == ZoomAggregateState.HeldOthersHeldAndRinging ? ZoomAggregateState.HeldOthersHeld : ZoomAggregateState.ActiveOthersHeld;
                    returnEvent = ZoomAggregateEvent.CallEnded;
                }
                else
                {
                    if (isSyntheticEvent)
                    {
                        // This is supposedly response to the "extra" (timer induced) ZoomAudioCmdData.ZoomAudio_HOOK_ON event.
                        if (currentState == ZoomAggregateState.ActiveOthersHeld || currentState == ZoomAggregateState.HeldOthersHeld)
                        {
                            logger.LogInformation("HandleHookOn(): HOOK_ON timeout indicates that call has really ended.");
                            returnEvent = ZoomAggregateEvent.CallEnded;

                            // Same count-to-state mapping as the ending branch of HandleHookOff: 2
                            // calls become 1 and Held, 1 becomes 0 and Ended with both histories
                            // cleared.
                            numberOfCalls--;
                            if (numberOfCalls < 0)          // Should not happen, but you never know
                            {
                                logger.LogError("HandleHookOn(): Logic error, numberOfCalls went below zero. Ending all calls and resetting state machine.");
                                Reset();
                                returnEvent = ZoomAggregateEvent.AllCallsEnded;
                            }
                            else if (numberOfCalls == 0)
                            {
                                currentState = ZoomAggregateState.Ended;
                                commands.Clear();
                                events.Clear();
                            }
                            else if (numberOfCalls == 1)
                                currentState = ZoomAggregateState.Held;
                            else
                                currentState = ZoomAggregateState.HeldOthersHeld;
                        }
                        else
                        {
                            logger.LogWarning("HandleHookOn(): Unexpected synthetic HOOK_ON event in state {state} with {calls} calls.", currentState, numberOfCalls);
                            // RecreateCall leaves the state and the call count as they are.
                            returnEvent = ZoomAggregateEvent.RecreateCall;
                        }
                    }
                    else
                    {
                        // Simple ending of a call --> Ended
                        logger.LogInformation("HandleHookOn(): Ending all calls");
                        // This lands in Undefined rather than Ended, so until a new call changes
                        // the state a MUTE command is refused and mute events return Ignore.
                        currentState = ZoomAggregateState.Undefined;
                        numberOfCalls = 0;
                        events.Clear();
                        commands.Clear();
                        returnEvent = ZoomAggregateEvent.AllCallsEnded;
                    }
                }
                logger.LogInformation("Leave HandleHookOn(): {calls} call(s) in progress: {callState}", numberOfCalls, currentState);
                return returnEvent;
            }
        }

        /// <summary>
        /// A HOLD under 4500 ms after a HOOK_OFF event is taken as part of answering a new call and
        /// returns Ignore without touching the state or holdPending. Any other HOLD puts the
        /// current call on hold. Example: HOOK_OFF at 10000 and HOLD at 13000 give 3000 &lt; 4500,
        /// an answer; a HOLD at 15000 would be a real hold.
        /// </summary>
        private ZoomAggregateEvent HandleHold()
        {
            lock (stateMachineLock)
            {
                logger.LogInformation("HandleHold() - {calls} call(s) in progress, current state: {callState}", numberOfCalls, currentState);
                logger.LogInformation("HandleHold() - commands: {cmds}", string.Join(", ", commands));
                logger.LogInformation("HandleHold() -   events: {events}", string.Join(", ", events));

                if (events.Count > 1 && events[^2].Item1 == ZoomAudioCmdData.ZoomAudio_HOOK_OFF && (events.Last().Item2 - events[^2].Item2) < 4500)
                {   // With timer induced additional ZoomAudioCmdData.ZoomAudio_HOOK_OFF and ZoomAudioCmdData.ZoomAudio_HOOK_ON, we can delay incoming call response by up to 4500 ms and still avoid false positives.
                    // Clearing hookOffPending here is what lets a later replayed HOOK_OFF in a
                    // ringing state report CallAccepted instead of CallAcceptedOrDeclined.
                    hookOffPending = false;
                    logger.LogInformation("HandleHold(): HookOff followed by Hold --> Incoming call answered.");
                    return ZoomAggregateEvent.Ignore;   // Ignore, since it indicates answered incoming call.
                }

                holdPending = false;

                // The state comes from the count alone, whatever it was before: more than one call
                // gives HeldOthersHeld, one or none gives Held.
                if (numberOfCalls > 1)
                    currentState = ZoomAggregateState.HeldOthersHeld;
                else
                    currentState = ZoomAggregateState.Held;

                logger.LogInformation("HandleHold() - {calls} call(s) in progress, current state: {callState}", numberOfCalls, currentState);

                return ZoomAggregateEvent.Hold;
            }
        }

        /// <summary>
        /// Clears unholdPending and, from the count alone, sets ActiveOthersHeld for more than one
        /// call or Active otherwise; always returns Resume.
        /// </summary>
        private ZoomAggregateEvent HandleResume()
        {
            lock (stateMachineLock)
            {
                logger.LogInformation("HandleResume() - {calls} call(s) in progress, current state: {callState}", numberOfCalls, currentState);
                logger.LogInformation("HandleResume() - commands: {cmds}", string.Join(", ", commands));
                logger.LogInformation("HandleResume() -   events: {events}", string.Join(", ", events));

                unholdPending = false;

                if (numberOfCalls > 1)
                    currentState = ZoomAggregateState.ActiveOthersHeld;
                else
                    currentState = ZoomAggregateState.Active;

                logger.LogInformation("HandleResume() - {calls} call(s) in progress, current state: {callState}", numberOfCalls, currentState);

                return ZoomAggregateEvent.Resume;
            }
        }
        /// <summary>
        /// The event ProcessEvent just appended is removed again, so mute toggles never become
        /// events[^2] for the HOOK_OFF and HOLD checks. Example: muted false and MUTE gives Muted;
        /// a second MUTE then gives Ignore; UNMUTE gives UnMuted.
        /// </summary>
        private ZoomAggregateEvent HandleMuted(ZoomAudioCmdData evt)
        {
            lock (stateMachineLock)
            {
                logger.LogInformation("HandleMuted() - {calls} call(s) in progress, current state: {callState}", numberOfCalls, currentState);
                if (events.Count > 0)
                    events.RemoveAt(events.Count - 1);

                if (currentState == ZoomAggregateState.Undefined)
                    return ZoomAggregateEvent.Ignore;

                bool isMuteEvent = evt == ZoomAudioCmdData.ZoomAudio_MUTE;
                if (isMuteEvent != muted)
                {
                    muted = isMuteEvent;
                    return muted ? ZoomAggregateEvent.Muted : ZoomAggregateEvent.UnMuted;
                }
                else
                    return ZoomAggregateEvent.Ignore;
            }
        }
        /// <summary>
        /// Maps a flash to an action without changing any state or flag: with a call ringing next
        /// to others it means answer (CallAccepted), when focused on a held call it means Resume,
        /// and in every other state, Undefined, Ringing and Ended included, it means Hold.
        /// </summary>
        private ZoomAggregateEvent HandleFlash()
        {
            lock (stateMachineLock)
            {
                logger.LogInformation("HandleFlash() - {calls} call(s) in progress, current state: {callState}", numberOfCalls, currentState);
                logger.LogInformation("HandleFlash() - commands: {cmds}", string.Join(", ", commands));
                logger.LogInformation("HandleFlash() -   events: {events}", string.Join(", ", events));

                // Switch between calls.
                if (currentState == ZoomAggregateState.ActiveAndRinging || currentState == ZoomAggregateState.ActiveOthersHeldAndRinging || currentState == ZoomAggregateState.HeldOthersHeldAndRinging)
                    return ZoomAggregateEvent.CallAccepted;    // Answer incoming call.
                else if (currentState == ZoomAggregateState.Held || currentState == ZoomAggregateState.HeldOthersHeld)
                    return ZoomAggregateEvent.Resume;          // Resume call.
                else
                    return ZoomAggregateEvent.Hold;            // Put call on hold.
            }
        }
        /// <summary>
        /// Keeps only the newest MaxHistory entries by removing from the front. Example: at 65
        /// entries one is removed, leaving 64 with the newest still last, so [^1] and [^2] lookups
        /// keep working.
        /// </summary>
        private static void Trim<T>(List<T> list)
        {
            if (list.Count > MaxHistory)
                list.RemoveRange(0, list.Count - MaxHistory);
        }
    }
}
