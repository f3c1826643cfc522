using LensControlService.TenantAccessorInvitation;
using Microsoft.Extensions.DependencyInjection;

namespace LensControlService
{
    /// <summary>
    ///     Service registration for tenant accessor invitation handling.
    /// </summary>
    public static partial class DependencyInjection
    {
        /// <summary>
        ///     Registers the tenant accessor invitation background service in a service collection.
        /// </summary>
        /// <param name="services">
        ///     The service collection to register into.
        /// </param>
        /// <returns>
        ///     The service collection after the registration was done.
        /// </returns>
        public static IServiceCollection UseTenantAccessorInvitation(this IServiceCollection services)
        {
            // Only the background service is added. The same collection is returned so calls can
            // be chained.
            services.AddHostedService<TenantAccessorInvitationBackgroundService>();
            return services;
        }
    }
}
