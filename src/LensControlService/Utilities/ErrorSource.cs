/*
 * Numbers the components that can report an error, from zero for an unknown source up to nine for
 * cloud messaging.
 */
namespace LensControlService.Utilities
{
    public enum ErrorSource
    {
        Unknown = 0,
        MtrOnboarding = 1,
        Dfu = 2,
        LanguageSelectionSetting = 3,
        DeviceSettings = 4,
        CloudSpeedTest = 5,
        CloudConnector = 6,
        DeviceLanguageService = 7,
        DeviceLibrary = 8,
        // cloud
        LensMessaging = 9
    }
}
