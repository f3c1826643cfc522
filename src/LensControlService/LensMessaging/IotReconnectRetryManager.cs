using Microsoft.Extensions.Logging;
using LensControlService.Utilities.ConfigurationOptions;

namespace LensControlService.LensMessaging;

/// <summary>
/// Encapsulates IoT Hub disconnect retry/backoff scheduling logic.
/// Isolated so it can be unit tested without the full LensMessager context.
/// </summary>
internal sealed class IotReconnectRetryManager
{
    private readonly LensOptions options;
    private readonly ILogger<IotReconnectRetryManager> logger;
    private readonly Action<Task> taskRegistrar; // Registers background task
    private readonly Func<TimeSpan, CancellationToken, Task> delayProvider;

    private int attemptCount; // performed retry schedules
    private double cumulativeDelaySeconds; // accumulated delay across attempts (scheduled)

    // Jitter random
    private readonly Random jitterRandom = new();

    /// <summary>
    /// Initializes a new instance of the <see cref="IotReconnectRetryManager"/> class.
    /// </summary>
    /// <param name="options">Options.</param>
    /// <param name="logger">Logger.</param>
    /// <param name="taskRegistrar">Task registrar.</param>
    /// <param name="delayProvider">Delay provider.</param>
    public IotReconnectRetryManager(LensOptions options, ILogger<IotReconnectRetryManager> logger, Action<Task> taskRegistrar, Func<TimeSpan, CancellationToken, Task>? delayProvider = null)
    {
        this.options = options;
        this.logger = logger;
        this.taskRegistrar = taskRegistrar;
        this.delayProvider = delayProvider ?? ((ts, ct) => Task.Delay(ts, ct));
    }

    public int AttemptCount => this.attemptCount;
    public double CumulativeDelaySeconds => this.cumulativeDelaySeconds;

    /// <summary>
    /// Reset retry state (called after successful registration/connect).
    /// </summary>
    public void Reset()
    {
        this.attemptCount = 0;
        this.cumulativeDelaySeconds = 0;
    }

    /// <summary>
    /// Schedule (or stop) a retry based on configured policy.
    /// </summary>
    /// <param name="shutdownToken">Cancellation token.</param>
    /// <param name="attemptCallback">Action invoked after delay if retries allowed.</param>
    public void HandleDisconnect(CancellationToken shutdownToken, Action attemptCallback, Action? publishWindowExceeded = null)
    {
        if (this.options == null)
        {
            return; // Cannot proceed without configuration
        }

        // A negative value other than -1 also disables the limit, because only values of 0 or more
        // are checked.
        int maxAttempts = this.options.IotMaxDisconnectRetryCount; // -1 => infinite

        if (maxAttempts >= 0 && this.attemptCount >= maxAttempts)
        {
            this.logger.LogWarning(
                "IoT disconnect retry limit reached (attempts={Attempts}, max={Max}). No further automatic retries.",
                this.attemptCount, maxAttempts);
            return;
        }

        var attemptAfterIncrement = this.attemptCount + 1;
        double baseDelaySeconds = this.ComputeNextDelaySeconds(attemptAfterIncrement);
        var windowHours = this.options.IotRetryWindowInHours; // 0 or less => infinite/ignore

        // Pre-evaluate window overflow BEFORE incrementing counters or scheduling
        double projectedCumulative = windowHours > 0
                ? this.cumulativeDelaySeconds + baseDelaySeconds
                : double.NaN;
        double windowLimitSeconds = windowHours > 0
            ? windowHours * 3600.0
            : -1;
        if (windowHours > 0 && projectedCumulative > windowLimitSeconds)
        {
            this.logger.LogWarning(
                "IoT retry window exceeded (cumulative={Cumulative}s next={NextDelay}s window={Window}s). No further automatic retries.",
                Math.Round(this.cumulativeDelaySeconds, 2), Math.Round(baseDelaySeconds, 2), Math.Round(windowLimitSeconds, 2));
            publishWindowExceeded?.Invoke();
            return;
        }

        this.attemptCount++;
        this.cumulativeDelaySeconds += baseDelaySeconds;

        int maxJitter = Math.Max(0, this.options.IotRetryJitterMaxMilliseconds);
        // The upper bound of Next is exclusive, so jitter ranges from 0 to maxJitter-1 ms.
        int jitterMs = maxJitter > 0 ? this.jitterRandom.Next(0, maxJitter) : 0;
        var totalDelay = TimeSpan.FromSeconds(baseDelaySeconds) + TimeSpan.FromMilliseconds(jitterMs);

        this.logger.LogInformation(
            "Scheduling IoT re-registration attempt {Attempt} in {DelaySeconds:F1}s (base={Base}s exp={Exp} cap={Cap}s jitter={Jitter}ms cumulativeWindow={Cumulative}s windowHours={WindowHours})",
            this.attemptCount, totalDelay.TotalSeconds, this.options.IotBaseRetryDelaySeconds, this.options.IotBackoffExponent, this.options.IotMaxRetryDelaySeconds, jitterMs, Math.Round(this.cumulativeDelaySeconds, 2), windowHours);

        var retryTask = Task.Run(async () =>
        {
            try
            {
                await this.delayProvider(totalDelay, shutdownToken);
                // Cancellation is checked again after the delay, in case a provider returns
                // without throwing on cancel.
                if (!shutdownToken.IsCancellationRequested)
                {
                    attemptCallback();
                }
            }
            catch (OperationCanceledException)
            {
                // Expected on shutdown
            }
            catch (Exception taskEx)
            {
                this.logger.LogError(taskEx, "Error executing scheduled IoT reconnect");
            }
        });

        // The task is handed to the caller so it can be tracked. This method does not await it.
        this.taskRegistrar(retryTask);
    }

    private double ComputeNextDelaySeconds(int attempt) // attempt 1..n
    {
        // The base is at least 1 s and the cap is never below the base. With base 5, exponent 2
        // and cap 300, attempts 1 to 7 give 5, 10, 20, 40, 80, 160 and then 300 capped.
        int baseSec = Math.Max(1, this.options.IotBaseRetryDelaySeconds);
        double exponent = this.options.IotBackoffExponent;
        int maxSec = Math.Max(baseSec, this.options.IotMaxRetryDelaySeconds);
        var raw = baseSec * Math.Pow(exponent, Math.Max(0, attempt - 1));
        return Math.Min(maxSec, raw);
    }
}
