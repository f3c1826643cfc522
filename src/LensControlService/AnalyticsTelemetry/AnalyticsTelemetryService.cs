/*
 * Keeps one DFU status reporter per attached lens device and turns DFU status events into
 * analytics reports on the event bus. Attach and update events create or refresh the reporter for
 * the device id, and detach events may drop it. Each status change goes to the matching reporter,
 * and its report, if any, is published through the same subscription.
 */
using LensControlService.AnalyticsTelemetry.Reporters;
using LensControlService.Events;
using LensControlService.Utilities;
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;

namespace LensControlService.AnalyticsTelemetry
{
    public sealed class AnalyticsTelemetryService : EventHandlingBackgroundService
    {
        private readonly IAnalyticsReporterFactory reporterFactory;
        /// <summary>
        /// Keyed by lens device id. A reporter carries DFU state across events, so removing one
        /// discards that device's progress.
        /// </summary>
        private readonly ConcurrentDictionary<string, IDfuStatusReporter> dfuReportersMap = new();
        
        public AnalyticsTelemetryService(ILogger<AnalyticsTelemetryService> logger, IBus eventBus, IAnalyticsReporterFactory reporterFactory)
            : base(logger, nameof(AnalyticsTelemetryService), eventBus)
        {
            this.logger = logger;
            this.reporterFactory = reporterFactory;
            subscription
                .RegisterBlocking<DeviceAttached>(HandleDeviceAttached)
                .RegisterBlocking<DeviceUpdated>(HandleDeviceUpdated)
                .RegisterBlocking<DeviceDetached>(HandleDeviceDetached)
                .RegisterBlocking<DfuStatusChanged>(HandleDfuStatusChanged);
        }

        private void HandleDeviceAttached(DeviceAttached deviceAttached)
        {
            OnDeviceAttachOrUpdate(deviceAttached.Properties);
        }

        private void HandleDeviceUpdated(DeviceUpdated deviceUpdated)
        {
            OnDeviceAttachOrUpdate(deviceUpdated.Properties);
        }

        private void HandleDeviceDetached(DeviceDetached deviceDetached)
        {
            // A detach seen while the device is in DFU mode leaves the reporter in place, so the
            // next attach or update for the same id reuses it.
            if (!deviceDetached.Properties.DfuMode && 
                !string.IsNullOrWhiteSpace(deviceDetached.Properties.LensDeviceId))
            {
                // cleanup reporterMap
                dfuReportersMap.TryRemove(deviceDetached.Properties.LensDeviceId, out _);
            }
        }

        private void OnDeviceAttachOrUpdate(DeviceData deviceData)
        {
            if (!string.IsNullOrWhiteSpace(deviceData.LensDeviceId))
            {
                // create DfuReporter for newly connected device, or update for existing one
                dfuReportersMap.AddOrUpdate(deviceData.LensDeviceId,
                    reporterFactory.CreateDfuStatusReporter(deviceData),
                    (oldKey, oldVal) => oldVal.OnDeviceUpdate(deviceData));
            }
        }

        private void HandleDfuStatusChanged(DfuStatusChanged dfuStatusChanged)
        {
            string deviceId = dfuStatusChanged.LensDeviceId;
            // ignore events w/ no deviceId, or for devices not attached
            if (string.IsNullOrWhiteSpace(deviceId) || 
                !dfuReportersMap.TryGetValue(deviceId, out IDfuStatusReporter? reporter))
            {
                return;
            }

            // have reporter decide if and what to report
            if (reporter.CanReportOnEvent(dfuStatusChanged, out LensAnalyticsReport? body) && body != null)
            {
                // publish report to event bus
                subscription.Publish(body);
            }
        }
    }
}
