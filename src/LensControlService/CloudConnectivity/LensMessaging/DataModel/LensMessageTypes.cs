/*
 * Holds the message type string used for telemetry messages.
 */
namespace LensControlService.CloudConnectivity.LensMessaging.DataModel;

internal class LensMessageTypes
{
    public const string Telemetry = "telemetry";
}
