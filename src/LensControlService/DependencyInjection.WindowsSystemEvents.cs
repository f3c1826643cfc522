/*
 * Registers the power-event watcher for one platform and the shared system-event services in the
 * dependency injection container. UseWindowsSystemEvents or UseMacSystemEvents supplies the
 * IPowerEventWatcher singleton. UseSystemEvents adds the hosted service that consumes that
 * watcher, plus the network wrapper. The hosted service needs an IPowerEventWatcher in its
 * constructor, so one platform method must be called alongside UseSystemEvents.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using SystemEventMonitor;
using LensControlService.SystemEventMonitor;

namespace LensControlService
{
    /// <summary>
    /// Provides extension methods for registering system event monitoring services with an IServiceCollection instance.
    /// </summary>
    public static partial class DependencyInjection
    {
        public static IServiceCollection UseWindowsSystemEvents(this IServiceCollection services)
        {
            return services
                .AddSingleton<IPowerEventWatcher, WindowsPowerEventWatcher>()
                .AddSingleton<ISystemEvents, WindowsSystemEventsWrapper>();
        }

        public static IServiceCollection UseMacSystemEvents(this IServiceCollection services)
        {
            return services
                .AddSingleton<IPowerEventWatcher, MacPowerEventWatcher>();
        }

        public static IServiceCollection UseSystemEvents(this IServiceCollection services)
        {
            return services
                .AddHostedService<SystemEventsBackgroundService>()
                .AddSingleton<INetworkChangeEvents, NetworkChangeEventsWrapper>();
        }
    }
}
