using Microsoft.Extensions.DependencyInjection;

namespace LensControlService
{
    public static class DependencyInjection
    {
        public static IServiceCollection UseAuthCache(this IServiceCollection services)
        {
            services.AddHostedService<AuthProvider.AuthProviderBackgroundService>();
            return services;
        }
    }
}
