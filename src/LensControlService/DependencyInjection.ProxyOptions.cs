using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

using LensControlService.Interfaces.Configuration;
using LensControlService.Interfaces.Proxy;
using LensControlService.Proxy;

namespace LensControlService
{
    /// <summary>
    /// Dependencies
    /// </summary>
    public static partial class DependencyInjection
    {
        /// <summary>
        /// Use proxy configuration
        /// </summary>
        /// <param name="services"></param>
        /// <param name="configuration"></param>
        /// <returns></returns>
        public static IServiceCollection UseProxyOptions(this IServiceCollection services, IConfiguration configuration)
            => services.Configure<ProxyOptions>(configuration.GetSection("Proxy"));

        /// <summary>
        /// Read proxy from configuration
        /// </summary>
        /// <param name="services"></param>
        /// <returns></returns>
        public static IServiceCollection UseConfigurationProxy(this IServiceCollection services) => services
            .AddSingleton<IProxyDetector, ConfigurationProxyReader>();
    }
}
