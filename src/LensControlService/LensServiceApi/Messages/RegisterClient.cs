namespace LensControlService.LensServiceApi.Messages;

/// <summary>
/// Registers a client and the messages it subscribes to.
/// </summary>
public record RegisterClient : LensClientApiMessage
{
    public string Name { get; init; } = string.Empty;
    public List<string> Subscriptions { get; init; } = [];

    public void SubscribeTo<T>() where T : LensClientApiMessage
    {
        // Stores the bare type name without namespace; repeated calls add duplicate entries.
        Subscriptions.Add(typeof(T).Name);
    }
    public bool UseEncryption { get; init; } = false;
    /// <summary>
    /// Optional key for encryption
    /// </summary>
    public string? PublicKey { get; init; } = null;
}
