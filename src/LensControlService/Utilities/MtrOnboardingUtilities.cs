/*
 * Tells whether an MtrOnboarding state is PinCodeSelected, PinCodeReceived or
 * OnboardedWithPinCode; any other value gives false.
 */
using LensControlService.Interfaces;
using LensControlService.Interfaces.Database;

namespace LensControlService.Utilities
{
    public static class MtrOnboardingUtilities
    {
        public static bool IsPinCodeOnboardingPath(MtrOnboarding state)
        {
            return state is MtrOnboarding.PinCodeSelected or MtrOnboarding.PinCodeReceived or MtrOnboarding.OnboardedWithPinCode;
        }
    }
}
