/*
 * Message record describing one DFU run for a device; DfuType defaults to NewestAvailableFirmware.
 */
namespace LensControlService.LensServiceApi.Messages;

public record ScheduleDfuExecution : LensClientApiMessage
{
    //do not use outside of application
    public ScheduleDfuExecution(){}

    /// <summary>
    /// Settable after construction, unlike the init-only members.
    /// </summary>
    public Guid Id { get; set; }
    public string DeviceId { get; init; } = string.Empty;
    public DfuExecutionType DfuType { get; init; } = DfuExecutionType.NewestAvailableFirmware;
    /// <summary>
    /// These firmware fields have no default and stay null unless supplied.
    /// </summary>
    public string FirmwareId { get; init; }
    public string FirmwareFile { get; init; }
    public string FirmwareVersion { get; init; }
}
