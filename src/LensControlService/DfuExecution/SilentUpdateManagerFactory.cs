/*
 * Creates a SilentUpdateManager on each call, combining the shared logger factory, DFU options,
 * version getter and blocking state with the device provider and subscription supplied per call.
 */
namespace LensControlService.DfuExecution;

using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using LensControlService.Events;
using LensControlService.Interfaces;
using LensControlService.Utilities.ConfigurationOptions;

public sealed class SilentUpdateManagerFactory(ILoggerFactory loggerFactory, IOptions<DfuOptions> dfuOptions, IFirmwareVersionGetter firmwareVersionGetter, IDeviceBlockingState blockingState) : ISilentUpdateManagerFactory
{
    /// <summary>
    /// Every manager built here receives the same blocking-state instance and its own typed logger.
    /// </summary>
    public ISilentUpdateManager Create(IDfuDeviceProvider deviceProvider, ISubscription subscription) =>
        new SilentUpdateManager(loggerFactory.CreateLogger<SilentUpdateManager>(), dfuOptions, firmwareVersionGetter, deviceProvider, subscription, blockingState);
}
