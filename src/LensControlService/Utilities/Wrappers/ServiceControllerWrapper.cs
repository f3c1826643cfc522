/*
 * Puts System.ServiceProcess.ServiceController behind IServiceControllerWrapper. A parameterless
 * instance holds no controller and is useful for GetServices, which wraps every installed service
 * in its own instance. On such an empty instance, ServiceName is empty and Status and StartType
 * throw. Start, Stop and WaitForStatus silently do nothing there.
 */
using System.ServiceProcess;
using LensControlService.Interfaces;
using LensControlService.Utilities;

namespace LensControlService.Utilities.Wrappers;

public class ServiceControllerWrapper : IServiceControllerWrapper
{
    private bool disposed = false;
    /// <summary>
    /// Null only when built by the parameterless constructor; every member checks for it.
    /// </summary>
    private readonly ServiceController? baseServiceController;

    public ServiceControllerWrapper()
    {
    }

    public ServiceControllerWrapper(ServiceController baseServiceController)
    {
        this.baseServiceController = baseServiceController;
    }

    public string ServiceName => this.baseServiceController?.ServiceName ?? string.Empty;

    /// <summary>
    /// Unlike ServiceName, this throws rather than returning a default when no controller is held.
    /// </summary>
    public ServiceControllerStatus Status => this.baseServiceController?.Status ?? throw new InvalidOperationException("No base service controller available");

    public ServiceStartMode StartType => this.baseServiceController?.StartType ?? throw new InvalidOperationException("No base service controller available");

    public IServiceControllerWrapper[] GetServices()
    {
        // Each wrapper owns its controller and disposes it in Dispose, so callers dispose every
        // element they receive.
        IServiceControllerWrapper[] services = ServiceController.GetServices()
            .Select(s => new ServiceControllerWrapper(s))
            .ToArray();

        return services;
    }

    public void Start()
    {
        this.baseServiceController?.Start();
    }

    public void Stop()
    {
        this.baseServiceController?.Stop();
    }

    public void WaitForStatus(ServiceControllerStatus status, TimeSpan timeout)
    {
        // With a controller present, ServiceController.WaitForStatus throws
        // System.ServiceProcess.TimeoutException if the status isn't reached in time.
        this.baseServiceController?.WaitForStatus(status, timeout);
    }

    public void WaitForStatus(ServiceControllerStatus status)
    {
        this.baseServiceController?.WaitForStatus(status);
    }

    protected virtual void Dispose(bool disposing)
    {
        if (!this.disposed)
        {
            if (disposing)
            {
                // Disposed only on the explicit path; the flag makes repeat calls no-ops.
                this.baseServiceController?.Dispose();
            }

            this.disposed = true;
        }
    }

    public void Dispose()
    {
        this.Dispose(true);
        GC.SuppressFinalize(this);
    }
}
