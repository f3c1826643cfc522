namespace LensControlService.Interfaces.ServiceConfiguration;

using LensControlService.CallControl.Softphone.Registry;
using LensControlService.DeviceLibraries;
using LensControlService.DeviceLibraries.PolyBus;
using LensControlService.DeviceLibraries.PolyBus.Settings;
using LensControlService.DeviceLibraries.ValnenexBus;
using LensControlService.DeviceLibraries.ValnenexBus.Settings;
using LensControlService.Interfaces.ClientContext;
using LensControlService.Interfaces.Version;
using LensControlService.LensServiceApi.SocketServer;
using LensControlService.Utilities;
using LensControlService.Utilities.ClientContext;
using LensControlService.Utilities.ConfigurationOptions;
using LensControlService.Utilities.Wrappers;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

/// <summary>The composition root: joins the service's parts for this platform and configuration flavor.</summary>
internal static class ServiceHostBuilderExtensions
{
    // the configuration section (and options name) of the device library's setting-change debouncer
    private const string PolyBusLibrarySettingChangeNotification = "PolyBusLibrarySettingChangeNotification";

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

        // The device library (041): one PolyBusLibrary behind all its interfaces, its settings caches, setting verifier and notification debouncer
        services
            .Configure<ValnenexBusOptions>(configuration.GetSection(ValnenexBusOptions.OptionsSection))
            .Configure<SettingVerifierOptions>(configuration.GetSection(SettingVerifierOptions.Section))
            .Configure<NotificationDebouncerSettings>(PolyBusLibrarySettingChangeNotification, configuration.GetSection(PolyBusLibrarySettingChangeNotification))
            .AddSingleton<ISettingsRegistryCache, SettingsRegistryCache>()
            .AddSingleton<ISettingsMetadataCache, SettingsMetadataCache>()
            .AddSingleton<ISettingVerifier, SettingVerifier>()
            .AddSingleton<ILibraryNotificationDebouncerFactory, LibraryNotificationDebouncerFactory>()
            .AddSingleton<PolyBusLibrary>()
            .AddSingleton<IDeviceLibrary>(provider => provider.GetRequiredService<PolyBusLibrary>())
            .AddSingleton<IDeviceEnumeration>(provider => provider.GetRequiredService<PolyBusLibrary>())
            .AddSingleton<IDeviceOperations>(provider => provider.GetRequiredService<PolyBusLibrary>())
            .AddSingleton<IDeviceEvents>(provider => provider.GetRequiredService<PolyBusLibrary>())
            .AddSingleton<IDeviceSettingsMetadataProvider>(provider => provider.GetRequiredService<PolyBusLibrary>());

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
    }
}
