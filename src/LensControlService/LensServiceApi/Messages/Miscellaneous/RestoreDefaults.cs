namespace LensControlService.LensServiceApi.Messages.Miscellaneous
{
    /// <summary>
    /// Request to restore default settings.
    /// </summary>
    /// <seealso cref="LensControlService.LensServiceApi.Messages.LensClientApiMessage" />
    public record RestoreDefaults : LensClientApiMessage;
}
