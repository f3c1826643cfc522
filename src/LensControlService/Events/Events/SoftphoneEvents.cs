using LensControlService.Events.Data;

namespace LensControlService.Events.Events;

/// <summary>A client registers the softphones it handles.</summary>
public record SoftphonesRegistrationRequested : IEvent
{
    /// <summary>Gets the softphones.</summary>
    public List<SoftphoneData> Softphones { get; init; } = [];
}

/// <summary>A client reports the status of one of its softphones.</summary>
public record SoftphoneStatusChangeRequested : IEvent
{
    /// <summary>Gets the softphone.</summary>
    public SoftphoneData Softphone { get; init; } = new();
}

/// <summary>The registered softphones have changed.</summary>
public record RegisteredSoftphonesChanged : IEvent
{
    /// <summary>Gets all registered softphones.</summary>
    public List<SoftphoneData> Softphones { get; init; } = [];
}

/// <summary>The status of a registered softphone has changed.</summary>
public record SoftphoneStatusChangeApplied : IEvent
{
    /// <summary>Gets the softphone.</summary>
    public SoftphoneData Softphone { get; init; } = new();
}
