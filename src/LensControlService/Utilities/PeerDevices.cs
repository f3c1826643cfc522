/*
 * Serializable record grouping data for an earbud and its charge case, plus an optional earbud
 * side.
 */
using System;
using System.Runtime.CompilerServices;
using LensControlService.Utilities.Device;

namespace LensControlService.Utilities
{
  [Serializable]
  public record PeerDevices
  {
    public PeerDeviceData Earbud { get; init; } = default!;

    public PeerDeviceData ChargeCase { get; init; } = default!;

    public EarbudSide? EarbudSide { get; init; } = default!;

  }
}
