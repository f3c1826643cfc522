/*
 * Request message asking for the policy capabilities of one device, identified by device id and
 * product id.
 */
namespace LensControlService.CloudConnectivity.LensMessaging.DataModel;

public record PushDevicePolicyCapabilitiesRequest : ILensMessage
{
    public string Name { get; init; } = "push-device-policy-capabilities";
    /// <summary>
    /// Each new instance gets a fresh GUID unless an initializer supplies a frame id.
    /// </summary>
    public string FrameId { get; init; } = Guid.NewGuid().ToString();

    public string Type { get; init; } = "request";
    public PayloadSchema Payload { get; init; } = default!;

    public record PayloadSchema
    {
        public string DeviceId { get; init; } = string.Empty;
        public string ProductId { get; init; } = string.Empty;
    }
}
