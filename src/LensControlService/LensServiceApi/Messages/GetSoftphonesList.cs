using LensControlService.JsonMessageClient;

namespace LensControlService.LensServiceApi.Messages;

/// <summary>
/// Request to the lens control service to get a list of the currently registered softphones
/// </summary>
public record GetSoftphonesList : LensClientApiMessage
{

}
