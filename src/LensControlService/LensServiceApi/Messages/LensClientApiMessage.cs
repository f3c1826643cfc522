/*
 * Base message record with ApiVersion fixed at 1.0.0.
 */
using LensControlService.JsonMessageClient;

namespace LensControlService.LensServiceApi.Messages;

public record LensClientApiMessage : JsonMessage
{
    public string ApiVersion { get; } = "1.0.0";
}
