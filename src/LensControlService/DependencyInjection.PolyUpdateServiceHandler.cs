/*
 * Registers the Poly update-service handler as one shared instance and adds the hosted background
 * service that runs it when the host starts.
 */
using LensControlService.UpdateServicesHandling;
using Microsoft.Extensions.DependencyInjection;

namespace LensControlService;

public static partial class DependencyInjection
{
    public static IServiceCollection UsePolyUpdateServiceHandler(this IServiceCollection services)
    {
        return services.AddSingleton<IPolyUpdateServicesHandler, PolyUpdateServicesHandler>()
            .AddHostedService<PolyUpdateServicesHandlerBackgroundService>();
    }
}
