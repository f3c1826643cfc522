/*
 * Immutable event describing a device's onboarding progress, with links and a PIN for finishing
 * onboarding. String fields default to empty, so they are null only if set so explicitly.
 */
using Destructurama.Attributed;

using LensControlService.Utilities;

namespace LensControlService.Events;

public record MtrOnboardingStatusChanged : IEvent
{
    public string TenantId { get; init; } = string.Empty;

    public string MtrDeviceId { get; init; } = string.Empty;

    public MtrOnboarding Status { get; init; }

    public string OnboardingUrl { get; init; } = string.Empty;

    public string OnboardingQrUrl { get; init; } = string.Empty;

    /// <summary>
    /// Destructurama attributes mask the PIN and its expiration when this record is destructured
    /// into Serilog logs.
    /// </summary>
    [NotLoggedIfNull][LogMasked]
    public string Pin { get; init; } = string.Empty;

    [NotLoggedIfNull][LogMasked]
    public long PinExpiration { get; init; }

    public DateTime PinExpiresAt { get; init; } = DateTime.MinValue;

    public string UserSubject { get; init; } = string.Empty;

    public IotConnectionState IotConnectionState { get; init; } = IotConnectionState.Disconnected;
}
