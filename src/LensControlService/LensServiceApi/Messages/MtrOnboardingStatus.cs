namespace LensControlService.LensServiceApi.Messages;

using LensControlService.Utilities;

/// <summary>
/// A message to communicate the state of the onboarding process
/// </summary>
public record MtrOnboardingStatus : LensClientApiMessage
{
    /// <summary>
    /// The provisioning pin
    /// </summary>
    public string Pin { get; init; } = string.Empty;

    /// <summary>
    /// The bots provisioning url
    /// </summary>
    public string OnboardingQrUrl { get; init; } = string.Empty;

    /// <summary>
    /// An url to use for manual onboarding
    /// </summary>
    public string OnboardingUrl { get; init; } = string.Empty;

    /// <summary>
    /// Timestamp indicating when the provisioning pin will expire
    /// </summary>
    public long PinExpiration { get; init; } = 0;

    /// <summary>
    /// The tenant for the device being onboarded
    /// </summary>
    public string TenantId { get; init; } = string.Empty;

    /// <summary>
    /// The device id for the MTR Windows instance
    /// </summary>
    public string MtrDeviceId { get; init; } = string.Empty;

    /// <summary>
    /// The current software version of the MTR client application
    /// </summary>
    public string SoftwareVersion { get; init; } = string.Empty;

    /// <summary>
    /// The current onboarding status
    /// </summary>
    public MtrOnboarding Status { get; init; }

    /// <summary>
    /// The expiration time of the pin
    /// </summary>
    public DateTime PinExpiresAt { get; init; } = DateTime.MinValue;

    /// <summary>
    /// The subject of the user performing the onboarding
    /// </summary>
    public string UserSubject { get; init; } = string.Empty;

    /// <summary>
    /// The state of the iot connection for the device
    /// </summary>
    public IotConnectionState IotConnectionState { get; init; } = IotConnectionState.Disconnected;
}
