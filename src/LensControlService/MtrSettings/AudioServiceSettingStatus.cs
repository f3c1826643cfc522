/*
 * Three status codes for the audio service setting, numbered 0 to 2.
 */
namespace LensControlService.MtrSettings
{
    public enum AudioServiceSettingStatus
    {
        AudioServiceReady = 0,
        AudioServiceNotInstalled = 1,
        AudioServiceNotMicrosoftTeamsRoom = 2,
    }
}
