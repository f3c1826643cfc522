namespace LensControlService.CloudConnectivity.Authentication;

/// <summary>
/// Signs in to Lens Cloud with client credentials.
/// </summary>
public interface ILensAuth
{
    /// <summary>
    /// True only for a parseable token that expires more than one minute from now.
    /// </summary>
    Task<bool> IsJWTValid(string jwt);

    Task<string> GetJWTForClientCredentialsAsync(string clientId, string secret, CancellationToken cancellationToken);
}
