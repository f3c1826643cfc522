namespace LensControlService.LensServiceApi.Messages;

public record PostponeSoftwareUpdate : LensClientApiMessage
{
    //do not use outside of application
    public PostponeSoftwareUpdate() {}

    /// <summary>
    /// Defaults to an empty string, so an unset Component is never null.
    /// </summary>
    public string Component { get; init; } = string.Empty;
}
