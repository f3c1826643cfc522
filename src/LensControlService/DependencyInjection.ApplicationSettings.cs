using LensControlService.ApplicationSettings;
using Microsoft.Extensions.DependencyInjection;

namespace LensControlService;

/// <summary>
/// Provides dependency injection extensions for application settings services.
/// </summary>
public static partial class DependencyInjection {
    /// <summary>
    /// Registers the application settings background service.
    /// </summary>
    public static IServiceCollection UseApplicationSettings( this IServiceCollection services ) {
        // Only the hosted service is added here; anything it injects has to be registered by
        // another Use method.
        return services.AddHostedService< ApplicationSettingsBackgroundService >();
    }
}
