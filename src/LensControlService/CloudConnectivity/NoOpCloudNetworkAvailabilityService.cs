namespace LensControlService.CloudConnectivity;

/// <summary>
/// Stub that always reports the cloud as available.
/// </summary>
internal sealed class NoOpCloudNetworkAvailabilityService
{
    public bool IsCloudAvailable => true;

    /// <summary>
    /// The accessors discard handlers, so subscribers are never called.
    /// </summary>
    public event EventHandler CloudAvailable { add { } remove { } }
    public event EventHandler CloudUnavailable { add { } remove { } }

    /// <summary>
    /// Completes at once with true, ignoring the timeout and cancellation.
    /// </summary>
    public Task<bool> WaitForAvailabilityAsync(TimeSpan timeout, CancellationToken cancellationToken) => Task.FromResult(true);

    public void Dispose() { }
}
