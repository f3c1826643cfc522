/*
 * Serializable record pairing the device state of the left and right earbud, with its XML type
 * named MultiComponentState.
 */
using System;
using System.Runtime.CompilerServices;
using System.Xml.Serialization;

namespace LensControlService.Utilities
{
  [Serializable]
  [XmlType("MultiComponentState")]
  public record MultiComponentState
  {
    public DeviceState LeftEarbud { get; init; } = default!;

    public DeviceState RightEarbud { get; init; } = default!;

  }
}
