/*
 * Response envelope under the C10 command name, where Payload defaults to empty and FrameId stays
 * null unless set.
 */
namespace LensControlService.CloudConnectivity.LensMessaging.DataModel;

public record LensDeviceC10PolicyMessageResponse : ILensMessage
{
    public string Name { get; init; } = LensMessageNames.C10Command;
    public string Type { get; init; } = "response";
    public string? FrameId { get; init; }
    public string Payload { get; init; } = string.Empty;
}
