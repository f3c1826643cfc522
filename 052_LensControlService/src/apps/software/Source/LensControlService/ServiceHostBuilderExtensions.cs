namespace LensControlService.Interfaces.ServiceConfiguration;

using LensControlService.CallControl.Softphone.Registry;
using LensControlService.CloudConnectivity.GraphQl;
using LensControlService.CloudConnectivity.GraphQl.LocalProductCatalog;
using LensControlService.Interfaces;
using LensControlService.Interfaces.ClientContext;
using LensControlService.Interfaces.Version;
using LensControlService.LensServiceApi.SocketServer;
using LensControlService.Utilities;
using LensControlService.Utilities.ClientContext;
using LensControlService.Utilities.ConfigurationOptions;
using LensControlService.Utilities.Wrappers;
using LensControlService.Utilities.Wrappers.Process;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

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
        }
        else
        {
            services
                .UseMacSystemEvents()
                .UseMacSystemInformation();
        }
    }
}
