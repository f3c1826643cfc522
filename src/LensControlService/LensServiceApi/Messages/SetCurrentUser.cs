using Destructurama.Attributed;

namespace LensControlService.LensServiceApi.Messages;

public record GetJWTForTenantToken : LensClientApiMessage
{
    //do not use outside of application
    public GetJWTForTenantToken() { }

    /// <summary>
    /// Logs show only the first 3 characters, followed by ***.
    /// </summary>
    [LogMasked(Text = "***", ShowFirst = 3)]
    public string TenantToken { get; init; } = string.Empty;
}

public record LogCurrentUserOut : LensClientApiMessage
{
    //do not use outside of application
    public LogCurrentUserOut() { }

    public string TenantId { get; init; } = string.Empty;
}

public record SetCurrentUserCredentials : LensClientApiMessage
{
    //do not use outside of application
    public SetCurrentUserCredentials() { }

    public string TenantId { get; init; } = string.Empty;

    /// <summary>
    /// Logs show only the first 20 characters, followed by ******.
    /// </summary>
    [LogMasked(Text = "******", ShowFirst = 20)]
    public string JwtToken { get; init; }

    [LogMasked(Text = "***", ShowFirst = 3)]
    public string TenantToken { get; init; }
}
