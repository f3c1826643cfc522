/*
 * Builds the INIT request envelope, and each instance gets a fresh GUID frame id unless one is
 * supplied.
 */
namespace LensControlService.CloudConnectivity.LensMessaging.DataModel;

public record InitMessage : ILensMessage
{
    public string Name { get; init; } = "INIT";
    public string FrameId { get; init; } = Guid.NewGuid().ToString();
    public string Type { get; init; } = "request";
    public InitData? Payload { get; init; }
}
