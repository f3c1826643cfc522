namespace LensControlService.Events;

/// <summary>
/// Request onboarding reset event
/// </summary>
public record MtrOnboardingResetRequested : IEvent
{
    /// <summary>
    /// Defaults to false when not set at creation.
    /// </summary>
    public bool SkipUnregisterDevice { get; init; }
}
