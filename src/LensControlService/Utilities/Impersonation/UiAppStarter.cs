/*
 * Starts one of two UI executables from the service into the current user's session. Both public
 * methods pick a directory from ConstantsOptions and a fixed executable name, then hand off to
 * TryStartApp. TryStartApp acts only in the Production environment, only when the service identity
 * is SYSTEM, and only when the file exists. It then passes the path and arguments to
 * IProcessServices.StartProcessAsCurrentUser. Every failure is logged and none is thrown to the
 * caller.
 */
using LensControlService.Interfaces;
using LensControlService.Interfaces.Configuration;

using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

using System.IO;

namespace LensControlService.Utilities.Impersonation;

public class UiAppStarter
{
    private const string NotificationAppExecutable = "ValnenexLensControlServiceNotifications.exe";
    private const string QuavoDorAppExecutable = "QuavoDorUi.exe";

    private readonly ILogger<UiAppStarter> logger;
    private readonly IEnvironmentProvider environmentProvider;
    private readonly IWindowsIdentity windowsIdentity;
    private readonly IFileSystem fileSystem;
    private readonly IProcessServices processServices;
    private readonly ConstantsOptions constantsOptions;

    public UiAppStarter(ILogger<UiAppStarter> logger, IOptions<ConstantsOptions> constantsOptions, IEnvironmentProvider environmentProvider, IWindowsIdentity windowsIdentity,
        IFileSystem fileSystem, IProcessServices processServices)
    {
        this.logger = logger;
        this.constantsOptions = constantsOptions.Value;
        this.environmentProvider = environmentProvider;
        this.windowsIdentity = windowsIdentity;
        this.fileSystem = fileSystem;
        this.processServices = processServices;
    }

    public void TryStartNotificationApp()
    {
        var notificationsAppWorkingDir = this.constantsOptions.ProgramFilesValnenexNotificationsPath;
        var app = NotificationAppExecutable;
        // The notification app is always started without arguments.
        this.TryStartApp(notificationsAppWorkingDir, app, Array.Empty<string>());
    }

    public void TryStartQuavoDorApp(string[] parameter)
    {
        var notificationsAppWorkingDir = this.constantsOptions.ProgramFilesValnenexQuavoDorPath;
        var app = QuavoDorAppExecutable;
        // The caller's array is forwarded unchanged as the Parameters of the launch request.
        this.TryStartApp(notificationsAppWorkingDir, app, parameter);
    }

    private void TryStartApp(string notificationsAppWorkingDir, string app, string[] parameter)
    {
        var fullName = string.Empty;
        try
        {
            // In any other environment the method does nothing and writes no log.
            if (this.environmentProvider.Application == Environments.Production)
            {
                // fullName is assigned before the checks so the catch block can include it in its
                // log entry.
                fullName = this.windowsIdentity.GetCurrentName;

                if (!string.Equals(fullName.Split("\\")[1], "SYSTEM", StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                var appPath = Path.Combine(notificationsAppWorkingDir, app);
                if (!this.fileSystem.FileExists(appPath))
                {
                    this.logger.LogError("Failed to start app since path does not exist {FullPath}", appPath);
                    return;
                }

                var args = new StartProcessAsCurrentUserArgs
                {
                    ProcessCommandLine = appPath,
                    Parameters = parameter
                };

                // res is logged as the launch status; its meaning comes from IProcessServices.
                var res = this.processServices.StartProcessAsCurrentUser(args);

                this.logger.LogInformation("App started from path {FullPath} with status {Res}",
                    appPath, res);
            }
        }
        catch (Exception exception)
        {
            // Every exception type is caught here, so neither public method ever throws.
            this.logger.LogError("Error while starting {App} UI app, current domain userName: {Domainusername}, ex: {Ex}",
                app, fullName, exception);
        }
    }
}
