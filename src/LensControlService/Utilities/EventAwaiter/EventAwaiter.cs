/*
 * Polls an event object at a fixed interval until it is set, the caller cancels, or a maximum wait
 * elapses. Cancellation and timeout are logged and rethrown; any other failure is logged and
 * reported as false.
 */
using LensControlService.Interfaces;
using Microsoft.Extensions.Logging;

namespace LensControlService.Utilities.EventAwaiter
{
    public class EventAwaiter : IEventAwaiter
    {
        private readonly ILogger<EventAwaiter> logger;

        public EventAwaiter(ILogger<EventAwaiter> logger)
        {
            this.logger = logger;
        }

        public async Task<bool> AwaitForEventAsync(AwaitForEventData data, CancellationToken cancellationToken)
        {
            try
            {
                // Check if event already happened
                if (data.EventToAwait.IsSet)
                    return true;

                var maxLen = TimeSpan.FromSeconds(data.AwaitForEventMaxLengthInSeconds);
                var retryTimeInterval = TimeSpan.FromSeconds(data.AwaitForEventRetryIntervalInSeconds);
                // Number of polls allowed before timing out, e.g. 10 s max with a 2 s interval
                // gives 5; a zero interval with a positive max gives infinity, so the loop never
                // times out.
                var numberOfRetries = maxLen.TotalSeconds / retryTimeInterval.TotalSeconds;
                var counter = 0;

                // Wait for event with inline timeout checking
                while (!data.EventToAwait.IsSet && !cancellationToken.IsCancellationRequested)
                {
                    await Task.Delay(retryTimeInterval, cancellationToken);

                    // The check comes after each delay and post-increments, so one extra poll
                    // runs: with 5 computed, the timeout is thrown after the sixth delay, about 12
                    // s in.
                    if (counter++ >= numberOfRetries)
                    {
                        var message = string.Format("Waiting for {0} timed-out", data.EventName);
                        logger.LogInformation(message);
                        throw new TimeoutException(message);
                    }
                }

                // If the loop ended through cancellation, this raises OperationCanceledException;
                // otherwise the event was set.
                cancellationToken.ThrowIfCancellationRequested();
                logger.LogInformation("Waiting for {EventName} interrupted, event happened: {EventHappened}", data.EventName, data.EventToAwait.IsSet);
                return true;
            }
            catch (OperationCanceledException)
            {
                logger.LogInformation("Waiting for {EventName} canceled, exiting", data.EventName);
                throw;
            }
            catch (TimeoutException)
            {
                logger.LogInformation("Waiting for {EventName} timed-out, rethrowing", data.EventName);
                throw;
            }
            catch (Exception ex)
            {
                // Any other exception, such as one from a null event, is swallowed and reported as
                // false.
                logger.LogError(ex, "Unexpected error while waiting for {EventName}", data.EventName);
                return false;
            }
        }
    }
}
