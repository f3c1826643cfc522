namespace LensControlService.LensServiceApi.Messages;

/// <summary>
///     Message for getting a list of attached devices.
/// </summary>
public record GetDeviceList : LensClientApiMessage;
