using System.Diagnostics.CodeAnalysis;
using LensControlService.Utilities;

namespace LensControlService.Events;

/// <summary>
///   An update to the primary device configuration
/// </summary>
public record PrimaryDeviceUpdated : IEvent
{
  /// <summary>
  ///   The primary device ID. See <see cref="Messages.PolyDeviceIdType"/> for valid formats.
  /// </summary>
  /// <remarks>
  ///   Examples:
  ///   - "6001-6501" (USB device with usbVidPid=6001-6501)
  ///   - "AA:BB:CC:DD:EE:FF" (BLE/MAC address)
  ///   - "VeloManager" (Velo, usually displayed as Velo serial number)
  /// </remarks>
  public string DeviceId { get; init; } = string.Empty;

  /// <summary>
  ///   Whether audio input is muted for the primary device.
  /// </summary>
  public bool IsMuted { get; init; }

  /// <summary>
  ///   The name of the primary device.
  /// </summary>
  public string Name { get; init; } = string.Empty;

  /// <summary>
  ///   Whether end call notification is enabled.
  /// </summary>
  public bool NotifyEndCall { get; init; }

  /// <summary>
  ///   Audio control setting for playing of PC sounds.
  /// </summary>
  public AgentAudioControl PlayPCAudio { get; init; }

  /// <summary>
  ///   Audio control setting for voice note recording.
  /// </summary>
  public AgentAudioControl RecordVoiceNotes { get; init; }
}
