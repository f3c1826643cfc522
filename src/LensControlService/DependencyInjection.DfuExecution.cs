/*
 * Registers the services behind firmware update execution and desktop software updates, and binds
 * named configuration sections to options types. Each method extends IServiceCollection and
 * returns the same collection, so startup code can chain the calls. The two installer methods
 * register different implementations of the same ILensDesktopInstaller interface; if both are
 * called, resolving a single instance yields the one registered last.
 */
namespace LensControlService;

using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using DfuExecution;
using DfuExecution.Executor;
using DfuExecution.ServiceUpdate;
using DfuExecution.ServiceUpdate.ServiceUpdateOptions;
using DfuExecution.SoftwareUpdate;
using DfuExecution.SoftwareUpdate.LensDesktop;
using Utilities.ConfigurationOptions;
using Utilities.EventAwaiter;
using LensControlService.Interfaces;
using Executors;
using Utilities.Wrappers;
using Utilities.Wrappers.Process;

public static partial class DependencyInjection
{
    /// <summary>
    /// Transient registrations produce a new instance on every resolution, while singletons are
    /// created once and shared for the container's lifetime. The two hosted services are started
    /// and stopped together with the host.
    /// </summary>
    public static IServiceCollection UseDfuExecution(this IServiceCollection services)
    {
        return services
            .AddTransient<ILocalDfuRepository, LocalDfuRepository>()
            .AddSingleton<IFirmwareVersionGetter, FirmwareVersionGetter>()
            .AddTransient<IProcess, Utilities.Wrappers.Process.Process>()
            .AddSingleton<IStaticProcess, StaticProcess>()
            .AddTransient<IEventAwaiter, EventAwaiter>()
            .AddTransient<IExecutor, DfuExecutor>()
            .AddSingleton<IHttpClient, Utilities.Wrappers.HttpClient>()
            .AddSingleton<IExecutorVersionLogger, ExecutorVersionLogger>()
            .AddSingleton<IDfuSupportedDevicesHelper, DfuSupportedDevicesHelper>()
            .AddTransient<ISoftwareUpdateHandler, SoftwareUpdateHandler>()
            .AddTransient<ISoftwareComponentUpdater, SoftwareComponentUpdater>()
            .AddTransient<ILensControlServiceUpdater, LensControlServiceUpdater>()
            .AddSingleton<ISilentUpdateManagerFactory, SilentUpdateManagerFactory>()
            .AddHostedService<DfuExecutionBackgroundService>()
            .AddHostedService<LensDesktopSoftwareUpdateBackgroundService>();
    }

    /// <summary>
    /// GetSection returns an empty section rather than null when "Dfu" is absent, so the binding
    /// does not throw. DfuOptions then keeps its default values for every missing key.
    /// </summary>
    public static IServiceCollection UseDfuOptions(this IServiceCollection services, IConfiguration configuration)
    {
        return services
            .Configure<DfuOptions>(configuration.GetSection("Dfu"));
    }

    public static IServiceCollection UseServiceOptions(this IServiceCollection services, IConfiguration configuration)
    {
        return services
            .Configure<ServiceOptions>(configuration.GetSection("Service"));
    }

    public static IServiceCollection UseSilentAudioOptions(this IServiceCollection services, IConfiguration configuration)
    {
        return services
            .Configure<SilentAudioOptions>(configuration.GetSection("SilentAudio"));
    }

    public static IServiceCollection UseServiceUpdateOptions(this IServiceCollection services, IConfiguration configuration)
    {
        return services
            .Configure<ServiceAutomaticUpdateOptions>(configuration.GetSection("ServiceUpdate"));
    }

    /// <summary>
    /// Registers the Windows implementation of the installer interface.
    /// </summary>
    public static IServiceCollection UseWindowsDesktopInstaller(this IServiceCollection services)
    {
        return services.AddTransient<ILensDesktopInstaller, LensDesktopInstaller>();
    }

    /// <summary>
    /// Registers the macOS implementation for the same interface as UseWindowsDesktopInstaller, so
    /// only one of the two should be called for a given host.
    /// </summary>
    public static IServiceCollection UseMacDesktopInstaller(this IServiceCollection services)
    {
        return services.AddTransient<ILensDesktopInstaller, MacLensDesktopInstaller>();
    }
}
