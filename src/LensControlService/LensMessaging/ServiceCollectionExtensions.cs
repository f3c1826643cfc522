using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace LensControlService.LensMessaging;

public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Binds the telemetry forwarder options from configuration and registers the telemetry forwarder.
    /// </summary>
    public static IServiceCollection UseTelemetryForwarderCompliance(this IServiceCollection services, IConfiguration configuration)
    {
        // Options come from the "TelemetryForwarder" section. A missing section leaves the option
        // defaults in place.
        services.Configure<TelemetryForwarder.TelemetryForwarderOptions>(configuration.GetSection("TelemetryForwarder"));
        // Singleton, so one forwarder instance is shared for the container's lifetime.
        services.AddSingleton<TelemetryForwarder.ITelemetryForwarder, TelemetryForwarder.TelemetryForwarder>();
        return services;
    }
}
