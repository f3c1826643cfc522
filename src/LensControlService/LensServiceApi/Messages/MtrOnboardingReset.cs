namespace LensControlService.LensServiceApi.Messages;

using LensControlService.Utilities;

/// <summary>
/// A message to reset onboarding
/// </summary>
public record MtrOnboardingReset : LensClientApiMessage
{
    /// <summary>
    /// Defaults to false when a sender leaves this flag unset.
    /// </summary>
    public bool SkipUnregisterDevice { get; init; } = false;
}
