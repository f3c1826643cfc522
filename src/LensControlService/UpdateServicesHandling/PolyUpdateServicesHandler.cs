/*
 * Stops and disables Windows services whose names match Poly*WindowsUpdateService, except those
 * whose names contain Ulcc. DetectAndDisablePolyUpdateServicesAsync first checks every installed
 * service, then subscribes to a WMI-query watcher that reports a service name on each creation,
 * start, change of start mode away from Disabled, or launch of a matching executable. It then
 * awaits the watcher with the caller's token. Every reported name is looked up again and passed
 * through the same check: stop the service if it is running, then set its start mode to Disabled
 * through WMI unless it is already Disabled.
 */
using System;
using System.Linq;
using System.Management;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using LensControlService.Interfaces;
using Microsoft.Extensions.Logging;
using static System.IO.Enumeration.FileSystemName;

namespace LensControlService.UpdateServicesHandling
{
    public class PolyUpdateServicesHandler : IPolyUpdateServicesHandler
    {
        // these queries filter for service creation, services entering the running state, and services
        // changing from Disabled to any other state.  Note that if services is deleted rapidly
        // this could be missed, as the wmi event cache is process (1 second delay) and the polling event
        // (60 seconds)
        private const string CreationQuery =
            "SELECT * FROM __InstanceCreationEvent WITHIN 60 WHERE TargetInstance ISA 'Win32_Service'" +
            "AND TargetInstance.Name LIKE 'Poly%WindowsUpdateService'";

        private const string ModificationQuery =
            "SELECT * FROM __InstanceModificationEvent WITHIN 60 WHERE TargetInstance ISA 'Win32_Service' AND " +
            "TargetInstance.Name LIKE 'Poly%WindowsUpdateService' AND (TargetInstance.State = 'Running' OR " +
            "(TargetInstance.StartMode != 'Disabled' AND PreviousInstance.StartMode = 'Disabled'))";

        private const string ProcessQuery =
            "SELECT * FROM Win32_ProcessStartTrace WITHIN 1 WHERE ProcessName LIKE 'Poly%WindowsUpdateService.exe' ";

        private readonly ILogger<PolyUpdateServicesHandler> logger;
        private readonly IServiceControllerWrapper serviceController;
        private readonly IServiceStatusWatcher serviceStatusWatcher;

        public PolyUpdateServicesHandler(ILogger<PolyUpdateServicesHandler> logger,
            IServiceStatusWatcherFactory serviceStatusWatcherFactory, IServiceControllerWrapper serviceController)
        {
            this.logger = logger;
            this.serviceController = serviceController;

            // The watcher is built once, in the constructor, with all three queries, and the same
            // watcher is reused by every call.
            serviceStatusWatcher = serviceStatusWatcherFactory.CreateServiceStatusWatcher("Poly update services",
                [CreationQuery, ModificationQuery, ProcessQuery]);
        }

        public async Task DetectAndDisablePolyUpdateServicesAsync(CancellationToken cancellationToken)
        {
            // The sweep handles services that already exist before any event can arrive, because
            // the watcher only reports changes.
            foreach (var service in serviceController.GetServices())
            {
                DisablePolyWindowsUpdateService(service);
            }

            // The handler is attached only for the duration of RunAsync and is detached once
            // RunAsync returns.
            serviceStatusWatcher.ServiceStatusChanged += DisableServiceByName;
            await serviceStatusWatcher.RunAsync(cancellationToken);
            serviceStatusWatcher.ServiceStatusChanged -= DisableServiceByName;
        }

        private void DisableServiceByName(string serviceName)
        {
            // The event carries only a name, so the service list is read again to get a
            // controller; if the service no longer exists, nothing happens.
            var matchingService = serviceController.GetServices().FirstOrDefault(s => s.ServiceName == serviceName);
            if (matchingService == null)
                return;
            DisablePolyWindowsUpdateService(matchingService);
        }

        private void DisablePolyWindowsUpdateService(IServiceControllerWrapper service)
        {
            // The match is case-insensitive with * as a wildcard: "PolyLensWindowsUpdateService"
            // is handled, while "PolyUlccWindowsUpdateService" matches but is skipped because it
            // contains Ulcc.
            if (!MatchesSimpleExpression("Poly*WindowsUpdateService", service.ServiceName, true) ||
                service.ServiceName.Contains("Ulcc", StringComparison.OrdinalIgnoreCase))
                return;

            try
            {
                if (service.Status == ServiceControllerStatus.Running)
                {
                    logger.LogInformation("Stopping \"{ServiceServicename}\"", service.ServiceName);
                    service.Stop();
                }

                // The wrapper does not expose the start mode, so it is read from the WMI
                // Win32_Service instance that has this name.
                using var mc = new ManagementObject($"Win32_Service.Name=\"{service.ServiceName}\"");
                // A running service that is already Disabled has been stopped above and stops
                // here, so ChangeStartMode and its log entry are skipped.
                if (mc.GetPropertyValue("StartMode").ToString() == "Disabled")
                    return;

                logger.LogInformation("Disabling \"{ServiceServicename}\"", service.ServiceName);
                mc.InvokeMethod("ChangeStartMode", ["Disabled"]);
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed, so one failing service ends neither the sweep
                // loop nor the event handling.
                logger.LogError("Error while stopping or disabling Poly Services : {ExMessage}", ex.Message);
            }
        }
    }
}
