using System.Threading;

namespace LensControlService.Interfaces;

/// <summary>
/// Encapsulates operational data used to await for a <see cref="ManualResetEvent"/> (or a <see cref="ManualResetEventSlim"/>)
/// to be signalled.
/// </summary>
/// <remarks>
/// Constructs an instance of the <see cref="AwaitForEventData"/> type with the specified parameters.
/// </remarks>
/// <param name="EventToAwait">The synchronization handle (event) that is being awaited.</param>
/// <param name="EventName">The name of the event being awaited.</param>
/// <param name="AwaitForEventMaxLengthInSeconds">
/// The maximum number of seconds for which processing awaits the event.
/// The total time to wait must always be greater than or equal to the retry
/// interval; the retry interval is divided into the total time to wait in order
/// to determine how long the overall processing should wait for the event before
/// timing out.
/// </param>
/// <param name="AwaitForEventRetryIntervalInSeconds">
/// The number of seconds between retries. This value is divided into the
/// total time length to wait to determine how long the total processing should wait
/// for the event to get signaled.
/// </param>
public record AwaitForEventData(
    ManualResetEventSlim EventToAwait,
    string EventName,
    double AwaitForEventMaxLengthInSeconds,
    double AwaitForEventRetryIntervalInSeconds
);
