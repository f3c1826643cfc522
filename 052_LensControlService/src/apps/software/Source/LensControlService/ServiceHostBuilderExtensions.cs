namespace LensControlService.Interfaces.ServiceConfiguration;

using LensControlService.CallControl.Softphone.Registry;
using LensControlService.DeviceLibraries;
using LensControlService.DeviceLibraries.PolyBus;
using LensControlService.DeviceLibraries.PolyBus.Settings;
using LensControlService.DeviceLibraries.ValnenexBus;
using LensControlService.DeviceLibraries.ValnenexBus.Settings;
using LensControlService.CloudConnectivity.GraphQl;
using LensControlService.CloudConnectivity.GraphQl.LocalProductCatalog;
using LensControlService.DeviceImages.Data;
using LensControlService.DeviceLanguages;
using LensControlService.DeviceLanguages.Helpers;
using LensControlService.Devices;
using LensControlService.Devices.Configuration;
using LensControlService.Devices.Device;
using LensControlService.Devices.Device.Certificates;
using LensControlService.Devices.Favorites;
using LensControlService.Interfaces;
using LensControlService.Interfaces.ClientContext;
using LensControlService.Interfaces.Database;
using LensControlService.Interfaces.Version;
using LensControlService.LensServiceApi.SocketServer;
using LensControlService.Utilities;
using LensControlService.Utilities.ClientContext;
using LensControlService.Utilities.ConfigurationOptions;
using LensControlService.Utilities.LogFiles;
using LensControlService.Utilities.Networking;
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

        // Devices (023, 015, 024, 025, 031, 043): the device repository and its hosted services, the blocking state, favorites,
        // device languages, cloud device settings, the in-call state and, in the Lens Room flavor, the room settings monitor;
        // the product catalog they read comes from the local GraphQL stand-in of 005.
        services
            .Configure<LensOptions>(configuration.GetSection("Lens"))
            .Configure<LensDeviceIdOptions>(configuration.GetSection(LensDeviceIdOptions.OptionsSection))
            .Configure<DeviceSettingsOptions>(configuration.GetSection(DeviceSettingsOptions.OptionsSection))
            .AddSingleton<ILogFileCompressor, LogFileCompressor>()
            .AddSingleton<ICertificatesUtilities, CertificatesUtilities>()
            .AddSingleton<IWlanApi, WlanApi>()
            .AddSingleton<IWifiScanner, WifiScanner>()
            .AddSingleton<IHardwareProductDataProvider, HardwareProductDataProvider>()
            .AddSingleton<IDevicesDatabase, DevicesDatabase>()
            .AddSingleton<IDevicesRepository, DevicesRepository>()
            .AddSingleton<IDeviceBlockingState, DeviceBlockingState>()
            .AddSingleton<IFavoritesProcessor, FavoritesProcessor>()
            .AddSingleton<ILanguagesProvider, LanguagesProvider>()
            .AddHostedService<DevicesBackgroundService>()
            .AddHostedService<DeviceBlockingStateBackgroundService>()
            .AddHostedService<DeviceSettingsSlewingService>()
            .AddHostedService<SettingsStatusesBackgroundService>()
            .AddHostedService<FavoritesManagerBackgroundService>()
            .AddHostedService<DeviceLanguagesBackgroundService>()
            .UseCloudDeviceSettings()
            .UseInCallStateEvents()
            .UseDeviceSettingsMonitor(configuration);
        if (configuration.GetValue<bool>("Lens:DisableCloudConnectivity"))
        {
            services
                .AddSingleton<ILocalProductCatalogReader, LocalProductCatalogReader>()
                .AddSingleton<IGraphQlQuery, LocalProductCatalogQuery>();
        }

        // Device images (024): its hosted service, .AddHostedService<DeviceImageDownloaderBackgroundService>(), joins once
        // IWebFileDownloader has an implementation (WebFileDownloaderFactory / LocalProductCatalogFileDownloader, issue 4).
        services
            .Configure<ImageDownloaderOptions>(configuration.GetSection("ImageDownloader"))
            .AddSingleton<IDeviceProductImageDataIO, DeviceProductImageDataIO>();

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
                // no Room context on macOS but the one the Lens Room flavor sets (the room settings monitor follows it)
                .AddSingleton<IClientContextProvider>(provider => new MacClientContextProvider(provider.GetRequiredService<ISystemDatabase>())
                {
                    IsRoom = configuration["Service:ConfigurationFlavor"] == ConfigurationFlavor.LensRoom
                });
        }
    }
}
