/*
 * Call states with explicit values 0 to 16. Each later member takes the next value implicitly, so
 * MEET_NOW_INITIATED is 17 and Started is 20. Inserting a member anywhere before the end shifts
 * every following value.
 */
namespace LensControlService.Utilities;

public enum CallStateName
{
  Unknown = 0,
  Accept = 1,
  Terminate = 2,
  Hold = 3,
  Resume = 4,
  InProgress = 5,
  Ringing = 6,
  Ended = 7,
  Mute = 8,
  MobileCallRinging=9,
  MobileCallInProgress=10,
  MobileCallEnded=11,
  Reject = 12,
  Idle = 13,
  DTMFKey = 14,
  MakeCall = 15,
  ZoomEndCallNotification = 16,
  MEET_NOW_INITIATED,
  MEET_NOW_INITIATED_BY_SLOT_FULL,
  CONNECTED,
  // the call states of the call analytics records (036)
  Started,
  Stopped,
  ConnectedCallRouter,
  ConnectedDevice,
  StoppedConversationAnalytics,
  AnswerSoftphonePluginSent,
  OutgoingCallSoftphonePluginSent,
  EndSoftphonePluginSent,
  DroppedIncomingSoftphonePlugin
}
