namespace LensControlService.LensServiceApi.Messages;

/// <summary>
/// Requests all available MTR and OS valnenex device settings
/// </summary>
public record GetMtrSettings : LensClientApiMessage
{
    // This is intentionally left blank
}
