/*
 * Registers the session-monitoring types as singletons and adds the background service as a hosted
 * service. That service depends on ISessionWindow, so the native window path is what feeds the
 * bus, and the SystemEvents-based watcher is registered beside it.
 */
using LensControlService.SessionEventMonitor;
using LensControlService.SessionEventMonitor.Interfaces;
using LensControlService.SessionEventMonitor.Utils;
using Microsoft.Extensions.DependencyInjection;
using SessionEventMonitor;
using SessionEventMonitor.Interfaces;

namespace LensControlService
{
    public static partial class DependencyInjection
    {
        public static IServiceCollection UseWindowsSessionEvents(this IServiceCollection services) => services.AddSingleton<ISessionWindow, SessionWindow>()
            .AddSingleton<ISessionEvents, SessionSwitchEventWrapper>()
            .AddSingleton<ISessionEventWatcher, SessionEventWatcher>()
            .AddHostedService<SessionEventsBackgroundService>();
    }
}
