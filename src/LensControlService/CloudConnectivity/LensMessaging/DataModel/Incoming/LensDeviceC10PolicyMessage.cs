/*
 * An incoming lens message that adds a raw string Payload, empty by default.
 */
namespace LensControlService.CloudConnectivity.LensMessaging.DataModel.Incoming;

public record LensDeviceC10PolicyMessage: IncomingLensMessage
{
    public string Payload { get; init; } = string.Empty;
}
