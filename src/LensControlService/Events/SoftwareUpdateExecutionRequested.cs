using LensControlService.Utilities;

namespace LensControlService.Events;

/// <summary>
/// Represents a request to execute a software update for a specific component to a target version.
/// </summary>
public record SoftwareUpdateExecutionRequested : IEvent
{
    /// <summary>
    /// Gets the name of the component to which the update will be applied.
    /// </summary>
    public string Component { get; init; } = string.Empty;

    /// <summary>
    /// Gets the version of the software to which the component should be updated.
    /// </summary>
    public string TargetVersion { get; init; } = string.Empty;
}
