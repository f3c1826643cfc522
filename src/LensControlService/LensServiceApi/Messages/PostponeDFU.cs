namespace LensControlService.LensServiceApi.Messages;

public record PostponeDFU : LensClientApiMessage
{
    //do not use outside of application
    public PostponeDFU() { }

    /// <summary>
    /// Unlike the init-only properties of the other messages, this one can change after
    /// construction.
    /// </summary>
    public string DeviceId { get; set; } = string.Empty;
}
