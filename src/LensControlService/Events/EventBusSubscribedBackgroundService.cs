using LensControlService.Interfaces;
using LensControlService.Utilities;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace LensControlService.Events;

/// <summary>
/// Provides a class that can process events from the event bus.
/// </summary>
// Note: Should not be sealed because it is meant to be subclassed.
public abstract class EventBusSubscribedBackgroundService : BackgroundService
{
    /// <summary>
    /// Used only for the fallback ungraceful token. When no timeout is passed, the timer instead
    /// uses ShutdownTimeouts.DefaultBackgroundService, so the two limits can differ.
    /// </summary>
    private readonly TimeSpan shutdownTimeout = TimeSpan.FromSeconds(10);
    private bool isDisposed;
    private readonly System.Timers.Timer shutdownTimer;
    private CancellationTokenSource? gracefulShutdown;
    private CancellationTokenSource? ungracefulShutdown;
    /// <summary>
    /// The token for the graceful shutdown.
    /// </summary>
    /// <remarks>
    /// <para>
    /// IT is filled in once the tasks starts running. It is complimentary of the .NET's cancellation token given for running the service.
    /// </para>
    /// <para>This token is cancelled when the graceful shutdown has been requested by the .NET's host.</para>
    /// </remarks>
    protected CancellationToken gracefulShutdownToken;
    /// <summary>
    /// The logger.
    /// </summary>
    protected ILogger logger;
    /// <summary>
    /// The name of service.
    /// </summary>
    protected string name;
    /// <summary>
    /// The subscription to events.
    /// </summary>
    protected ISubscription subscription;
    /// <summary>
    /// Tasks tracked here are waited for after Shutdown, bounded by the ungraceful token.
    /// </summary>
    protected TasksTracker tasksTracker = new();
    /// <summary>
    /// An event invoked after the service has initialized.
    /// </summary>
    public event Action? OnInitialized;

    /// <summary>
    /// The subscription is made here and disposed when ExecuteAsync ends.
    /// </summary>
    protected EventBusSubscribedBackgroundService(ILogger logger, string name, IBus eventBus,
        TimeSpan? shutdownTimeout = null)
    {
        this.name = name;
        this.logger = logger;
        // AutoReset false makes the timer fire once per Start.
        shutdownTimer = new System.Timers.Timer(shutdownTimeout ?? ShutdownTimeouts.DefaultBackgroundService)
                        {
                            AutoReset = false
                        };

        if (shutdownTimeout != null)
        {this.shutdownTimeout = shutdownTimeout.Value;}

        subscription = eventBus.Subscribe(name);
    }

    /// <summary>
    /// Disposes of unmanaged resources.
    /// </summary>
    public sealed override void Dispose()
    {
        Dispose(true);
        System.GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Disposes of unmanaged resources.
    /// </summary>
    /// <param name="disposing">
    /// <para>Pass true if being called from Dispose()</para>
    /// <para>Pass false if being called from the finalizer</para>
    /// </param>
    protected virtual void Dispose(bool disposing)
    {
        if (!isDisposed)
        {
            isDisposed = true;
            if (disposing)
            {
                shutdownTimer.Stop();
                shutdownTimer.Dispose();
                gracefulShutdown?.Dispose();
                ungracefulShutdown?.Dispose();
                subscription?.Dispose();
            }
        }
        // base.Dispose runs on every call, including repeat calls and calls with disposing false.
        base.Dispose();
    }

    /// <summary>
    /// Initializes the service before running it.
    /// </summary>
    /// <param name="gracefulShutdownToken">
    /// The cancellation token that is triggered when graceful shutdown has been requested.
    /// </param>
    /// <returns>
    /// <para>
    /// A task that represents the asynchronous task.
    /// </para>
    /// <para>
    /// The task completes when the initialization has completed.
    /// </para>
    /// <para>
    /// The returned task must propagate the cancellation token as exception by throwing <see cref="OperationCanceledException"/> when the cancellation is triggered.
    /// </para>
    /// </returns>
    protected virtual Task InitializeAsync(CancellationToken gracefulShutdownToken) => Task.CompletedTask;

    /// <summary>
    /// Runs the service.
    /// </summary>
    /// <param name="gracefulShutdownToken">
    /// The cancellation token that is triggered when graceful shutdown has been requested.
    /// </param>
    /// <returns>
    /// <para>
    /// A task that represents the asynchronous task.
    /// </para>
    /// <para>
    /// The task should complete when service's work is done or when the graceful shutdown token is triggered.
    /// </para>
    /// <para>
    /// The returned task must propagate the cancellation token as exception by throwing <see cref="OperationCanceledException"/> when the cancellation is triggered.
    /// </para>
    /// <para>
    /// The async pending tasks are allowed to complete for the <see cref="shutdownTimeout"/> after the task returned by this method completes.
    /// </para>
    /// </returns>
    protected abstract Task RunAsync(CancellationToken gracefulShutdownToken);

    /// <summary>
    /// Stops the service by immediately requesting graceful shutdown.
    /// </summary>
    /// <exception cref="InvalidOperationException">
    /// Service has not yet been started
    /// </exception>
    protected void Stop()
    {
        // Order matters: the ungraceful source and its timer exist before graceful cancellation,
        // so ExecuteAsync finds them when it reaches the cleanup steps.
        if (gracefulShutdown == null)
        {
            throw new InvalidOperationException("Service has not yet been started");
        }
        ungracefulShutdown = new CancellationTokenSource();
        logger.LogInformation("Service {Name} is stopping itself", name);
        StartShutdownTimer(ungracefulShutdown);
        gracefulShutdown?.Cancel();
    }

    /// <summary>
    /// Shuts down the service by waiting for resources to finish or until the the cancellation token is cancelled.
    /// </summary>
    /// <param name="ungracefulShutdownToken">
    /// The cancellation token that is triggered when ungraceful shutdown has been requested.
    /// </param>
    protected virtual void Shutdown(CancellationToken ungracefulShutdownToken) {}

    /// <summary>
    /// Executes the service if it hasn't been disposed.
    /// </summary>
    /// <inheritdoc/>
    protected override async Task ExecuteAsync(CancellationToken serviceHostGracefulShutdownToken)
    {
        // Linked, so both the host's token and Stop cancel gracefulShutdownToken.
        gracefulShutdown = CancellationTokenSource.CreateLinkedTokenSource(serviceHostGracefulShutdownToken);
        gracefulShutdownToken = gracefulShutdown.Token;

        if (string.IsNullOrWhiteSpace(name)) {throw new Exception("Background service does not have a name");}

        logger.LogInformation("Starting {Name}", name);
        try
        {
            await InitializeAsync(gracefulShutdownToken);
            OnInitialized?.Invoke();
            try
            {
                // Only cancellation through the graceful token is treated as a normal end. Any
                // other exception reaches the outer handler, which logs it and rethrows.
                await RunAsync(gracefulShutdownToken);
            }
            catch (OperationCanceledException) when (gracefulShutdownToken.IsCancellationRequested)
            {
                logger.LogDebug("Service {Name} run cancelled, shutting down", name);
            }

            // When RunAsync ended on its own, neither Stop nor StopAsync has created a source, so
            // this one cancels itself after shutdownTimeout.
            if (ungracefulShutdown == null)
            {
                logger.LogWarning("Ungraceful shutdown token is null, recreating the token");
                ungracefulShutdown = new CancellationTokenSource();
                ungracefulShutdown.CancelAfter(shutdownTimeout);
            }
            // Event handlers, then Shutdown, then tracked tasks, all share one ungraceful token.
            // Failures are logged and not thrown, so the later steps still run.
            try
            {subscription.WaitForAsyncHandlersToComplete(ungracefulShutdown.Token);}
            catch (OperationCanceledException)
            {logger.LogError("Waiting for async handlers to complete has been canceled");}
            catch (Exception e)
            {logger.LogError(e, "Async handlers tracking failure");}

            Shutdown(ungracefulShutdown.Token);

            try
            {tasksTracker.WaitForAllTasksToComplete(ungracefulShutdown.Token);}
            catch (OperationCanceledException)
            {logger.LogError("Waiting for tasks to complete has been canceled");}
            catch (Exception e)
            {logger.LogError(e, "Tasks tracking failure");}

            logger.LogDebug("Finished executing {Name}", name);
        }
        catch (OperationCanceledException) when (gracefulShutdownToken.IsCancellationRequested)
        {
            //We swallowing the exception because: we don't need to break the running host; cancellation by service host or by the service itself is waste.
            logger.LogDebug("Service {Name} gracefully cancelled during shutdown", name);
        }
        catch (Exception e)
        {
            logger.LogError(e, "Executing {Name} failed", name);
            throw;
        }
        finally
        {
            // Stopping the timer keeps its Elapsed handler from cancelling the ungraceful token
            // after execution has finished.
            subscription.Dispose();
            shutdownTimer.Stop();
        }
    }

    public override async Task StopAsync(CancellationToken serviceHostUngracefulShutdownToken)
    {
        // Replaces any source made by Stop; cancelling the host's token also cancels this one.
        ungracefulShutdown = CancellationTokenSource.CreateLinkedTokenSource(serviceHostUngracefulShutdownToken);
        logger.LogDebug("Service host is stopping {Name}", name);
        StartShutdownTimer(ungracefulShutdown);
        try
        {
            // base.StopAsync cancels the token given to ExecuteAsync and waits for it, or until
            // the host's token is cancelled.
            await base.StopAsync(serviceHostUngracefulShutdownToken);
            logger.LogInformation("Stopped {Name}", name);
        }
        catch (Exception e)
        {
            if (serviceHostUngracefulShutdownToken.IsCancellationRequested)
            {
                logger.LogWarning("Stopped {Name} ungracefully", name);
            }
            else
            {
                logger.LogError(e, "Stopping {Name} failed", name);
            }
        }
    }

    private void StartShutdownTimer(CancellationTokenSource ungracefulShutdown)
    {
        // A handler is added on every call. After Stop and then StopAsync, both handlers run, each
        // cancelling its own source.
        shutdownTimer.Elapsed += (_, _) =>
                                 {
                                     ungracefulShutdown.Cancel();
                                     logger.LogError("{Name} haven't finished within timeout, shutting down ungracefully", name);
                                 };
        shutdownTimer.Start();
    }
}
