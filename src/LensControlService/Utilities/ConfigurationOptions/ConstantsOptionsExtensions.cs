using LensControlService.Interfaces.Configuration;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace LensControlService.Utilities.ConfigurationOptions;

public static class ConstantsOptionsExtensions
{
  /// <summary>
  /// Registers <see cref="ConstantsOptions"/> against the "Constants" section of
  /// <see cref="IConfiguration"/>.
  /// </summary>
  /// <remarks>
  /// This wiring lives in Utilities.ConfigurationOptions because Utilities references Interfaces;
  /// the reverse direction would create an Interfaces -> Microsoft.Extensions.Options dependency.
  /// </remarks>
  /// <param name="services">IServiceCollection interface used to add services.</param>
  /// <param name="configuration">Configuration to bind options data against.</param>
  /// <returns>Modified IServiceCollection.</returns>
  public static IServiceCollection UseConstantsOptions(this IServiceCollection services, IConfiguration configuration)
  {
    // The section name is fixed here; if "Constants" is missing, nothing binds and
    // ConstantsOptions keeps its defaults.
    return services.Configure<ConstantsOptions>(configuration.GetSection("Constants"));
  }
}
