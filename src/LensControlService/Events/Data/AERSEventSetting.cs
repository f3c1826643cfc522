namespace LensControlService.Events.Data;

/// <summary>AERS setting response.</summary>
public record AERSEventSetting
{
    /// <summary>Gets the name of the event.</summary>
    public string Name { get; init; } = string.Empty;

    /// <summary>Gets the value of the event.</summary>
    public string Value { get; init; } = string.Empty;

    /// <summary>Gets the secondary value of the event.</summary>
    public string Value2 { get; init; } = string.Empty;
}
