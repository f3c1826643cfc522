/*
 * Registers the platform-specific system-information services as singletons, plus the hosted
 * SystemInformationBackgroundService, with one extension method per platform. Both methods bind
 * the same core interfaces, so a host calls just one. If both ran, the later registrations would
 * be the ones resolved for each interface.
 */
using LensControlService.Database;
using LensControlService.Interfaces;
using LensControlService.Interfaces.Database;
using LensControlService.Interfaces.Version;
using LensControlService.SystemInformation;
using LensControlService.Utilities;
using LensControlService.Utilities.Networking;
using Microsoft.Extensions.DependencyInjection;

namespace LensControlService;

public static partial class DependencyInjection
{
    public static IServiceCollection UseWindowsSystemInformation(this IServiceCollection services)
    {
        services.AddSingleton<INetwork, WindowsNetwork>();
        services.AddSingleton<INetworkInterfaceDataProvider, NetworkInterfaceDataProvider>();
        // A single shared instance, so the device id resolver and the system information service
        // read and write the same key-value store.
        services.AddSingleton<IKeyValueDatabase, ProgramDataDatabase>();
        services.AddSingleton<IInfoHelper, WindowsInfoHelper>();
        services.AddSingleton<IDeviceIdResolver, WindowsDeviceIdResolver>();
        services.AddSingleton<ISystemInformation, WindowsSystemInformation>();
        services.AddHostedService<SystemInformationBackgroundService>();
        return services;
    }

    public static IServiceCollection UseMacSystemInformation(this IServiceCollection services)
    {
        services.AddSingleton<INetwork, MacNetwork>();
        services.AddSingleton<INetworkInterfaceDataProvider, NetworkInterfaceDataProvider>();
        services.AddSingleton<IKeyValueDatabase, ProgramDataDatabase>();
        // The Mac variant adds CoreFoundation interop and the legacy repository, which
        // MacInfoHelper, MacSystemInformation and MacDeviceIdResolver take as constructor
        // dependencies.
        services.AddSingleton<IMacOSCoreFoundationInterop, MacOSCoreFoundationInterop>();
        services.AddSingleton<IMacLegacyRepository, MacLegacyRepository>();
        services.AddSingleton<IInfoHelper, MacInfoHelper>();
        services.AddSingleton<IDeviceIdResolver, MacDeviceIdResolver>();
        services.AddSingleton<ISystemInformation, MacSystemInformation>();
        services.AddHostedService<SystemInformationBackgroundService>();
        return services;
    }
}
