/*
 * Declares the Webex message, device-state and call-state enums. They match the Jabber enums
 * member for member and in order, so the same positions give the same numbers, starting from zero.
 */
using CallControl.Plugins;
using Microsoft.Win32;
using System.Diagnostics.Metrics;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using System.Text.Json.Serialization;

namespace CallControl.Plugin.Webex;

public enum WebexMessageType
{
  CallEvent,
  DialOut,
  DeviceEvent,
  RestartPipe
}

public enum WebexDeviceState
{
  DeviceAdded,
  DeviceRemoved,
  GetActiveDevice,
  SetActiveDevice,
  UnknownDevState,
}

/// <summary>
/// CallIdle is 0, MuteOn is 11 and UnknownState is 20, the same as JabberCallState.
/// </summary>
public enum WebexCallState
{
  CallIdle,
  HookUndocked,
  HookDocked,
  HookIdle,
  BaseEvent,
  Hook,
  AcceptCall,
  TerminateCall,
  CallEnded,
  HoldCall,
  ResumeCall,
  MuteOn,
  MuteOff,
  DTMFKey,
  RejectCall,
  IncomingCall,
  OutgoingCall,
  AnsweredCall,
  InsertCall,
  DeviceChanged,
  UnknownState
}
