namespace LensControlService.LensServiceApi.Messages;

/// <summary>
/// Gets the version of the Device Library the LensServer is using for the Device API
/// </summary>
public record GetDeviceLibraryVersion : LensClientApiMessage
{ }
