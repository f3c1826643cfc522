/*
 * Registers cloud network availability checking in the service container. Callers choose one of
 * two methods: the real service, configured from the "Lens:CloudNetwork" section and given HTTP
 * client and DNS wrappers, or an eagerly built no-op service.
 */
using LensControlService.CloudConnectivity;
using LensControlService.Interfaces;
using LensControlService.Utilities.ConfigurationOptions;
using LensControlService.Utilities.Wrappers;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace LensControlService
{
    public static partial class DependencyInjection
    {
        public static IServiceCollection UseCloudNetworkAvailability(this IServiceCollection services, IConfiguration configuration)
        {
            return services.Configure<CloudNetworkAvailabilityOptions>(configuration.GetSection("Lens:CloudNetwork"))
                .AddSingleton<IHttpClientWrapperFactory, HttpClientWrapperFactory>()
                .AddSingleton<IDnsWrapper, DnsWrapper>()
                .AddSingleton<CloudNetworkAvailabilityService>()
                .AddHostedService(sp => sp.GetRequiredService<CloudNetworkAvailabilityService>());
        }

        public static IServiceCollection UseNoOpCloudNetworkAvailability(this IServiceCollection services)
        {
            // It is registered only under its concrete type and never as a hosted service.
            NoOpCloudNetworkAvailabilityService noOpCloudNetworkAvailability = new();
            return services.AddSingleton(noOpCloudNetworkAvailability);
        }
    }
}
