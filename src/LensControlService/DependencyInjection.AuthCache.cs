/*
 * Registers the auth provider background service as a hosted service and returns the same
 * collection so calls can be chained.
 */
using Microsoft.Extensions.DependencyInjection;

namespace LensControlService
{
    public static partial class DependencyInjection
    {
        public static IServiceCollection UseAuthCache(this IServiceCollection services)
        {
            services.AddHostedService<AuthProvider.AuthProviderBackgroundService>();
            return services;
        }
    }
}
