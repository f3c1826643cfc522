/*
 * Event records for login, logout, cloud registration and end-user application registration. Those
 * that carry credentials mask their JWT and tenant-token properties, so logs show only a short
 * prefix.
 */
using Destructurama.Attributed;

namespace LensControlService.Events
{
    /// <summary>
    /// Carries no data, so the record type alone is the signal.
    /// </summary>
    public record UserLoggedOut : IEvent;

    public record UserLoggedOutInClient : IEvent
    {
        public string TenantId { get; init; } = string.Empty;
    }

    public record LensCloudRegistrationComplete : IEvent;

    public record LensCloudRegistrationTerminated : IEvent;

    public record RegisterEndUserApplicationRequested : IEvent
    {
        public string TenantId { get; init; } = string.Empty;
        /// <summary>
        /// Logged as its first 20 characters followed by "******", which keeps log entries for
        /// different tokens apart without showing the whole JWT.
        /// </summary>
        [LogMasked(Text = "******", ShowFirst = 20)] public string JWT { get; init; } = string.Empty;
        public string ProxyAgentVersion { get; init; } = string.Empty;
        public string UserSubject { get; init; } = string.Empty;
        public string ApplicationId { get; init; } = string.Empty;
    }

    /// <summary>
    /// Identifies the user by tenant token and mail, user name and full name, instead of by JWT,
    /// tenant id and subject.
    /// </summary>
    public record RegisterEndUserApplicationWithTenantTokenRequested : IEvent
    {
        [LogMasked(Text = "***", ShowFirst = 3)] public string TenantToken { get; init; } = string.Empty;
        public string ProxyAgentVersion { get; init; } = string.Empty;
        public string Mail { get; init; } = string.Empty;
        public string UserName { get; init; } = string.Empty;
        public string FullName { get; init; } = string.Empty;
        public string ApplicationId { get; init; } = string.Empty;
    }

    public record UserLoggedIn : IEvent
    {
        /// <summary>
        /// Each property defaults to an empty string rather than null when it is not set.
        /// </summary>
        public string TenantId { get; init; } = string.Empty;
        [LogMasked(Text = "******", ShowFirst = 20)] public string JwtToken { get; init; } = string.Empty;
        [LogMasked(Text = "***", ShowFirst = 3)] public string TenantToken { get; init; } = string.Empty;
    }
}
