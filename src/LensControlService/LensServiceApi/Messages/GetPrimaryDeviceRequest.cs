using LensControlService.JsonMessageClient;

namespace LensControlService.LensServiceApi.Messages;

/// <summary>
/// Request to the lens control service to get the primary device in use 
/// (softphone or endpoint device)
/// </summary>
public record GetPrimaryDeviceRequest : LensClientApiMessage
{   
}
