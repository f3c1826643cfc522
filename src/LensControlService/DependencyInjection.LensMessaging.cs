/*
 * Wires up the cloud messaging stack, its options and an optional local product catalog through
 * extension methods on the service collection. UseLensMessaging registers the device client,
 * authentication, encryption, registration, blob, log file, telemetry and messaging components,
 * plus two hosted services that the host starts. UseLensOptions binds two configuration sections
 * to option types. UseLocalProductCatalog replaces cloud-backed catalog queries and downloads with
 * local readers.
 */
using LensControlService.CloudConnectivity.BlobStorageClient;
using LensControlService.CloudConnectivity.DeviceRegistration;
using LensControlService.CloudConnectivity.Encryption;
using LensControlService.CloudConnectivity.GraphQl;
using LensControlService.CloudConnectivity.GraphQl.LocalProductCatalog;
using LensControlService.CloudConnectivity.LensMessaging;
using LensControlService.LensMessaging;
using LensControlService.LensMessaging.Authentication;
using LensControlService.LensMessaging.DeviceLoggingHelper;
using LensControlService.LensMessaging.LogFiles;
using LensControlService.LensMessaging.TelemetryForwarder;
using LensControlService.Interfaces;
using LensControlService.Utilities.ConfigurationOptions;
using LensControlService.Utilities.Web;
using LensControlService.Utilities.LogFiles;
using LensControlService.CloudConnectivity.Authentication;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace LensControlService;

public static partial class DependencyInjection
{
    /// <summary>
    /// Adds all needed hosted services, and the messaging interface to be used.
    /// </summary>
    public static IServiceCollection UseLensMessaging(this IServiceCollection services)
    {
        // LensMessager is the only transient registration in this chain, so each resolution of
        // ILensMessager builds a new object. Every other entry yields one shared instance per
        // container. LensMessageSender is registered under its concrete type, so consumers must
        // request the class itself.
        services
            .AddSingleton<ILensDeviceClient, LensDeviceClient>()
            .AddSingleton<ILensAuth, LensAuth>()
            .AddSingleton<ILensEncryption, LensEncryption>()
            .AddSingleton<ILensAuthLoginless, LensAuthLoginless>()
            .AddSingleton<IDeviceRegistration, DeviceRegistration>()
            .AddSingleton<IBlobClientFactory, BlobClientFactory>()
            .AddSingleton<ILogFileCompressor, LogFileCompressor>()
            .AddSingleton<ILogFilesUploader, LogFilesUploader>()
            .AddSingleton<IDeviceLoggingHelper, DeviceLoggingHelper>()
            .AddSingleton<ITelemetryForwarder, TelemetryForwarder>()
            .AddSingleton<ITelemetryConfigurationService, TelemetryConfigurationService>()
            .AddSingleton<LensMessageSender>()
            .AddTransient<ILensMessager, LensMessager>()
            .AddHostedService<LensMessagingBackgroundService>()
            .AddHostedService<TelemetryZooEntityUpdateService>();

        // Returning the same collection lets callers chain this with UseLensOptions and other
        // registrations.
        return services;
    }

    /// <summary>
    /// This collection of options is from the appsets.json file OR environmental variables.
    /// </summary>
    public static IServiceCollection UseLensOptions(this IServiceCollection services, IConfiguration configuration)
    {
        // From appsets.json
        services.Configure<LensOptions>(configuration.GetSection("Lens"))
            .Configure<TelemetryForwarderOptions>(configuration.GetSection("TelemetryForwarder"));

        // The bound options are read when first resolved, so values in the "Lens" and
        // "TelemetryForwarder" sections must exist before the container is built.
        return services;
    }

    /// <summary>
    /// Use this configuration ONLY when running a local DEV catalog test.
    /// </summary>
    public static IServiceCollection UseLocalProductCatalog(this IServiceCollection services)
    {
        // If IGraphQlQuery or IWebFileDownloaderFactory is also registered elsewhere, the
        // container hands single-instance consumers the last registration added. Calling this
        // after the normal setup therefore decides which implementation wins. Each resolution of
        // IWebFileDownloader creates a new downloader.
        services
                .AddSingleton<ILocalProductCatalogReader, LocalProductCatalogReader>()
                .AddSingleton<IGraphQlQuery, LocalProductCatalogQuery>()
                .AddTransient<IWebFileDownloader, LocalProductCatalogFileDownloader>()
                .AddSingleton<IWebFileDownloaderFactory, WebFileDownloaderFactory>();

        return services;
    }
}
