using System.Diagnostics.CodeAnalysis;
using LensControlService.Utilities.Device;

namespace LensControlService.Utilities;

/// <summary>
///     A container for the communication link state between one earbud and its peer and
///     which of the two is acting as the primary device.
/// </summary>
public record EarbudPeerConnectionStatus
{
    /// <summary>
    ///     Whether this earbud is the primary device in the pair.
    /// </summary>
    public required bool IsPrimaryDevice { get; init; }

    /// <summary>
    ///     A description from the SDK of the device <seealso cref="LinkStatus.STATE_PLAY" />,
    ///     <seealso cref="LinkStatus.STATE_STANDBY" /> or anything else except <seealso cref="LinkStatus.STATE_LINKLOST" />
    ///     the SDK might add in the future.
    /// </summary>
    public required string Status { get; init; }

    /// <summary>
    ///     The side of playback this device is assigned to after pairing. <seealso cref="EarbudSide.None" />
    ///     indicates the position of the device in the case is yet to be determined.
    /// </summary>
    public required EarbudSide EarbudSide { get; init; }
}
