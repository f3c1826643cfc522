namespace LensControlService.Interfaces.ServiceConfiguration;

using LensControlService.CallControl.Softphone.Registry;
using LensControlService.CloudConnectivity.GraphQl;
using LensControlService.CloudConnectivity.GraphQl.LocalProductCatalog;
using LensControlService.Interfaces;
using LensControlService.Interfaces.ClientContext;
using LensControlService.Interfaces.Validation;
using LensControlService.Interfaces.Version;
using LensControlService.LensServiceApi.SocketServer;
using LensControlService.MtrSettings;
using LensControlService.MtrSettings.Monitor;
using LensControlService.Utilities;
using LensControlService.Utilities.ClientContext;
using LensControlService.Utilities.ConfigurationOptions;
using LensControlService.Utilities.Impersonation;
using LensControlService.Utilities.Web;
using LensControlService.Utilities.Wrappers;
using LensControlService.Utilities.Wrappers.EventWatcher;
using LensControlService.Utilities.Wrappers.ObjectSearcher;
using LensControlService.Utilities.Wrappers.Process;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;
using System.Management;

/// <summary>The composition root: joins the service's parts for this platform and configuration flavor.</summary>
internal static class ServiceHostBuilderExtensions
{
    public static void AddServices(HostBuilderContext context, IServiceCollection services)
    {
        IConfiguration configuration = context.Configuration;

        services
            .UseConstantsOptions(configuration)
            .UseEvents()
            .UseProgramDataDatabase(configuration)
            .UseObjectDatabase()
            .UseProtectedStorage()
            .UseProxyOptions(configuration)
            .UseConfigurationProxy()
            .AddSingleton<IFileSystem, FileSystem>()
            .AddSingleton<IEnvironmentProvider, EnvironmentProvider>()
            .AddSingleton<SoftphoneRegistry>()
            .AddSingleton<ISoftphoneRegistry>(provider => provider.GetRequiredService<SoftphoneRegistry>())
            .AddHostedService(provider => provider.GetRequiredService<SoftphoneRegistry>())
            .UserCallControlPrimaryDeviceSupport()
            .AddHostedService<SocketServerBackgroundService>();

        if (OperatingSystem.IsWindows())
        {
            services
                .UseWindowsRegistrySystemDatabase()
                .AddSingleton<ILensControlServiceVersion, WindowsLensControlServiceVersion>()
                .AddSingleton<IClientContextProvider, WindowsClientContextProvider>();
        }
        else
        {
            services
                .UseMacSystemDatabase()
                .AddSingleton<IMacOSCoreFoundationInterop, MacOSCoreFoundationInterop>()
                .AddSingleton<ILensControlServiceVersion, MacLensControlServiceVersion>()
                .AddSingleton<IClientContextProvider, MacClientContextProvider>();
        }

        // System events and system information; the local product catalog answers the GraphQL queries without the cloud
        services
            .UseSystemEvents()
            .AddTransient<IProcess, Process>();
        if (configuration.GetValue<bool>("Lens:DisableCloudConnectivity"))
        {
            services
                .AddSingleton<ILocalProductCatalogReader, LocalProductCatalogReader>()
                .AddSingleton<IGraphQlQuery, LocalProductCatalogQuery>();
        }

        if (OperatingSystem.IsWindows())
        {
            services
                .UseWindowsSystemEvents()
                .UseWindowsSystemInformation();
            AddWindowsBackgroundParts(services, configuration["Service:ConfigurationFlavor"]);
        }
        else
        {
            services
                .UseMacSystemEvents()
                .UseMacSystemInformation();
        }

        AddFirmwareUpdateParts(services, configuration);
    }

    /// <summary>
    /// Firmware update (001, 030, 034, 039; 018 in the Standalone DFU flavor on Windows): DFU availability and warnings,
    /// postpones, battery sufficiency, scheduling and execution through the executors in eDfu, software updates, DFU analytics.
    /// </summary>
    private static void AddFirmwareUpdateParts(IServiceCollection services, IConfiguration configuration)
    {
        services
            .UseDfuOptions(configuration)
            .UseServiceOptions(configuration)
            .UseSilentAudioOptions(configuration)
            .UseServiceUpdateOptions(configuration)
            .Configure<LensOptions>(configuration.GetSection("Lens"))
            .AddSingleton<IChannelProvider, ReleaseChannelProvider>()
            .UseAnalyticsTelemetry();
        if (configuration.GetValue<bool>("Lens:DisableCloudConnectivity"))
        {
            // the local product catalog's firmware "URLs" are files in the catalog folder
            services
                .AddTransient<IWebFileDownloader, LocalProductCatalogFileDownloader>()
                .AddSingleton<IWebFileDownloaderFactory, WebFileDownloaderFactory>();
        }

        // the DFU services wait on the device blocking state that the devices (023) register
        if (services.Any(service => service.ServiceType == typeof(IDeviceBlockingState)))
        {
            services
                .UseDfuValidation()
                .UseDfuExecution();
            if (OperatingSystem.IsWindows())
            {
                services.UseWindowsDesktopInstaller();
            }
            else
            {
                services.UseMacDesktopInstaller();
            }
        }

        if (OperatingSystem.IsWindows() && configuration["Service:ConfigurationFlavor"] == ConfigurationFlavor.StandaloneDFU)
        {
            services.UseWUSDfuExecution();
        }
    }

    /// <summary>The Windows-only background parts: Poly update services, session events, Bluetooth pairing, Teams Rooms.</summary>
    private static void AddWindowsBackgroundParts(IServiceCollection services, string? flavor)
    {
        services
            .AddSingleton<IManagementEventWatcherFactory, WrappedManagementEventWatcherFactory>()
            .AddSingleton<IManagementEventCollectorFactory, ManagementEventCollectorFactory>()
            .AddSingleton<IServiceStatusWatcherFactory, ServiceStatusWatcherFactory>()
            .AddSingleton<IServiceControllerWrapper, ServiceControllerWrapper>();
        services.TryAddSingleton<IStaticProcess, StaticProcess>();
        services.TryAddSingleton<IImpersonationImportedMethodsHelper, ImpersonationImportedMethodsHelper>();

        if (flavor != ConfigurationFlavor.StandaloneDFU)
        {
            services.UsePolyUpdateServiceHandler();
        }

        if (flavor is ConfigurationFlavor.LensDesktop or ConfigurationFlavor.ValnenexStudio)
        {
            services.TryAddSingleton<IWindowsIdentity, WindowsIdentity>();
            services.TryAddSingleton<IProcessServices, WindowsProcessServices>();
            services.TryAddSingleton<UiAppStarter>();
            services.UseBluetoothDeviceWatcher();
        }

        if (flavor == ConfigurationFlavor.LensRoom)
        {
            services
                .UseWindowsSessionEvents()
                .UseMtr()
                .AddSingleton<IMtrSettingsRepository, MtrSettingsRepository>()
                .AddSingleton<ISettingsManager, MtrSettingsManager>()
                .AddSingleton<IWtsMethods, WtsMethods>()
                .AddSingleton<IMtrUserSessionHelper, MtrUserSessionHelper>()
                .AddSingleton<Func<string, IManagementObjectSearcher>>(_ => query => new ManagementObjectSearcherWrapper(query))
                .AddSingleton<Func<ManagementEventWatcher, IManagementEventWatcher>>(_ => watcher => new ManagementEventWatcherWrapper(watcher))
                .AddSingleton<IAppLauncher, AppLauncher>()
                .AddSingleton<ISignatureVerificationInterop, SignatureVerificationInterop>()
                .AddSingleton<ISignatureValidation, SignatureValidation>()
                .AddSingleton<IAppMonitor, AppMonitor>()
                .AddSingleton<IMtrAppManager, MtrAppManager>()
                .AddSingleton<IMtrAudioServiceWatcher, MtrAudioServiceWatcher>()
                .AddHostedService<MtrSettingsBackgroundService>();
        }
    }
}
