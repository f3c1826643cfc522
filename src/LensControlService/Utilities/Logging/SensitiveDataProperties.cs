namespace LensControlService.Utilities.Logging;

/// <summary>
/// Names of properties whose values must not appear in the logs.
/// </summary>
public static class SensitiveDataProperties
{
    /// <summary>
    /// Property names to mask, compared case-insensitively.
    /// </summary>
    public static List<string> PropertiesToMask { get; } =
    [
        "TenantToken",
        "JWT",
        "JwtToken",
        "UserJWT",
        "DeviceKey",
        "Secret",
        "Password",
        "WifiPassword",
        "ServerPassword"
    ];
}
