using LensControlService.CloudConnectivity.LensMessaging.DataModel.Incoming.Attributes;

namespace LensControlService.CloudConnectivity.LensMessaging.DataModel.Incoming;

/// <summary>
/// Universal messaging interface
/// </summary>
[CloudToDeviceRequest]
public record UniversalLensMessage : IncomingLensMessage
{
    /// <summary>
    /// Payload
    /// </summary>
    public PayloadSchema Payload { get; init; }

    /// <summary>
    /// Incoming lens message payload schema
    /// </summary>
    public record PayloadSchema
    {

        /// <summary>
        /// Onboarding state
        /// </summary>
        public bool IsOnboarded { get; init; }

        /// <summary>
        /// Onboarding code
        /// </summary>
        public string OnboardingCode { get; init; }

        /// <summary>
        /// Timeout for onboarding code to expire through
        /// web portal. 
        /// </summary>
        public int OnboardingCodeExpiration { get; init; }

        /// <summary>
        /// Onboarding URL Link
        /// </summary>
        public string OnboardingUrl { get; init; }

        /// <summary>
        /// Onboarding QR URL link
        /// </summary>
        public string OnboardingQrUrl { get; init; }

        /// <summary>
        /// Device id
        /// </summary>
        public string DeviceId { get; init; }

        /// <summary>
        /// TenantId
        /// </summary>
        public string TenantId { get; init; }

        /// <summary>
        /// linked unique id
        /// </summary>
        public string LinkedDeviceId { get; init; }

        /// <summary>
        /// Frame Id
        /// </summary>
        public string FrameId { get; init; }

        /// <summary>
        /// Attribute schema
        /// </summary>
        public string Attr { get; init; }

        /// <summary>
        /// Message body
        /// </summary>
        public string Message { get; init; }

        /// <summary>
        /// options switches
        /// </summary>
        public OptionsSchema Options { get; init; }
    }

    /// <summary>
    /// Rebooting feature switch options
    /// </summary>
    public record OptionsSchema
    {
        /// <summary>
        /// Keep certificates
        /// </summary>
        public bool KeepCertificates { get; init; }

        /// <summary>
        /// Keep Customer Manifest (CDR)
        /// </summary>
        public bool KeepCdr { get; init; }

        /// <summary>
        /// Keep LCS Home Directory
        /// </summary>
        public bool KeepDirectory { get; init; }

        /// <summary>
        /// Keep lens control service logs directory
        /// </summary>
        public bool KeepLogs { get; init; }

    }
}
