/*
 * Runs the Windows Forms application lifetime for call control. The constructor builds a
 * CallControlContextBase from the injected services, logs the entry assembly's version attributes,
 * subscribes to the event bus under AppContextName and starts a background task that waits on that
 * subscription. On application exit the cancellation source is cancelled first, so the background
 * wait can end, and then the context base is stopped. That cancellation source is the only state
 * shared between the exit handler and the listener task.
 */
using CallControl.CallManager;
using CallControl.LcsDevices;
using CallControl.Services.ActiveDeviceStore;
using CallControl.Services.CallEventReporter;
using CallControl.Services.DeviceMatcher;
using CallControl.Services.DeviceMetadataResolver;
using CallControl.Services.LcsEventHandler;
using CallControl.Services.PluginDeviceActivator;
using CallControl.Services.PluginStatusNotifier;
using CallControl.Softphones;
using LensControlService.Events;
using Microsoft.Extensions.Logging;
using System;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CallControl.CallControlApp.Win
{
    public class CallControlAppContext : ApplicationContext
    {
        private const string AppContextName = "CallControlAppContext";
        private  const string AppName = "RenvaBex";
        /// <summary>
        /// Bus subscription named after AppContextName; it is created in the constructor and
        /// consumed only by the background listener.
        /// </summary>
        private readonly ISubscription subscription;
        private readonly IBus eventBus;
        private readonly ILogger<CallControlAppContext> logger;
        private readonly CallControlContextBase ctxBase;
        private readonly ILcsDeviceRepository lcsDeviceRepository;
        private readonly ISoftphonePluginManager pluginManager;
        public NotifyIcon? WinTryNotifyIcon { get; private set; }
        /// <summary>
        /// Cancelled once in OnApplicationExit; its token is the one passed to the listener loop.
        /// </summary>
        private readonly CancellationTokenSource gracefulShutdown = new();

        public CallControlAppContext(ILogger<CallControlAppContext> logger, IBus eventBus, ILcsDeviceRepository lcsDeviceRepository, ISoftphonePluginManager pluginManager,
            ICallManager callManager, ILcsEventHandler lcsEventHandler, IActiveDeviceStore activeDeviceStore, IDeviceMatcher deviceMatcher, IDeviceMetadataResolver deviceMetadataResolver,
            IPluginDeviceActivator pluginDeviceActivator, ICallEventReporter callEventReporter, IPluginStatusNotifier pluginStatusNotifier, ILoggerFactory loggerFactory)
        {
            // Create context base
            ctxBase = new(AppContextName, new Logger<CallControlContextBase>(loggerFactory), eventBus, callManager, lcsEventHandler, activeDeviceStore, 
                    pluginDeviceActivator, callEventReporter, pluginStatusNotifier);

            // Hooked before anything else so shutdown always reaches ctxBase.Stop, even if a later
            // constructor step throws.
            Application.ApplicationExit += this.OnApplicationExit;
            this.logger = logger;
            this.pluginManager = pluginManager;
            this.lcsDeviceRepository = lcsDeviceRepository;

            // Either version can be null when there is no entry assembly or the attribute is
            // absent; the log then shows null.
            var productVersion = Assembly.GetEntryAssembly()?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
            var fileVersion = Assembly.GetEntryAssembly()?.GetCustomAttribute<AssemblyFileVersionAttribute>()?.Version; ;

            if (logger.IsEnabled(LogLevel.Information))
            {
                logger.LogInformation("CallControl version: {FileVersion}. Product version: {ProductVersion}.", fileVersion, productVersion);
                logger.LogInformation("CallControl mute handling version: mDevice.AudioEndpointVolume.Mute");
            }

            this.eventBus = eventBus;
            // The subscription must exist before the listener task starts, because that task reads
            // this field.
            this.subscription = eventBus.Subscribe(AppContextName);

            // Fire-and-forget: the task is discarded, so SubscriptionEventListenerAsync catches
            // and logs its own failures rather than letting them go unobserved.
            _ = Task.Run(async () => await SubscriptionEventListenerAsync(gracefulShutdown.Token));
        }

        protected async Task SubscriptionEventListenerAsync(CancellationToken gracefulShutdownToken)
        {
            try
            {
                // Completes only when the subscription stops delivering events or the shutdown
                // token ends the wait; either way, event handling for this context is over.
                await subscription.WaitForEventsAsync(gracefulShutdownToken);
                if (logger.IsEnabled(LogLevel.Warning))
                {
                    logger.LogWarning("Finished executing {@AppContextName}", AppContextName);
                }
            }
            catch (Exception exception)
            {
                if (logger.IsEnabled(LogLevel.Error))
                {
                    logger.LogError(exception, "Executing {@AppContextName} failed", AppContextName);
                }
            }
        }

        private void OnApplicationExit(object? sender, EventArgs e)
        {
            try
            {
                if (logger.IsEnabled(LogLevel.Information))
                {
                    logger.LogInformation("End of {AppName}.", AppName);
                }

                // Cancel comes before Stop so the listener stops waiting on the bus while ctxBase
                // is torn down.
                gracefulShutdown.Cancel();
                ctxBase.Stop();

                if (logger.IsEnabled(LogLevel.Information))
                {
                    logger.LogInformation("Goodbye!");
                }
            }
            catch (Exception ex)
            {
                if (logger.IsEnabled(LogLevel.Error))
                {
                    logger.LogError("{Message} {Exception}", ex.Message, ex);
                }
            }
        }
    }
}
