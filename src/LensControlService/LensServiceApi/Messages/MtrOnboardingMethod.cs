namespace LensControlService.LensServiceApi.Messages;

using LensControlService.Utilities;

/// <summary>
///  A message to select an onboarding method
/// </summary>
public record MtrOnboardingMethod : LensClientApiMessage
{
    /// <summary>
    /// The user selected onboarding method
    /// </summary>
    public MtrOnboarding SelectedOnboardingMethod { get; init; }
}
