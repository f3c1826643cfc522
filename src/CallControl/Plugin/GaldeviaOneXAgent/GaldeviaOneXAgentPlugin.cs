/*
 * Bridges a call-control plugin host and the LegacyHost pipe. Host requests become binary command
 * records, and pipe events become BasePlugin callbacks. Initialize hooks the pipe client's event,
 * starts it, and asks the host for a headset device. SetActiveDevice and ResetActiveDevice tell
 * the other side a device connected or disconnected. Pipe events are dropped while no device is
 * active; otherwise each one updates callState and activeCallId and then raises the matching
 * callback. Call ids cross the pipe as 32-bit numbers and are carried to the host as Guids whose
 * first four bytes hold that number.
 */
using System.Runtime.InteropServices;
using CallControl.Plugins;
using Microsoft.Extensions.Logging;

namespace CallControl.Plugin.GaldeviaOneXAgent;

/// <summary>
/// These numbers are what arrive in GaldeviaOneXAgentEvent.state. The struct is copied byte for
/// byte off the pipe, so renumbering a member changes what each received value means.
/// </summary>
public enum GaldeviaOneXAgentCallEventState
{
  AnsweredCall = 0,
  IncomingCall = 1,
  MuteOnCall = 2,
  OutgoingCall = 3,
  TerminateCall = 4,
  InsertCall = 5,
  ResumeCall = 6,
  HoldCall = 7,
  MuteOffCall = 8,
  DeviceConnected = 9
}

/// <summary>
/// Written as-is into the command record, so each number is the value the other side sees. For
/// example, MuteOnCall is sent as 11.
/// </summary>
public enum GaldeviaOneXAgentCallCommandState
{
  Unknown = 0,
  AcceptCall = 1,
  TerminateCall = 2,
  HoldCall = 3,
  ResumeCall = 4,
  MuteOnCall = 11,
  MuteOffCall = 12,
  DeviceConnected = 13,
  DeviceDisconnected = 14
};

/// <summary>
/// Marshalled directly from the pipe. The field order and types fix an 8-byte layout: a 4-byte
/// state, a 2-byte value and 2 bytes of padding.
/// </summary>
public struct GaldeviaOneXAgentEvent
{
  public GaldeviaOneXAgentCallEventState state;
  /// <summary>
  /// For call events this is the call id, copied into activeCallId.
  /// </summary>
  public ushort eventValue;

  public GaldeviaOneXAgentEvent(GaldeviaOneXAgentCallEventState state, ushort eventValue)
  {
    this.state = state;
    this.eventValue = eventValue;
  }
}

/// <summary>
/// Serialized with Marshal into 8 bytes: a 4-byte state followed by a 4-byte callId.
/// </summary>
public struct GaldeviaOneXAgentCommand
{
  public GaldeviaOneXAgentCallCommandState state;
  public uint callId;

  public GaldeviaOneXAgentCommand(GaldeviaOneXAgentCallCommandState state, uint callId,
    int isCCAppDevicePresent)
  {
    this.state = state;
    this.callId = callId;
  }
}

public class GaldeviaOneXAgentPlugin(
  ILoggerFactory loggerFactory,
  Guid pluginGuid,
  int pluginId,
  string pluginName) : BasePlugin(pluginGuid, pluginId, pluginName),
  IDisposable
{
  private readonly ILogger<GaldeviaOneXAgentPlugin> logger = loggerFactory.CreateLogger<GaldeviaOneXAgentPlugin>();
  /// <summary>
  /// Each plugin builds and owns its own pipe client and disposes it in Dispose.
  /// </summary>
  private readonly IGaldeviaOneXAgentLegacyHostPipeClient pipeLegacyHostClient = new GaldeviaOneXAgentLegacyHostPipeClient(loggerFactory.CreateLogger<GaldeviaOneXAgentLegacyHostPipeClient>());
  /// <summary>
  /// The id from the last call event. It is 0 when there is no call, and it is the callId sent with
  /// mute and device-change commands.
  /// </summary>
  private uint activeCallId;
  private IDevice? activeDevice = null;
  private int disposed = 0;
  private readonly CancellationTokenSource cts = new();
  /// <summary>
  /// Ringing, InCall, Muted and OnHold flags. The event handlers set them and SendFlashRequest
  /// reads them.
  /// </summary>
  private readonly CallStateInfo callState = new();
  private readonly object activeDeviceLock = new();

  public override string PluginVersion => 
    string.Empty;

  public override string PluginActiveDeviceName
  {
    get
    {
      lock (activeDeviceLock)
      {
        return activeDevice?.GetDeviceInterfaceFriendlyName() ?? string.Empty;
      }
    }
  }

  public override void Dispose()
  {
    // Only the first Dispose runs the cleanup. ResetActiveDevice comes before Stop so its
    // DeviceDisconnected command can still reach a connected pipe; after Stop the stream is gone
    // and the command would be dropped.
    bool wasDisposed = Interlocked.Exchange(ref disposed, 1) == 1;
    if (wasDisposed)
    {
      return;
    }

    cts.Cancel();
    cts.Dispose();

    ResetActiveDevice();
    pipeLegacyHostClient.Stop();
    pipeLegacyHostClient.OnLegacyHostEvent -= OnGaldeviaOneXAgentEventHandler;
    pipeLegacyHostClient.Dispose();
  }

  public override bool Initialize()
  {
    try
    {
      logger.LogInformation("Initializing GaldeviaOneXAgent Plugin");

      // Clears any device left from an earlier run. If none is set, it only logs.
      ResetActiveDevice();
      // Subscribes before Start, so no event the loop raises can arrive before the handler is
      // attached.
      pipeLegacyHostClient.OnLegacyHostEvent += OnGaldeviaOneXAgentEventHandler;
      pipeLegacyHostClient.Start();
      OnActiveDeviceRequested(SupportedDeviceConnectionType.Headset);
      
      return true;
    }
    catch (Exception ex)
    {
      logger.LogError(ex, "Failed to initialize GaldeviaOneXAgent plugin");

      try
      {
        pipeLegacyHostClient.Stop();
      }
      catch (Exception stopEx)
      {
        logger.LogError(stopEx, "Error stopping legacy host pipe client during cleanup");
      }
    }

    return false;
  }

  public override void ResetActiveDevice()
  {
    try
    {
      // The lock covers only the null check. The callbacks and the pipe send below run outside it.
      lock (activeDeviceLock)
      {
        if (activeDevice is null)
        {
          logger.LogWarning("ResetActiveDevice() GaldeviaOneXAgent plugin has no active device set!");
          return;
        }
      }

      logger.LogInformation("ResetActiveDevice() GaldeviaOneXAgent plugin reset active device");

      OnDeviceReset(activeDevice);
      
      // Clears the call flags and id, so the next device starts with no call.
      callState.Reset();
      activeCallId = 0;

      lock (activeDeviceLock)
      {
        activeDevice = null;
      }

      // Sent after activeCallId is cleared, so the disconnect command carries callId 0.
      SendOnDeviceChangedCommand(GaldeviaOneXAgentCallCommandState.DeviceDisconnected);
    }
    catch (Exception ex)
    {
      logger.LogError(ex, "Failed to reset active device in GaldeviaOneXAgent plugin");
    }
  }

  /// <summary>
  /// The Guid is reduced to its first four bytes (see GuidToUInt) before being sent.
  /// </summary>
  public override void SendAnswerCallRequest(Guid callId)
  {
    try
    {
      SendGaldeviaOneXAgentAcceptCallCommand(GuidToUInt(callId));
    }
    catch (Exception ex)
    {
      logger.LogError(ex, "Failed to send answer call command to GaldeviaOneXAgent");
    }
  }

  public override void SendEndCallRequest(Guid callId)
  {
    try
    {
      SendGaldeviaOneXAgentTerminateCallCommand(GuidToUInt(callId));
    }
    catch (Exception ex)
    {
      logger.LogError(ex, "Failed to send terminate call command to GaldeviaOneXAgent");
    }
  }

  /// <summary>
  /// Chooses hold or resume from callState.OnHold. That flag changes only when the pipe reports
  /// HoldCall or ResumeCall, not when a command is sent.
  /// </summary>
  public override void SendFlashRequest(Guid callId)
  {
    try
    {
      if (!callState.OnHold)
      {
        SendHoldCallRequest(callId);
      }
      else
      {
        SendResumeCallRequest(callId);
      }
    }
    catch (Exception ex)
    {
      logger.LogError(ex, "Failed to send flash call command to GaldeviaOneXAgent");
    }
  }

  public override void SendHoldCallRequest(Guid callId)
  {
    try
    {
      SendGaldeviaOneXAgentHoldCallCommand(GuidToUInt(callId));
    }
    catch (Exception ex)
    {
      logger.LogError(ex, "Failed to send hold call command to GaldeviaOneXAgent");
    }
  }

  public override void SendRejectCallRequest(Guid callId)
  {
    // Not supported
  }

  public override void SendResumeCallRequest(Guid callId)
  {
    try
    {
      SendGaldeviaOneXAgentResumeCallCommand(GuidToUInt(callId));
    }
    catch (Exception ex)
    {
      logger.LogError(ex, "Failed to send resume call command to GaldeviaOneXAgent");
    }
  }

  /// <summary>
  /// Mute commands carry activeCallId rather than a host-supplied id.
  /// </summary>
  public override void SendSetMuteRequest(bool isMute)
  {
    try
    {
      SendGaldeviaOneXAgentMuteCommand(isMute);
    }
    catch (Exception ex)
    {
      logger.LogError(ex, "Failed to send mute device command to GaldeviaOneXAgent");
    }
  }

  /// <summary>
  /// Re-selecting the same device, with ids compared ignoring case, returns true with no change. A
  /// different device first resets the old one, which sends DeviceDisconnected. The new device is
  /// then stored and announced with DeviceConnected.
  /// </summary>
  public override bool SetActiveDevice(IDevice dev)
  {
    try
    {
      lock (activeDeviceLock)
      {
        if (activeDevice != null && string.Equals(activeDevice.GetId(), dev.GetId(),
          StringComparison.OrdinalIgnoreCase))
        {
          logger.LogWarning("SetActiveDevice() GaldeviaOneXAgent plugin already has set the same device!");
          return true;
        }
      }

      ResetActiveDevice();
      
      logger.LogInformation("SetActiveDevice() GaldeviaOneXAgent plugin set new active device " +
                                  $"{dev.GetDeviceInterfaceFriendlyName()}");

      lock (activeDeviceLock)
      {
        activeDevice = dev;
      }

      OnDeviceActivated(dev);
      SendOnDeviceChangedCommand(GaldeviaOneXAgentCallCommandState.DeviceConnected);
      
      return true;
    }
    catch (Exception ex)
    {
      logger.LogError(ex, "Failed to set active device in GaldeviaOneXAgent");
    }

    return false;
  }

  private void SendGaldeviaOneXAgentAcceptCallCommand(uint callId)
  {
    // A struct local. Both fields are assigned below before it is passed on.
    GaldeviaOneXAgentCommand command;

    lock (activeDeviceLock)
    {
      command.state = GaldeviaOneXAgentCallCommandState.AcceptCall;
      command.callId = callId;
    }

    pipeLegacyHostClient.SendMessage(command);
  }

  private void SendGaldeviaOneXAgentTerminateCallCommand(uint callId)
  {
    GaldeviaOneXAgentCommand command;

    lock (activeDeviceLock)
    {
      command.state = GaldeviaOneXAgentCallCommandState.TerminateCall;
      command.callId = callId;
    }

    pipeLegacyHostClient.SendMessage(command);
  }

  private void SendGaldeviaOneXAgentMuteCommand(bool isMute)
  {
    GaldeviaOneXAgentCommand command;

    lock (activeDeviceLock)
    {
      command.state = isMute
        ? GaldeviaOneXAgentCallCommandState.MuteOnCall
        : GaldeviaOneXAgentCallCommandState.MuteOffCall;

      command.callId = activeCallId;
    }

    pipeLegacyHostClient.SendMessage(command);
  }

  private void SendGaldeviaOneXAgentHoldCallCommand(uint callId)
  {
    GaldeviaOneXAgentCommand command;

    lock (activeDeviceLock)
    {
      command.state = GaldeviaOneXAgentCallCommandState.HoldCall;
      command.callId = callId;
    }

    pipeLegacyHostClient.SendMessage(command);
  }

  private void SendGaldeviaOneXAgentResumeCallCommand(uint callId)
  {
    GaldeviaOneXAgentCommand command;

    lock (activeDeviceLock)
    {
      command.state = GaldeviaOneXAgentCallCommandState.ResumeCall;
      command.callId = callId;
    }

    pipeLegacyHostClient.SendMessage(command);
  }

  private void SendOnDeviceChangedCommand(GaldeviaOneXAgentCallCommandState state)
  {
    GaldeviaOneXAgentCommand command;

    lock (activeDeviceLock)
    {
      command.state = state;
      command.callId = activeCallId;
    }

    pipeLegacyHostClient.SendMessage(command);
  }

  /// <summary>
  /// Called on the pipe client's background thread. States with no case here, such as InsertCall,
  /// are ignored.
  /// </summary>
  private void OnGaldeviaOneXAgentEventHandler(GaldeviaOneXAgentEvent GaldeviaOneXAgentEvent)
  {
    lock (activeDeviceLock)
    {
      if (activeDevice is null)
      {
        return;
      }
    }

    switch (GaldeviaOneXAgentEvent.state)
    {
      case GaldeviaOneXAgentCallEventState.IncomingCall:
        HandleIncomingCall(GaldeviaOneXAgentEvent);
        break;
      case GaldeviaOneXAgentCallEventState.OutgoingCall:
        HandleOutgoingCall(GaldeviaOneXAgentEvent);
        break;
      case GaldeviaOneXAgentCallEventState.TerminateCall:
        HandleTerminateCall(GaldeviaOneXAgentEvent);
        break;
      case GaldeviaOneXAgentCallEventState.AnsweredCall:
        HandleAnsweredCall(GaldeviaOneXAgentEvent);
        break;
      case GaldeviaOneXAgentCallEventState.MuteOnCall:
        HandleMuteOn(GaldeviaOneXAgentEvent);
        break;
      case GaldeviaOneXAgentCallEventState.HoldCall:
        HandleHoldCall(GaldeviaOneXAgentEvent);
        break;
      case GaldeviaOneXAgentCallEventState.ResumeCall:
        HandleResumeCall(GaldeviaOneXAgentEvent);
        break;
      case GaldeviaOneXAgentCallEventState.MuteOffCall:
        HandleMuteOff(GaldeviaOneXAgentEvent);
        break;
      // Answers the other side's device query with the current device presence, carrying
      // activeCallId.
      case GaldeviaOneXAgentCallEventState.DeviceConnected:
      {
        bool isCCAppDevicePresent = activeDevice != null;
        GaldeviaOneXAgentCallCommandState state = isCCAppDevicePresent
          ? GaldeviaOneXAgentCallCommandState.DeviceConnected
          : GaldeviaOneXAgentCallCommandState.DeviceDisconnected;
        SendOnDeviceChangedCommand(state);
        break;
      }
    }
  }
  
  /// <summary>
  /// Puts the number in the first four bytes of an otherwise zero Guid. For example, 5 becomes the
  /// bytes 05 00 00 00 on a little-endian machine, which the Guid constructor reads as
  /// 00000005-0000-0000-0000-000000000000.
  /// </summary>
  public static Guid UIntToGuid(uint value)
  {
    var bytes = new byte[16];
    BitConverter.GetBytes(value).CopyTo(bytes, 0);
    return new Guid(bytes);
  }

  /// <summary>
  /// The inverse of UIntToGuid. For a Guid not made by it, the other 12 bytes are discarded, so
  /// Guids that differ only there map to the same id.
  /// </summary>
  public static uint GuidToUInt(Guid guid)
  {
    var bytes = guid.ToByteArray();
    return BitConverter.ToUInt32(bytes, 0);
  }

  /// <summary>
  /// A new ringing call replaces any earlier flags. The ushort eventValue widens to the uint call
  /// id.
  /// </summary>
  private void HandleIncomingCall(GaldeviaOneXAgentEvent GaldeviaOneXAgentMessage)
  {
    callState.Reset();
    callState.Ringing = true;
    activeCallId = GaldeviaOneXAgentMessage.eventValue;

    OnIncomingCallRinging(UIntToGuid(activeCallId));
  }

  private void HandleOutgoingCall(GaldeviaOneXAgentEvent GaldeviaOneXAgentMessage)
  {
    callState.Reset();
    callState.InCall = true;
    activeCallId = GaldeviaOneXAgentMessage.eventValue;

    OnOutgoingCallStarted(UIntToGuid(activeCallId));
  }

  /// <summary>
  /// Ends every call, whatever id the event carries.
  /// </summary>
  private void HandleTerminateCall(GaldeviaOneXAgentEvent GaldeviaOneXAgentMessage)
  {
    callState.Reset();
    activeCallId = 0;

    OnAllCallsEnded();
  }

  private void HandleAnsweredCall(GaldeviaOneXAgentEvent GaldeviaOneXAgentMessage)
  {
    callState.Reset();
    callState.InCall = true;
    activeCallId = GaldeviaOneXAgentMessage.eventValue;

    OnCallAccepted(UIntToGuid(activeCallId));
  }

  /// <summary>
  /// Raised only while in a call and not already muted, so a repeated MuteOnCall gives no second
  /// callback. A ringing call has InCall false, so it is ignored here too.
  /// </summary>
  private void HandleMuteOn(GaldeviaOneXAgentEvent GaldeviaOneXAgentMessage)
  {
    if (!callState.InCall || callState.Muted)
    {
      return;
    }

    callState.Muted = true;
    activeCallId = GaldeviaOneXAgentMessage.eventValue;

    OnMixerMuted(Guid.Empty);
  }

  private void HandleMuteOff(GaldeviaOneXAgentEvent GaldeviaOneXAgentMessage)
  {
    if (!callState.InCall || !callState.Muted)
    {
      return;
    }

    callState.Muted = false;
    activeCallId = GaldeviaOneXAgentMessage.eventValue;

    OnMixerUnmuted(Guid.Empty);
  }

  /// <summary>
  /// Same gating as mute: a hold outside a call, or a hold that repeats, is ignored.
  /// </summary>
  private void HandleHoldCall(GaldeviaOneXAgentEvent GaldeviaOneXAgentMessage)
  {
    if (!callState.InCall || callState.OnHold)
    {
      return;
    }

    callState.OnHold = true;
    activeCallId = GaldeviaOneXAgentMessage.eventValue;

    OnCallHeld(UIntToGuid(activeCallId));
  }

  private void HandleResumeCall(GaldeviaOneXAgentEvent GaldeviaOneXAgentMessage)
  {
    if (!callState.InCall || !callState.OnHold)
    {
      return;
    }

    callState.OnHold = false;
    activeCallId = GaldeviaOneXAgentMessage.eventValue;

    OnCallResumed(UIntToGuid(activeCallId));
  }
}
