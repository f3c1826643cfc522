/*
 * Groups error codes in blocks of a thousand per area, so the leading digit tells which part
 * raised the error.
 */
namespace LensControlService.Utilities
{
    public enum ErrorCode
    {
        /// <summary>
        /// Minus one lies outside every block and leaves zero free for NoErrorCode.
        /// </summary>
        Unknown = -1,
        
        //MTR onboarding errors
        MtrOnboardingFailed = 1000,
        MtrOnboardingResetFailed = 1001,
        MtrOnboardedMessageHandlerFailed = 1002,
        MtrOnboardedMethodSelectedHandlerFailed = 1003,
        MtrOnboardingStatusReadingFailed = 1004,
        MtrOnboardingStatusChangingFailed = 1005,

        //Cloud message sending errors
        SendingLensMessageFailed = 2000,
        SendingInitMessageFailed = 2001,
        RegisteringApplicationDeviceFailed = 2002,
        InitializingDeviceClientFailed = 2003,
        DisconnectedFromLensCloud = 2004,

        //DFU errors
        PreparingForDfuFailed = 3001,
        
        //Cloud speed test errors
        ReadingFromGraphQlTimeout = 4001,
        ReadingRulesJsonDocumentForFirmwareVersionFromGraphQlFailed = 4002,
        ExceptionThrownDuringGraphQlRequest = 4003,
        SettingValueReadFailed = 4004,
        /// <summary>
        /// Zero means no error; it is declared among the 4000 codes but belongs to no block.
        /// </summary>
        NoErrorCode = 0,
        DeviceLanguagesGraphQlFirmwareNotFound = 4005,
        FailedToDownload = 4006
    }
}
