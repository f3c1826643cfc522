/*
 * Wires the call-control services together for the life of one context. The constructor subscribes
 * to the event bus, sends device selections and device requests to the plugin device activator,
 * and sends plugin status changes to the status notifier. It also forwards the call manager's call
 * events to the call event reporter, then starts the bus listener on a pool thread and the Lens
 * Control Service event handler. Stop undoes the wiring: it detaches the call manager handlers,
 * then cancels the listener, disposes the subscription, stops the handler and disposes the
 * activator.
 */
using CallControl.CallManager;
using CallControl.Events;
using CallControl.Services.ActiveDeviceStore;
using CallControl.Services.CallEventReporter;
using CallControl.Services.LcsEventHandler;
using CallControl.Services.PluginDeviceActivator;
using CallControl.Services.PluginStatusNotifier;
using LensControlService.Events;
using Microsoft.Extensions.Logging;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace CallControl.CallControlApp.Win
{
    /// <summary>
    /// Starts the link to the Lens Control Service and hands the bus and call manager events on to the device activator
    /// and the reporters.
    /// </summary>
    public class CallControlContextBase
    {
        private readonly string name;
        private readonly ILogger<CallControlContextBase> logger;
        private readonly ICallManager callManager;
        private readonly ILcsEventHandler lcsEventHandler;
        private readonly IActiveDeviceStore activeDeviceStore;
        private readonly IPluginDeviceActivator pluginDeviceActivator;
        private readonly ICallEventReporter callEventReporter;
        private readonly IPluginStatusNotifier pluginStatusNotifier;
        private readonly ISubscription subscription;
        /// <summary>
        /// Stop cancels this source to end the WaitForEventsAsync call started in the constructor.
        /// </summary>
        private readonly CancellationTokenSource stopping = new();

        public CallControlContextBase(string name, ILogger<CallControlContextBase> logger, IBus eventBus, ICallManager callManager,
            ILcsEventHandler lcsEventHandler, IActiveDeviceStore activeDeviceStore, IPluginDeviceActivator pluginDeviceActivator,
            ICallEventReporter callEventReporter, IPluginStatusNotifier pluginStatusNotifier)
        {
            this.name = name;
            this.logger = logger;
            this.callManager = callManager;
            this.lcsEventHandler = lcsEventHandler;
            this.activeDeviceStore = activeDeviceStore;
            this.pluginDeviceActivator = pluginDeviceActivator;
            this.callEventReporter = callEventReporter;
            this.pluginStatusNotifier = pluginStatusNotifier;

            // The subscription name is the context name plus "Base"; for example, a name "Main"
            // gives "MainBase".
            subscription = eventBus.Subscribe(name + "Base")
                .RegisterBlocking<ActiveDeviceSelected>(OnActiveDeviceSelected)
                .RegisterBlocking<ActiveDeviceRequested>(OnActiveDeviceRequested)
                .RegisterBlocking<PluginStatusChanged>(pluginStatusNotifier.NotifyStatusChanged);
            callManager.CallControlEvent += callEventReporter.ReportCallEvent;
            callManager.InCallStateChanged += callEventReporter.ReportInCallStateChanged;

            // The returned task is discarded, so the constructor does not wait on the listener.
            // The listener gets the stopping token, which Stop cancels.
            _ = Task.Run(() => subscription.WaitForEventsAsync(stopping.Token));
            lcsEventHandler.Start();

            // The check skips building the log call when Information logging is off.
            if (logger.IsEnabled(LogLevel.Information))
            {
                logger.LogInformation("{Name} started", name);
            }
        }

        private void OnActiveDeviceSelected(ActiveDeviceSelected selected)
        {
            pluginDeviceActivator.UpdatePluginActiveDevice(selected.PluginId, selected.DeviceName, selected.DeviceId, selected.DevicePath, selected.DevicePid);
        }

        private void OnActiveDeviceRequested(ActiveDeviceRequested requested)
        {
            pluginDeviceActivator.ActivateDefaultDeviceForPlugin(requested.PluginId, requested.ConnectionType);
        }

        public void Stop()
        {
            // Removing with the same method groups works because delegates with the same target
            // and method compare equal.
            callManager.CallControlEvent -= callEventReporter.ReportCallEvent;
            callManager.InCallStateChanged -= callEventReporter.ReportInCallStateChanged;
            stopping.Cancel();
            subscription.Dispose();
            lcsEventHandler.Stop();
            pluginDeviceActivator.Dispose();

            if (logger.IsEnabled(LogLevel.Information))
            {
                logger.LogInformation("{Name} stopped", name);
            }
        }
    }
}
