namespace LensControlService.CloudConnectivity.LensMessaging.DataModel.Outgoing;

/// <summary>
/// A Lens message defines the fields that define a Lens message.
/// </summary>
public record LensMessage : ILensMessage
{
    /// <summary>
    /// Initializes a new instance of the <see cref="LensMessage"/> class.
    /// </summary>
    public LensMessage()
    {
        // Every instance gets a new random frame id. The constructor runs before any object
        // initializer, so init values set by the caller replace these defaults.
        FrameId = Guid.NewGuid().ToString();
        Name = "LENS_APP";
        AppName = string.Empty;
        Type = "telemetry";
    }

    /// <inheritdoc />
    public string FrameId { get; init; }

    /// <inheritdoc />
    public string Name { get; init; }

    /// <inheritdoc />
    public string AppName { get; init; }

    /// <inheritdoc />
    public string Type { get; init; }

    /// <summary>
    /// The data.
    /// </summary>
    public LensMessagePayload? Payload { get; init; }

    /// <summary>
    /// The source device identifier.
    /// </summary>
    public string? DeviceId { get; init; }
}
