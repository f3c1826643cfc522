using LensControlService.Utilities;

namespace LensControlService.BraroRa;

/// <summary>
/// The states of the components of a multi-component device (earbuds) as the device bus reports them.
/// </summary>
public record BusMultiComponentState
{
    /// <summary>The state of the left earbud.</summary>
    public DeviceState LeftEarbud { get; init; }

    /// <summary>The state of the right earbud.</summary>
    public DeviceState RightEarbud { get; init; }
}
