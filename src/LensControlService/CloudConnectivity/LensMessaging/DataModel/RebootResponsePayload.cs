/*
 * Success starts false and Error starts null until set.
 */
namespace LensControlService.CloudConnectivity.LensMessaging.DataModel;

public record RebootResponsePayload
{
    public bool Success { get; init; }
    public string Error { get; init; } = default!;
} 
