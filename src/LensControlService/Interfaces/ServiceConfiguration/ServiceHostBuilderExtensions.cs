namespace LensControlService.Interfaces.ServiceConfiguration;

using LensControlService.CallControl.CallEvents;
using LensControlService.CallControl.Softphone.Registry;
using GraphQL.Client.Abstractions;
using LensControlService.CloudConnectivity.GraphQl;
using LensControlService.CloudConnectivity.GraphQl.MemoryCache;
using LensControlService.CloudConnectivity.GraphQl.LocalProductCatalog;
using LensControlService.DeviceImages;
using LensControlService.DeviceImages.Data;
using LensControlService.DeviceLanguages;
using LensControlService.DeviceLanguages.Helpers;
using LensControlService.DeviceLibraries;
using LensControlService.DeviceLibraries.PolyBus;
using LensControlService.DeviceLibraries.PolyBus.Settings;
using LensControlService.DeviceLibraries.ValnenexBus;
using LensControlService.DeviceLibraries.ValnenexBus.Settings;
using LensControlService.Devices;
using LensControlService.Devices.Configuration;
using LensControlService.Devices.Device;
using LensControlService.Devices.Device.Certificates;
using LensControlService.Devices.Favorites;
using LensControlService.Interfaces;
using LensControlService.Interfaces.ClientContext;
using LensControlService.Interfaces.Database;
using LensControlService.Interfaces.Validation;
using LensControlService.Interfaces.Version;
using LensControlService.LensServiceApi.SocketServer;
using LensControlService.MtrSettings;
using LensControlService.MtrSettings.Monitor;
using LensControlService.Utilities;
using LensControlService.Utilities.ClientContext;
using LensControlService.Utilities.ConfigurationOptions;
using LensControlService.Utilities.Impersonation;
using LensControlService.Utilities.LogFiles;
using LensControlService.Utilities.Networking;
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
    // the configuration section (and options name) of the device library's setting-change debouncer
    private const string PolyBusLibrarySettingChangeNotification = "PolyBusLibrarySettingChangeNotification";

    /// <summary>
    /// For an interface resolved singly, the last Add registration wins, and TryAdd registers only
    /// when nothing is there yet. That makes the order of the groups below, and of the helper
    /// methods, significant.
    /// </summary>
    public static void AddServices(HostBuilderContext context, IServiceCollection services)
    {
        IConfiguration configuration = context.Configuration;

        // SoftphoneRegistry is registered once as a concrete singleton. Both the interface and the
        // hosted service resolve that same instance; AddHostedService<SoftphoneRegistry> would
        // build a second one.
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
            .UseCallControlPrimaryDeviceSupport()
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

        // Devices (023, 015, 024, 025, 031, 036, 043): the device repository and its hosted services, the blocking state, favorites,
        // device languages, cloud device settings, the in-call state and, in the Lens Room flavor, the room settings monitor;
        // the product catalog they read comes from the local product catalog of 005 when the cloud is off (below).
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
            .AddHostedService<CallEventsHandlerBackgroundService>()
            .UseDeviceSettingsMonitor(configuration);

        // Device images (024): the product images the catalog names are downloaded with the IWebFileDownloader registered below
        services
            .Configure<ImageDownloaderOptions>(configuration.GetSection("ImageDownloader"))
            .AddSingleton<IDeviceProductImageDataIO, DeviceProductImageDataIO>()
            .AddHostedService<DeviceImageDownloaderBackgroundService>();

        // Each platform registers its own ISystemDatabase. DfuSupportedDevicesHelper reads the
        // product version from it.
        if (OperatingSystem.IsWindows())
        {
            services
                .UseWindowsRegistrySystemDatabase()
                .AddSingleton<ILensControlServiceVersion, WindowsLensControlServiceVersion>()
                .AddSingleton<IClientContextProvider, WindowsClientContextProvider>();
        }
        else
        {
            // The provider factory runs at first resolve, so ISystemDatabase only has to be
            // registered by then, not before this line.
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

        // System events and system information; the local product catalog answers the GraphQL queries without the cloud
        services
            .UseSystemEvents()
            .AddTransient<IProcess, Process>();
        // A missing key reads as false, so the cloud parts are the default. AddFirmwareUpdateParts
        // reads the same key and picks the matching file downloader.
        if (configuration.GetValue<bool>("Lens:DisableCloudConnectivity"))
        {
            // With the cloud off, IGraphQlQuery is answered from the local catalog and none of
            // AddCloudParts is registered.
            services
                .AddSingleton<ILocalProductCatalogReader, LocalProductCatalogReader>()
                .AddSingleton<IGraphQlQuery, LocalProductCatalogQuery>();
        }
        else
        {
            // This runs before AddFirmwareUpdateParts, so the TryAdd registrations in
            // AddCloudParts come first. Plain Add calls made later for the same interfaces
            // override them.
            AddCloudParts(services, configuration);
        }

        if (OperatingSystem.IsWindows())
        {
            services
                .UseWindowsSystemEvents()
                .UseWindowsSystemInformation();
            // The flavor is null when Service:ConfigurationFlavor is missing. That null still gets
            // the Poly update handler but none of the flavor-specific parts.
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
        // IChannelProvider ends up as ReleaseChannelProvider whether or not AddCloudParts already
        // TryAdded it, because this later Add wins.
        services
            .UseDfuOptions(configuration)
            .UseServiceOptions(configuration)
            .UseSilentAudioOptions(configuration)
            .UseServiceUpdateOptions(configuration)
            .Configure<LensOptions>(configuration.GetSection("Lens"))
            .AddSingleton<IChannelProvider, ReleaseChannelProvider>()
            .UseAnalyticsTelemetry();
        // The two branches are exclusive: the local catalog downloader is used here, and the HTTP
        // downloader in AddCloudParts. Each configuration therefore gets exactly one
        // IWebFileDownloader.
        if (configuration.GetValue<bool>("Lens:DisableCloudConnectivity"))
        {
            // the local product catalog's firmware "URLs" are files in the catalog folder
            services
                .AddTransient<IWebFileDownloader, LocalProductCatalogFileDownloader>()
                .AddSingleton<IWebFileDownloaderFactory, WebFileDownloaderFactory>();
        }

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

        // Registered after UseDfuExecution, so any service both register resolves to the WUS one
        // when resolved singly.
        if (OperatingSystem.IsWindows() && configuration["Service:ConfigurationFlavor"] == ConfigurationFlavor.StandaloneDFU)
        {
            services.UseWUSDfuExecution();
        }
    }

    /// <summary>
    /// The cloud (005, 042, 048, 013, 044, 050, 012, 035, 040): GraphQL queries and their cache, cloud availability, registration,
    /// provisioning and IoT hub messaging, tenant invitations, Google Analytics, call statistics, the auth cache, and the policies.
    /// </summary>
    private static void AddCloudParts(IServiceCollection services, IConfiguration configuration)
    {
        // The memory cache settings are bound from the MemoryCache section.
        services
            .UseLensOptions(configuration)
            .Configure<MemoryCacheConfiguration>(configuration.GetSection("MemoryCache"))
            .AddMemoryCache()
            .AddSingleton<ICacheConfigurationProvider, CacheConfigurationProvider>()
            .AddSingleton<ITrackableMemoryCache, TrackableMemoryCache>()
            .AddSingleton<IGraphQLClient, GraphQlClientProxy>()
            .AddSingleton<IGraphQlQuery, GraphQlQuery>()
            .UseCloudNetworkAvailability(configuration)
            .UseLensMessaging()
            .UseTenantAccessorInvitation()
            .UseGoogleAnalytics()
            .UseCallStatistics()
            .UseAuthCache()
            .UseApplicationSettings()
            .UseDevicePolicies()
            .UseDeviceSettingsPolicies();
        // TryAdd keeps a registration made earlier. TryAddSingleton returns void, which is why it
        // ends the chain below.
        services.TryAddSingleton<IChannelProvider, ReleaseChannelProvider>();
        services.TryAddSingleton<IHttpClient, LensControlService.Utilities.Wrappers.HttpClient>();
        // the archives the cloud's catalog hands out are downloaded over HTTP
        services
            .AddTransient<IWebFileDownloader, WebFileDownloader>()
            .TryAddSingleton<IWebFileDownloaderFactory, WebFileDownloaderFactory>();
    }

    /// <summary>The Windows-only background parts: Poly update services, session events, Bluetooth pairing, Teams Rooms.</summary>
    private static void AddWindowsBackgroundParts(IServiceCollection services, string? flavor)
    {
        services
            .AddSingleton<IManagementEventWatcherFactory, WrappedManagementEventWatcherFactory>()
            .AddSingleton<IManagementEventCollectorFactory, ManagementEventCollectorFactory>()
            .AddSingleton<IServiceStatusWatcherFactory, ServiceStatusWatcherFactory>()
            .AddSingleton<IServiceControllerWrapper, ServiceControllerWrapper>();
        // TryAdd keeps any earlier registration of these Windows helpers.
        services.TryAddSingleton<IStaticProcess, StaticProcess>();
        services.TryAddSingleton<IImpersonationImportedMethodsHelper, ImpersonationImportedMethodsHelper>();

        // Every Windows flavor except Standalone DFU gets the Poly update service handler,
        // including an unset flavor.
        if (flavor != ConfigurationFlavor.StandaloneDFU)
        {
            services.UsePolyUpdateServiceHandler();
        }

        // Only the desktop and studio flavors start the UI app and watch Bluetooth pairing.
        if (flavor is ConfigurationFlavor.LensDesktop or ConfigurationFlavor.ValnenexStudio)
        {
            services.TryAddSingleton<IWindowsIdentity, WindowsIdentity>();
            services.TryAddSingleton<IProcessServices, WindowsProcessServices>();
            services.TryAddSingleton<UiAppStarter>();
            services.UseBluetoothDeviceWatcher();
        }

        if (flavor == ConfigurationFlavor.LensRoom)
        {
            // The two Func registrations let consumers create a WMI searcher per query, or wrap a
            // watcher, without constructing the wrappers themselves.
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
