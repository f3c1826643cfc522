using LensControlService.GoogleAnalytics;
using Microsoft.Extensions.DependencyInjection;
using System.Net.Http;
using System.Net.Sockets;

namespace LensControlService;

/// <summary>
/// Dependency injection extensions for Google Analytics services
/// </summary>
public static partial class DependencyInjection
{
    /// <summary>
    /// Register Google Analytics as a service in the DI container
    /// </summary>
    /// <param name="services">Service collection to add services to</param>
    /// <returns>Service collection with Google Analytics services registered</returns>
    public static IServiceCollection UseGoogleAnalytics(this IServiceCollection services)
    {
        // Recycling pooled connections every 15 minutes lets this process-long handler pick up DNS
        // changes.
        services.AddSingleton(sp => new SocketsHttpHandler
        {
            PooledConnectionLifetime = TimeSpan.FromMinutes(15) // Recycle every 15 min
        });

        // The container owns the handler, so the client must not dispose it. Any class resolving
        // HttpClient receives this instance, with a 30 second request timeout.
        services.AddSingleton(sp => new HttpClient(sp.GetRequiredService<SocketsHttpHandler>(), disposeHandler: false)
        {
            Timeout = TimeSpan.FromSeconds(30)
        });

        // Register the analytics event sender
        services.AddSingleton<IAnalyticsEventSender, GoogleAnalyticsEventSender>();

        // Register background service to listen for EventBus events
        services.AddHostedService<GoogleAnalyticsBackgroundService>();

        return services;
    }
}
