namespace LensControlService.CloudConnectivity.LensMessaging.DataModel.Outgoing;

/// <summary>
/// The Lens message payload defines the fields used when sending telemetry messages to the cloud.
/// </summary>
public record LensMessagePayload
{
    /// <summary>
    /// Initializes a new instance of the <see cref="LensMessagePayload"/> class.
    /// </summary>
    public LensMessagePayload()
    {
        // Every payload starts with these defaults. The constructor runs before the object
        // initializer, so a caller can still replace Attr or Version.
        Attr = "hubv3";
        Version = "0.0.1";
    }

    /// <summary>
    /// The attribute.
    /// </summary>
    public string Attr { get; init; }

    /// <summary>
    /// The version.
    /// </summary>
    public string Version { get; init; }

    /// <summary>
    /// The value.
    /// </summary>
    public LensMessagePayloadValue? Value { get; init; }
}
