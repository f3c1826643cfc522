/*
 * Lists the possible outcomes of a task that fetches a firmware's downloadable languages: success,
 * lookup failures, exceptions, cancellation and not-yet-started.
 */
using LensControlService.CloudConnectivity;
using LensControlService.Utilities;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace LensControlService.DeviceLanguages.Helpers;

public enum DownloadableLanguagesTaskStatus
{
    Success,
    FirmwareNotFoundInGraphQL,
    FirmwareInfoDoesNotContainPossibleLanguageIds,
    ExceptionThrownDuringGraphQlRequest,
    ExceptionThrownDuringReadOfTaskResult,
    TaskCancelled,
    TaskNotStartedYet
}
