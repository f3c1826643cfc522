/*
 * Registers the WUS DFU pipeline in the service collection. The metadata watcher runs as a hosted
 * service, its file-watcher, process, identity and impersonation helpers are singletons, and the
 * per-device DFU handler is transient.
 */
using LensControlService.Interfaces;
using LensControlService.Utilities.Impersonation;
using LensControlService.Utilities.Wrappers;
using LensControlService.WUSDfuExecution;
using Microsoft.Extensions.DependencyInjection;
namespace LensControlService;

public static partial class DependencyInjection
{
    public static IServiceCollection UseWUSDfuExecution(this IServiceCollection services)
    {
        // Transient registration gives a fresh IWUSDfuHandler each time the background service
        // resolves one, which it does once per device it schedules.
        return services
            .AddTransient<IWUSDfuHandler, WUSDfuHandler>()
            .AddSingleton<IFileSystemWatcher, Utilities.Wrappers.FileSystemWatcher>()
            .AddSingleton<IImpersonationImportedMethodsHelper, ImpersonationImportedMethodsHelper>()
            .AddSingleton<IProcessServices, WindowsProcessServices>()
            .AddSingleton<IWindowsIdentity, WindowsIdentity>()
            .AddSingleton<UiAppStarter>()
            .AddHostedService<DfuMetadataWUSFilesWatcherBackgroundService>();
    }
}
