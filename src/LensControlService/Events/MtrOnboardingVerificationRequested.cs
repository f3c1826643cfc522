/*
 * Event with no payload, used as a request to verify onboarding.
 */
namespace LensControlService.Events;

public record MtrOnboardingVerificationRequested : IEvent;
