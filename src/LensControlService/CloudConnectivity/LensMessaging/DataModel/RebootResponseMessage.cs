/*
 * Reboot reply whose FrameId stays null unless set, unlike requests, which generate a GUID.
 */
namespace LensControlService.CloudConnectivity.LensMessaging.DataModel;

public record RebootResponseMessage : ILensMessage
{
    public string Name { get; init; } = "DO_REBOOT";

    public string Type { get; init; } = "response";
    public string FrameId { get; init; } = default!;
    public RebootResponsePayload Payload { get; init; } = default!;
} 
