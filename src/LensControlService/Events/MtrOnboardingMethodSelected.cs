using LensControlService.Utilities;

namespace LensControlService.Events;

/// <summary>
/// Event emitted when an onboarding method is selected
/// </summary>
public record MtrOnboardingMethodSelected : IEvent
{
	/// <summary>
	/// If left unset, this holds the enum's zero value.
	/// </summary>
	public MtrOnboarding SelectedOnboardingMethod { get; init; }
}
