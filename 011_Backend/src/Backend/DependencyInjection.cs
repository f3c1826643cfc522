using LensControlService.UpdateServicesHandling;
using Microsoft.Extensions.DependencyInjection;

namespace LensControlService;

public static class DependencyInjection
{
    public static IServiceCollection UsePolyUpdateServiceHandler(this IServiceCollection services)
    {
        return services.AddSingleton<IPolyUpdateServicesHandler, PolyUpdateServicesHandler>()
            .AddHostedService<PolyUpdateServicesHandlerBackgroundService>();
    }
}
