namespace LensControlService.LensServiceApi.Messages;

/// <summary>
/// Gets the log configuration for the LensServer's Device API
/// </summary>
public record GetDeviceLibraryLogConfiguration : LensClientApiMessage
{ }
