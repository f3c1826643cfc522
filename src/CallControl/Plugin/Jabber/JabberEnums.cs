/*
 * Declares the message, device-state and call-state enums for the Jabber plugin. No member sets a
 * value, so each number is its position counting from zero, and reordering members renumbers them.
 */
using CallControl.Plugins;
using Microsoft.Win32;
using System.Diagnostics.Metrics;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using System.Text.Json.Serialization;


namespace CallControl.Plugin.Jabber;
public enum MessageType
{
  CallEvent,
  DialOut,
  DeviceEvent,
  RestartPipe
}

public enum DeviceState
{
  DeviceAdded,
  DeviceRemoved,
  GetActiveDevice,
  SetActiveDevice,
  UnknownDevState,
}

/// <summary>
/// Has 21 members, running from CallIdle at 0 to UnknownState at 20. For example, MuteOn is 11.
/// </summary>
public enum JabberCallState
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
